// Stand-in for SlimDX (managed DirectX), which does not run on Linux: SlimDX.Direct3D11, a device that takes the calls and draws nothing; resources and states keep their descriptions.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using SlimDX.D3DCompiler;
using SlimDX.DXGI;

namespace SlimDX.Direct3D11
{
	[Flags]
	public enum DeviceCreationFlags { None = 0, SingleThreaded = 1, Debug = 2, SwitchToRef = 4, PreventThreadingOptimizations = 8, BgraSupport = 32 }
	public enum FeatureLevel { Level_9_1 = 0x9100, Level_9_2 = 0x9200, Level_9_3 = 0x9300, Level_10_0 = 0xa000, Level_10_1 = 0xa100, Level_11_0 = 0xb000 }
	[Flags]
	public enum BindFlags { None = 0, VertexBuffer = 1, IndexBuffer = 2, ConstantBuffer = 4, ShaderResource = 8, StreamOutput = 16, RenderTarget = 32, DepthStencil = 64, UnorderedAccess = 128 }
	public enum ResourceUsage { Default = 0, Immutable = 1, Dynamic = 2, Staging = 3 }
	[Flags]
	public enum CpuAccessFlags { None = 0, Write = 0x10000, Read = 0x20000 }
	[Flags]
	public enum ResourceOptionFlags { None = 0, GenerateMipMap = 1, Shared = 2, TextureCube = 4, DrawIndirect = 16, RawBuffer = 32, StructuredBuffer = 64, ClampedResource = 128, KeyedMutex = 256, GdiCompatible = 512 }
	public enum FillMode { Wireframe = 2, Solid = 3 }
	public enum CullMode { None = 1, Front = 2, Back = 3 }
	public enum Comparison { Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
	public enum DepthWriteMask { Zero = 0, All = 1 }
	public enum BlendOption
	{
		Zero = 1, One = 2, SourceColor = 3, InverseSourceColor = 4, SourceAlpha = 5, InverseSourceAlpha = 6, DestinationAlpha = 7, InverseDestinationAlpha = 8,
		DestinationColor = 9, InverseDestinationColor = 10, SourceAlphaSaturate = 11, BlendFactor = 14, InverseBlendFactor = 15,
		SecondarySourceColor = 16, InverseSecondarySourceColor = 17, SecondarySourceAlpha = 18, InverseSecondarySourceAlpha = 19
	}
	public enum BlendOperation { Add = 1, Subtract = 2, ReverseSubtract = 3, Minimum = 4, Maximum = 5 }
	[Flags]
	public enum ColorWriteMaskFlags { None = 0, Red = 1, Green = 2, Blue = 4, Alpha = 8, All = 15 }
	public enum PrimitiveTopology { Undefined = 0, PointList = 1, LineList = 2, LineStrip = 3, TriangleList = 4, TriangleStrip = 5, LineListWithAdjacency = 10, LineStripWithAdjacency = 11, TriangleListWithAdjacency = 12, TriangleStripWithAdjacency = 13 }
	public enum TextureAddressMode { Wrap = 1, Mirror = 2, Clamp = 3, Border = 4, MirrorOnce = 5 }
	public enum Filter { MinMagMipPoint = 0, MinMagPointMipLinear = 1, MinPointMagLinearMipPoint = 4, MinPointMagMipLinear = 5, MinLinearMagMipPoint = 16, MinLinearMagPointMipLinear = 17, MinMagLinearMipPoint = 20, MinMagMipLinear = 21, Anisotropic = 85 }
	[Flags]
	public enum DepthStencilClearFlags { Depth = 1, Stencil = 2 }
	public enum QueryType { Event = 0, Occlusion = 1, Timestamp = 2, TimestampDisjoint = 3, PipelineStatistics = 4, OcclusionPredicate = 5, StreamOutputStatistics = 6, StreamOutputOverflowPredicate = 7 }
	[Flags]
	public enum QueryFlags { None = 0, PredicateHint = 1 }
	public enum ShaderResourceViewDimension { Unknown = 0, Buffer = 1, Texture1D = 2, Texture1DArray = 3, Texture2D = 4, Texture2DArray = 5, Texture2DMultisampled = 6, Texture2DMultisampledArray = 7, Texture3D = 8, TextureCube = 9, TextureCubeArray = 10, ExtendedBuffer = 11 }
	[Flags]
	public enum ShaderResourceViewExtendedBufferFlags { None = 0, RawData = 1 }
	[Flags]
	public enum FilterFlags { None = 1, Point = 2, Linear = 3, Triangle = 4, Box = 5, MirrorU = 0x10000, MirrorV = 0x20000, MirrorW = 0x40000, Mirror = 0x70000, Dither = 0x80000, DitherDiffusion = 0x100000, SRgbIn = 0x200000, SRgbOut = 0x400000, SRgb = 0x600000 }
	public enum ImageFileFormat { Bmp = 0, Jpg = 1, Png = 3, Dds = 4, Tiff = 10, Gif = 11, Wmp = 12 }

