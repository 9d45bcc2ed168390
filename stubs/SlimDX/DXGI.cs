// Stand-in for SlimDX (managed DirectX), which does not run on Linux: SlimDX.DXGI (factory, adapter, swap chain) that takes the calls and shows nothing.
using System;

namespace SlimDX.DXGI
{
	public enum Format
	{
		Unknown = 0, R32G32B32A32_Typeless = 1, R32G32B32A32_Float = 2, R32G32B32A32_UInt = 3, R32G32B32A32_SInt = 4,
		R32G32B32_Typeless = 5, R32G32B32_Float = 6, R32G32B32_UInt = 7, R32G32B32_SInt = 8,
		R16G16B16A16_Typeless = 9, R16G16B16A16_Float = 10, R16G16B16A16_UNorm = 11, R16G16B16A16_UInt = 12, R16G16B16A16_SNorm = 13, R16G16B16A16_SInt = 14,
		R32G32_Typeless = 15, R32G32_Float = 16, R32G32_UInt = 17, R32G32_SInt = 18,
		R32G8X24_Typeless = 19, D32_Float_S8X24_UInt = 20, R32_Float_X8X24_Typeless = 21, X32_Typeless_G8X24_UInt = 22,
		R10G10B10A2_Typeless = 23, R10G10B10A2_UNorm = 24, R10G10B10A2_UInt = 25, R11G11B10_Float = 26,
		R8G8B8A8_Typeless = 27, R8G8B8A8_UNorm = 28, R8G8B8A8_UNorm_SRGB = 29, R8G8B8A8_UInt = 30, R8G8B8A8_SNorm = 31, R8G8B8A8_SInt = 32,
		R16G16_Typeless = 33, R16G16_Float = 34, R16G16_UNorm = 35, R16G16_UInt = 36, R16G16_SNorm = 37, R16G16_SInt = 38,
		R32_Typeless = 39, D32_Float = 40, R32_Float = 41, R32_UInt = 42, R32_SInt = 43,
		R24G8_Typeless = 44, D24_UNorm_S8_UInt = 45, R24_UNorm_X8_Typeless = 46, X24_Typeless_G8_UInt = 47,
		R8G8_Typeless = 48, R8G8_UNorm = 49, R8G8_UInt = 50, R8G8_SNorm = 51, R8G8_SInt = 52,
		R16_Typeless = 53, R16_Float = 54, D16_UNorm = 55, R16_UNorm = 56, R16_UInt = 57, R16_SNorm = 58, R16_SInt = 59,
		R8_Typeless = 60, R8_UNorm = 61, R8_UInt = 62, R8_SNorm = 63, R8_SInt = 64, A8_UNorm = 65,
		B8G8R8A8_UNorm = 87, B8G8R8X8_UNorm = 88, B8G8R8A8_Typeless = 90, B8G8R8A8_UNorm_SRGB = 91
	}

	[Flags]
	public enum Usage { ShaderInput = 16, RenderTargetOutput = 32, BackBuffer = 64, Shared = 128, ReadOnly = 256, DiscardOnPresent = 512, UnorderedAccess = 1024 }
	[Flags]
	public enum SwapChainFlags { None = 0, NonPrerotated = 1, AllowModeSwitch = 2, GdiCompatible = 4 }
	public enum SwapEffect { Discard = 0, Sequential = 1 }
	[Flags]
	public enum PresentFlags { None = 0, Test = 1, DoNotSequence = 2, Restart = 4 }
	[Flags]
	public enum WindowAssociationFlags { None = 0, IgnoreAll = 1, IgnoreAltEnter = 2, IgnorePrintScreen = 4 }

	public struct ModeDescription
	{
		public ModeDescription(int width, int height, Rational refreshRate, Format format) : this() { Width = width; Height = height; RefreshRate = refreshRate; Format = format; }
		public int Width { get; set; }
		public int Height { get; set; }
		public Rational RefreshRate { get; set; }
		public Format Format { get; set; }
	}

	public struct SampleDescription
	{
		public SampleDescription(int count, int quality) : this() { Count = count; }
		public int Count { get; set; }
	}

	public struct SwapChainDescription
	{
		public ModeDescription ModeDescription { get; set; }
		public SampleDescription SampleDescription { get; set; }
		public Usage Usage { get; set; }
		public int BufferCount { get; set; }
		public IntPtr OutputHandle { get; set; }
		public bool IsWindowed { get; set; }
		public SwapEffect SwapEffect { get; set; }
		public SwapChainFlags Flags { get; set; }
	}

	public struct AdapterDescription
	{
		public string Description { get; internal set; }
		public int VendorId { get; internal set; }
	}

	public class DXGIException : SlimDXException
	{
		public DXGIException(string message) : base(message) { }
	}

	public abstract class DXGIObject : ComObject { }

	// One adapter: the stand-in renderer, which draws nothing.
	public class Adapter : DXGIObject
	{
		internal Adapter(int index) { Index = index; }
		internal int Index { get; }
		public AdapterDescription Description { get { return new AdapterDescription { Description = "SlimDX stand-in adapter (draws nothing)" }; } }
	}

	public class Factory : DXGIObject
	{
		public Factory() { }
		public int GetAdapterCount() { return 1; }
		public Adapter GetAdapter(int index)
		{
			if (index < 0 || index >= GetAdapterCount()) throw new DXGIException("DXGI_ERROR_NOT_FOUND: no adapter " + index);
			return new Adapter(index);
		}
		public Result SetWindowAssociation(IntPtr handle, WindowAssociationFlags flags) { return new Result(0); }
	}

	public class SwapChain : DXGIObject
	{
		public SwapChain(Factory factory, ComObject device, SwapChainDescription description) { Description = description; }
		public SwapChainDescription Description { get; private set; }
		public Result Present(int syncInterval, PresentFlags flags)
		{
			if (Disposed) throw new DXGIException("The swap chain is disposed.");
			return new Result(0);
		}
	}
}
