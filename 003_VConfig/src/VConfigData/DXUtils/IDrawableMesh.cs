/*
 * A Direct3D 11 mesh that can be checked against a semantic list string and drawn with a shader
 * signature on a device context.
 */
using Render.DXGI;
using Render.General;
using SlimDX;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using SlimDX.Windows;
using D3D11 = SlimDX.Direct3D11;


namespace VConfigData.DXUtils
{
	public interface IDrawableMesh
	{
		bool Validate(string semanticlist);
		void Draw(ShaderSignature signature, DeviceContext context);
	};
} // namespace VConfigData.DXUtils