	public class Direct3D11Exception : SlimDXException
	{
		public Direct3D11Exception(string message) : base(message) { }
	}

	public struct Viewport
	{
		public Viewport(float x, float y, float width, float height) : this(x, y, width, height, 0, 1) { }
		public Viewport(float x, float y, float width, float height, float minZ, float maxZ) : this() { X = x; Y = y; Width = width; Height = height; MinZ = minZ; MaxZ = maxZ; }
		public float X { get; set; }
		public float Y { get; set; }
		public float Width { get; set; }
		public float Height { get; set; }
		public float MinZ { get; set; }
		public float MaxZ { get; set; }
	}

	public struct ResourceRegion
	{
		public ResourceRegion(int left, int top, int front, int right, int bottom, int back) : this() { Left = left; Top = top; Front = front; Right = right; Bottom = bottom; Back = back; }
		public int Left { get; set; }
		public int Top { get; set; }
		public int Front { get; set; }
		public int Right { get; set; }
		public int Bottom { get; set; }
		public int Back { get; set; }
	}

	public struct InputElement
	{
		public InputElement(string name, int index, Format format, int slot) : this() { SemanticName = name; Format = format; Slot = slot; }
		public string SemanticName { get; set; }
		public Format Format { get; set; }
		public int Slot { get; set; }
	}

	public struct VertexBufferBinding
	{
		public VertexBufferBinding(Buffer buffer, int stride, int offset) : this() { Buffer = buffer; Stride = stride; Offset = offset; }
		public Buffer Buffer { get; set; }
		public int Stride { get; set; }
		public int Offset { get; set; }
	}

	public struct BufferDescription
	{
		public BufferDescription(int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags cpuAccessFlags, ResourceOptionFlags optionFlags, int structureByteStride) : this()
		{
			SizeInBytes = sizeInBytes; Usage = usage; BindFlags = bindFlags; CpuAccessFlags = cpuAccessFlags; OptionFlags = optionFlags; StructureByteStride = structureByteStride;
		}
		public int SizeInBytes { get; set; }
		public ResourceUsage Usage { get; set; }
		public BindFlags BindFlags { get; set; }
		public CpuAccessFlags CpuAccessFlags { get; set; }
		public ResourceOptionFlags OptionFlags { get; set; }
		public int StructureByteStride { get; set; }
	}

	public struct Texture1DDescription
	{
		public int Width { get; set; }
		public int MipLevels { get; set; }
		public int ArraySize { get; set; }
		public Format Format { get; set; }
		public ResourceUsage Usage { get; set; }
		public BindFlags BindFlags { get; set; }
		public CpuAccessFlags CpuAccessFlags { get; set; }
		public ResourceOptionFlags OptionFlags { get; set; }
	}

	public struct Texture2DDescription
	{
		public int Width { get; set; }
		public int Height { get; set; }
		public int MipLevels { get; set; }
		public int ArraySize { get; set; }
		public Format Format { get; set; }
		public SampleDescription SampleDescription { get; set; }
		public ResourceUsage Usage { get; set; }
		public BindFlags BindFlags { get; set; }
		public CpuAccessFlags CpuAccessFlags { get; set; }
		public ResourceOptionFlags OptionFlags { get; set; }
	}

