/*
 * Six primitive topologies: line and triangle lists and strips, a point list, and a Dummy value at
 * zero.
 */
using System.Drawing;
using Render.General;
using Render.DXGI;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using SlimDX.Windows;
using System.Windows.Forms;
using Calbedex;
using D3D11 = SlimDX.Direct3D11;


namespace VConfigData.DXUtils
{
	public enum PrimitiveMode
	{
		Dummy,
		LineList,
		LineStrip,
		PointList,
		TriangleList,
		TriangleStrip
	}
} // namespace VConfigData.DXUtils
