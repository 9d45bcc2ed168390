// Stand-in for SlimDX (managed DirectX), which does not run on Linux: SlimDX.D3DCompiler; "compiling" keeps the source text, which the Effect stand-in reads.
using System;

namespace SlimDX.D3DCompiler
{
	[Flags]
	public enum ShaderFlags { None = 0, Debug = 1, SkipValidation = 2, SkipOptimization = 4, PackMatrixRowMajor = 8, PackMatrixColumnMajor = 16, PartialPrecision = 32, EnableStrictness = 2048, OptimizationLevel3 = 32768, WarningsAreErrors = 262144 }
	[Flags]
	public enum EffectFlags { None = 0, ChildEffect = 1, AllowSlowOperations = 2 }

	public enum ShaderVariableClass { Scalar = 0, Vector = 1, MatrixRows = 2, MatrixColumns = 3, Object = 4, Struct = 5, InterfaceClass = 6, InterfacePointer = 7 }

	public enum ShaderVariableType
	{
		Void = 0, Bool = 1, Int = 2, Float = 3, String = 4, Texture = 5, Texture1D = 6, Texture2D = 7, Texture3D = 8, TextureCube = 9,
		Sampler = 10, Sampler1D = 11, Sampler2D = 12, Sampler3D = 13, SamplerCube = 14, PixelShader = 15, VertexShader = 16,
		UInt = 19, UInt8 = 20, GeometryShader = 21, Rasterizer = 22, DepthStencil = 23, Blend = 24, Buffer = 25, ConstantBuffer = 26,
		TextureBuffer = 27, Texture1DArray = 28, Texture2DArray = 29, RenderTargetView = 30, DepthStencilView = 31, Texture2DMS = 32,
		Texture2DMSArray = 33, TextureCubeArray = 34, HullShader = 35, DomainShader = 36, InterfacePointer = 37, ComputeShader = 38,
		Double = 39, RWTexture1D = 40, RWTexture1DArray = 41, RWTexture2D = 42, RWTexture2DArray = 43, RWTexture3D = 44, RWBuffer = 45,
		ByteAddressBuffer = 46, RWByteAddressBuffer = 47, StructuredBuffer = 48, RWStructuredBuffer = 49, AppendStructuredBuffer = 50, ConsumeStructuredBuffer = 51
	}

	public struct ShaderParameterDescription
	{
		public string SemanticName { get; internal set; }
	}

	// Holds the shader source it was "compiled" from.
	public class ShaderBytecode : ComObject
	{
		ShaderBytecode(string source) { Source = source; }
		internal string Source { get; }
		public static ShaderBytecode Compile(string shaderSource, string profile, ShaderFlags shaderFlags, EffectFlags effectFlags)
		{
			if (shaderSource == null) throw new ArgumentNullException("shaderSource");
			return new ShaderBytecode(shaderSource);
		}
	}

	// The input signature of a vertex shader.
	public class ShaderSignature : ComObject
	{
		internal ShaderSignature() { }
	}
}