	public struct Texture3DDescription
	{
		public int Width { get; set; }
		public int Height { get; set; }
		public int Depth { get; set; }
		public int MipLevels { get; set; }
		public Format Format { get; set; }
		public ResourceUsage Usage { get; set; }
		public BindFlags BindFlags { get; set; }
		public CpuAccessFlags CpuAccessFlags { get; set; }
		public ResourceOptionFlags OptionFlags { get; set; }
	}

	public struct RasterizerStateDescription
	{
		public FillMode FillMode { get; set; }
		public CullMode CullMode { get; set; }
		public bool IsFrontCounterclockwise { get; set; }
		public int DepthBias { get; set; }
		public float DepthBiasClamp { get; set; }
		public float SlopeScaledDepthBias { get; set; }
		public bool IsDepthClipEnabled { get; set; }
		public bool IsScissorEnabled { get; set; }
		public bool IsMultisampleEnabled { get; set; }
		public bool IsAntialiasedLineEnabled { get; set; }
	}

	public struct DepthStencilStateDescription
	{
		public bool IsDepthEnabled { get; set; }
		public DepthWriteMask DepthWriteMask { get; set; }
		public Comparison DepthComparison { get; set; }
		public bool IsStencilEnabled { get; set; }
		public byte StencilReadMask { get; set; }
		public byte StencilWriteMask { get; set; }
	}

	public struct RenderTargetBlendDescription
	{
		public bool BlendEnable { get; set; }
		public BlendOption SourceBlend { get; set; }
		public BlendOption DestinationBlend { get; set; }
		public BlendOperation BlendOperation { get; set; }
		public BlendOption SourceBlendAlpha { get; set; }
		public BlendOption DestinationBlendAlpha { get; set; }
		public BlendOperation BlendOperationAlpha { get; set; }
		public ColorWriteMaskFlags RenderTargetWriteMask { get; set; }
	}

	public struct BlendStateDescription
	{
		RenderTargetBlendDescription[] renderTargets;
		public bool AlphaToCoverageEnable { get; set; }
		public bool IndependentBlendEnable { get; set; }
		public RenderTargetBlendDescription[] RenderTargets { get { return renderTargets ?? (renderTargets = new RenderTargetBlendDescription[8]); } }
	}

	public struct SamplerDescription
	{
		public Filter Filter { get; set; }
		public TextureAddressMode AddressU { get; set; }
		public TextureAddressMode AddressV { get; set; }
		public TextureAddressMode AddressW { get; set; }
		public int MaximumAnisotropy { get; set; }
	}

	public struct QueryDescription
	{
		public QueryType Type { get; set; }
		public QueryFlags Flags { get; set; }
	}

	public struct ShaderResourceViewDescription
	{
		public Format Format { get; set; }
		public ShaderResourceViewDimension Dimension { get; set; }
		public int ElementWidth { get; set; }
		public int FirstElement { get; set; }
		public ShaderResourceViewExtendedBufferFlags Flags { get; set; }
		public int MipLevels { get; set; }
		public int ArraySize { get; set; }
	}

	public struct DepthStencilViewDescription
	{
		public Format Format { get; set; }
	}

	public struct ImageInformation
	{
		public int Width { get; set; }
		public int Height { get; set; }
		public int Depth { get; set; }
		public int ArraySize { get; set; }
		public int MipLevels { get; set; }
		public Format Format { get; set; }
		public ImageFileFormat FileFormat { get; set; }

		// Reads the size of the image: DDS from its header, the other formats with System.Drawing. Null when it cannot be read.
		public static ImageInformation? FromFile(string fileName)
		{
			try { return FromMemory(File.ReadAllBytes(fileName)); }
			catch (IOException) { return null; }
			catch (UnauthorizedAccessException) { return null; }
		}
		public static ImageInformation? FromMemory(byte[] memory)
		{
			var info = new ImageInformation { Depth = 1, ArraySize = 1, MipLevels = 1, Format = Format.R8G8B8A8_UNorm };
			if (memory.Length >= 32 && memory[0] == 'D' && memory[1] == 'D' && memory[2] == 'S' && memory[3] == ' ')
			{
				info.Height = BitConverter.ToInt32(memory, 12);
				info.Width = BitConverter.ToInt32(memory, 16);
				info.MipLevels = Math.Max(1, BitConverter.ToInt32(memory, 28));
				info.FileFormat = ImageFileFormat.Dds;
				return info;
			}
			try
			{
				using (var image = Image.FromStream(new MemoryStream(memory)))
				{
					info.Width = image.Width;
					info.Height = image.Height;
					var f = image.RawFormat;
					info.FileFormat = f.Equals(System.Drawing.Imaging.ImageFormat.Jpeg) ? ImageFileFormat.Jpg : f.Equals(System.Drawing.Imaging.ImageFormat.Bmp) ? ImageFileFormat.Bmp
						: f.Equals(System.Drawing.Imaging.ImageFormat.Gif) ? ImageFileFormat.Gif : f.Equals(System.Drawing.Imaging.ImageFormat.Tiff) ? ImageFileFormat.Tiff : ImageFileFormat.Png;
					return info;
				}
			}
			catch (ArgumentException) { return null; }
			catch (OutOfMemoryException) { return null; }
		}
	}

	public struct ImageLoadInformation
	{
		public const int Default = -1, FileDefaultValue = -3;
		public int Width { get; set; }
		public int Height { get; set; }
		public int Depth { get; set; }
		public int FirstMipLevel { get; set; }
		public int MipLevels { get; set; }
		public ResourceUsage Usage { get; set; }
		public BindFlags BindFlags { get; set; }
		public CpuAccessFlags CpuAccessFlags { get; set; }
		public ResourceOptionFlags OptionFlags { get; set; }
		public Format Format { get; set; }
		public FilterFlags FilterFlags { get; set; }
		public FilterFlags MipFilterFlags { get; set; }
		public static ImageLoadInformation FromDefaults()
		{
			return new ImageLoadInformation { Width = Default, Height = Default, Depth = Default, FirstMipLevel = Default, MipLevels = Default, Usage = (ResourceUsage)Default,
				BindFlags = (BindFlags)Default, CpuAccessFlags = (CpuAccessFlags)Default, OptionFlags = (ResourceOptionFlags)Default, Format = (Format)Default,
				FilterFlags = (FilterFlags)Default, MipFilterFlags = (FilterFlags)Default };
		}
		// What a texture made from an image of the given size with these settings is.
		internal Texture2DDescription Describe(ImageInformation image)
		{
			int w = Width > 0 ? Width : image.Width, h = Height > 0 ? Height : image.Height;
			int full = 1;
			for (int s = Math.Max(w, h); s > 1; s /= 2) full++;
			int mips = MipLevels == FileDefaultValue ? image.MipLevels : MipLevels > 0 ? Math.Min(MipLevels, full) : full;
			return new Texture2DDescription
			{
				Width = w, Height = h, MipLevels = mips, ArraySize = 1, SampleDescription = new SampleDescription(1, 0),
				Format = (int)Format > 0 ? Format : image.Format,
				Usage = (int)Usage >= 0 ? Usage : ResourceUsage.Default,
				BindFlags = (int)BindFlags >= 0 ? BindFlags : BindFlags.ShaderResource,
				CpuAccessFlags = (int)CpuAccessFlags >= 0 ? CpuAccessFlags : CpuAccessFlags.None,
				OptionFlags = (int)OptionFlags >= 0 ? OptionFlags : ResourceOptionFlags.None
			};
		}
	}

	// The stand-in device: one adapter, feature level 11.0, nothing drawn.
	public class Device : ComObject
	{
		public Device(Adapter adapter, DeviceCreationFlags flags)
		{
			if (adapter == null) throw new ArgumentNullException("adapter");
			Factory = new DXGI.Factory();
			ImmediateContext = new DeviceContext(this);
		}
		public DeviceContext ImmediateContext { get; }
		public DXGI.Factory Factory { get; }
		public FeatureLevel FeatureLevel { get { return FeatureLevel.Level_11_0; } }
		public static FeatureLevel GetSupportedFeatureLevel(Adapter adapter) { return FeatureLevel.Level_11_0; }
		// Multisampling of 1, 2, 4 and 8 samples, one quality level each.
		public int CheckMultisampleQualityLevels(Format format, int sampleCount) { return sampleCount >= 1 && sampleCount <= 8 && (sampleCount & (sampleCount - 1)) == 0 ? 1 : 0; }
	}

	public abstract class DeviceChild : ComObject
	{
		protected DeviceChild(Device device) { Device = device; }
		public Device Device { get; }
	}

	public class InputAssemblerWrapper
	{
		public InputLayout InputLayout { get; set; }
		public PrimitiveTopology PrimitiveTopology { get; set; }
		public Buffer IndexBuffer { get; private set; }
		public Format IndexFormat { get; private set; }
		public void SetVertexBuffers(int firstSlot, params VertexBufferBinding[] vertexBufferBindings) { }
		public void SetIndexBuffer(Buffer indexBuffer, Format format, int offset) { IndexBuffer = indexBuffer; IndexFormat = format; }
	}

	public class OutputMergerWrapper
	{
		public BlendState BlendState { get; set; }
		public DepthStencilState DepthStencilState { get; set; }
		public Color4 BlendFactor { get; set; }
		public void SetTargets(DepthStencilView depthStencilView, params RenderTargetView[] renderTargetViews) { }
	}

	public class RasterizerWrapper
	{
		Viewport[] viewports = new Viewport[0];
		public RasterizerState State { get; set; }
		public void SetViewports(params Viewport[] viewports) { this.viewports = (Viewport[])viewports.Clone(); }
		public Viewport[] GetViewports() { return (Viewport[])viewports.Clone(); }
	}

	// One shader stage: takes the resources bound to it.
	public class CommonShaderWrapper
	{
		public void SetShaderResource(ShaderResourceView resourceView, int slot) { }
		public void SetShaderResources(ShaderResourceView[] resourceViews, int startSlot, int count) { }
	}

	public class DeviceContext : DeviceChild
	{
		internal DeviceContext(Device device) : base(device) { ClearState(); }
		public InputAssemblerWrapper InputAssembler { get; private set; }
		public OutputMergerWrapper OutputMerger { get; private set; }
		public RasterizerWrapper Rasterizer { get; private set; }
		public CommonShaderWrapper VertexShader { get; private set; }
		public CommonShaderWrapper PixelShader { get; private set; }
		public CommonShaderWrapper GeometryShader { get; private set; }

		public void ClearState()
		{
			InputAssembler = new InputAssemblerWrapper(); OutputMerger = new OutputMergerWrapper(); Rasterizer = new RasterizerWrapper();
			VertexShader = new CommonShaderWrapper(); PixelShader = new CommonShaderWrapper(); GeometryShader = new CommonShaderWrapper();
		}
		public void ClearRenderTargetView(RenderTargetView view, Color4 color) { if (view == null) throw new ArgumentNullException("view"); }
		public void ClearDepthStencilView(DepthStencilView view, DepthStencilClearFlags flags, float depth, byte stencil) { if (view == null) throw new ArgumentNullException("view"); }
		public void Draw(int vertexCount, int startVertexLocation) { }
		public void DrawIndexed(int indexCount, int startIndexLocation, int baseVertexLocation) { }
		public void CopyResource(Resource source, Resource destination)
		{
			if (source == null || destination == null) throw new ArgumentNullException(source == null ? "source" : "destination");
			destination.CopyFrom(source);
		}
		public void CopySubresourceRegion(Resource source, int sourceSubresource, ResourceRegion region, Resource destination, int destinationSubresource, int dstX, int dstY, int dstZ)
		{
			if (source == null || destination == null) throw new ArgumentNullException(source == null ? "source" : "destination");
		}
		public void End(Asynchronous data) { data.Ended = true; }
		// Nothing is queued, so what has ended is done.
		public bool IsDataAvailable(Asynchronous data) { return data.Ended; }
	}

	public abstract class Resource : DeviceChild
	{
		protected Resource(Device device) : base(device) { }
		internal virtual void CopyFrom(Resource source) { }
		public static T FromSwapChain<T>(SwapChain swapChain, int index) where T : Resource
		{
			if (typeof(T) != typeof(Texture2D)) throw new ArgumentException("A swap chain's buffers are Texture2D.");
			ModeDescription m = swapChain.Description.ModeDescription;
			return (T)(Resource)new Texture2D(null, new Texture2DDescription
			{
				Width = m.Width, Height = m.Height, MipLevels = 1, ArraySize = 1, Format = m.Format, SampleDescription = swapChain.Description.SampleDescription,
				BindFlags = BindFlags.RenderTarget
			});
		}
	}

	// Keeps its description and the bytes it was made with or copied from.
	public class Buffer : Resource
	{
		byte[] data;
		public Buffer(Device device, BufferDescription description) : base(device) { Description = description; data = new byte[description.SizeInBytes]; }
		public Buffer(Device device, DataStream data, BufferDescription description) : this(device, description)
		{
			if (data != null) System.Buffer.BlockCopy(data.ToArray(), 0, this.data, 0, (int)Math.Min(data.Length, description.SizeInBytes));
		}
		public Buffer(Device device, int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags accessFlags, ResourceOptionFlags optionFlags, int structureByteStride)
			: this(device, new BufferDescription(sizeInBytes, usage, bindFlags, accessFlags, optionFlags, structureByteStride)) { }
		public Buffer(Device device, DataStream data, int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags accessFlags, ResourceOptionFlags optionFlags, int structureByteStride)
			: this(device, data, new BufferDescription(sizeInBytes, usage, bindFlags, accessFlags, optionFlags, structureByteStride)) { }
		public BufferDescription Description { get; }
		internal override void CopyFrom(Resource source)
		{
			Buffer b = source as Buffer;
			if (b != null) System.Buffer.BlockCopy(b.data, 0, data, 0, Math.Min(b.data.Length, data.Length));
		}
	}

	public class Texture1D : Resource
	{
		public Texture1D(Device device, Texture1DDescription description) : base(device) { Description = description; }
		public Texture1DDescription Description { get; }
		static Texture1D Make(Device device, ImageInformation? info)
		{
			if (info == null) throw new Direct3D11Exception("D3DX11: the image could not be read.");
			Texture2DDescription d = ImageLoadInformation.FromDefaults().Describe(info.Value);
			return new Texture1D(device, new Texture1DDescription { Width = d.Width, MipLevels = d.MipLevels, ArraySize = 1, Format = d.Format, BindFlags = d.BindFlags });
		}
		public static Texture1D FromFile(Device device, string fileName) { return Make(device, ImageInformation.FromFile(fileName)); }
		public static Texture1D FromMemory(Device device, byte[] memory) { return Make(device, ImageInformation.FromMemory(memory)); }
	}

	public class Texture2D : Resource
	{
		public Texture2D(Device device, Texture2DDescription description) : base(device) { Description = description; }
		public Texture2DDescription Description { get; }
		static Texture2D Make(Device device, ImageInformation? info, ImageLoadInformation load)
		{
			if (info == null) throw new Direct3D11Exception("D3DX11: the image could not be read.");
			return new Texture2D(device, load.Describe(info.Value));
		}
		public static Texture2D FromFile(Device device, string fileName) { return FromFile(device, fileName, ImageLoadInformation.FromDefaults()); }
		public static Texture2D FromFile(Device device, string fileName, ImageLoadInformation loadInfo) { return Make(device, ImageInformation.FromFile(fileName), loadInfo); }
		public static Texture2D FromMemory(Device device, byte[] memory) { return FromMemory(device, memory, ImageLoadInformation.FromDefaults()); }
		public static Texture2D FromMemory(Device device, byte[] memory, ImageLoadInformation loadInfo) { return Make(device, ImageInformation.FromMemory(memory), loadInfo); }
	}

	public class Texture3D : Resource
	{
		public Texture3D(Device device, Texture3DDescription description) : base(device) { Description = description; }
		public Texture3DDescription Description { get; }
		static Texture3D Make(Device device, ImageInformation? info)
		{
			if (info == null) throw new Direct3D11Exception("D3DX11: the image could not be read.");
			Texture2DDescription d = ImageLoadInformation.FromDefaults().Describe(info.Value);
			return new Texture3D(device, new Texture3DDescription { Width = d.Width, Height = d.Height, Depth = info.Value.Depth, MipLevels = d.MipLevels, Format = d.Format, BindFlags = d.BindFlags });
		}
		public static Texture3D FromFile(Device device, string fileName) { return Make(device, ImageInformation.FromFile(fileName)); }
		public static Texture3D FromMemory(Device device, byte[] memory) { return Make(device, ImageInformation.FromMemory(memory)); }
	}

	public abstract class ResourceView : DeviceChild
	{
		protected ResourceView(Device device, Resource resource) : base(device)
		{
			if (resource == null) throw new ArgumentNullException("resource");
			Resource = resource;
		}
		public Resource Resource { get; }
	}

	public class ShaderResourceView : ResourceView
	{
		public ShaderResourceView(Device device, Resource resource) : base(device, resource) { }
		public ShaderResourceView(Device device, Resource resource, ShaderResourceViewDescription description) : base(device, resource) { Description = description; }
		public ShaderResourceViewDescription Description { get; }
	}

	public class RenderTargetView : ResourceView
	{
		public RenderTargetView(Device device, Resource resource) : base(device, resource) { }
	}

	public class DepthStencilView : ResourceView
	{
		public DepthStencilView(Device device, Resource resource) : base(device, resource)
		{
			Texture2D t = resource as Texture2D;
			Description = new DepthStencilViewDescription { Format = t != null ? t.Description.Format : Format.Unknown };
		}
		public DepthStencilViewDescription Description { get; }
	}

	public class RasterizerState : DeviceChild
	{
		RasterizerState(Device device, RasterizerStateDescription d) : base(device) { Description = d; }
		public RasterizerStateDescription Description { get; }
		public static RasterizerState FromDescription(Device device, RasterizerStateDescription description) { return new RasterizerState(device, description); }
	}

	public class DepthStencilState : DeviceChild
	{
		DepthStencilState(Device device, DepthStencilStateDescription d) : base(device) { Description = d; }
		public DepthStencilStateDescription Description { get; }
		public static DepthStencilState FromDescription(Device device, DepthStencilStateDescription description) { return new DepthStencilState(device, description); }
	}

	public class BlendState : DeviceChild
	{
		BlendState(Device device, BlendStateDescription d) : base(device) { Description = d; }
		public BlendStateDescription Description { get; }
		public static BlendState FromDescription(Device device, BlendStateDescription description) { return new BlendState(device, description); }
	}

	public class SamplerState : DeviceChild
	{
		SamplerState(Device device, SamplerDescription d) : base(device) { Description = d; }
		public SamplerDescription Description { get; }
		public static SamplerState FromDescription(Device device, SamplerDescription description) { return new SamplerState(device, description); }
	}

	public class InputLayout : DeviceChild
	{
		public InputLayout(Device device, InputElement[] elements, ShaderSignature shaderSignature) : base(device)
		{
			if (shaderSignature == null) throw new ArgumentNullException("shaderSignature");
		}
	}

	public abstract class Asynchronous : DeviceChild
	{
		protected Asynchronous(Device device) : base(device) { }
		internal bool Ended;
	}

	public class Query : Asynchronous
	{
		public Query(Device device, QueryDescription description) : base(device) { Description = description; }
		public QueryDescription Description { get; }
	}
}
