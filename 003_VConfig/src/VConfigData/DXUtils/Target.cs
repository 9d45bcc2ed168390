using SlimDX.Direct3D11;
using VConfig.Data;

namespace VConfigData.DXUtils
{
	/// <summary>
	/// A colour or depth buffer that a render pass draws into, with the viewport used while drawing into it
	/// </summary>
	public class Target
	{
		public RenderTargetView RenderTargetView { get; private set; }
		public DepthStencilView DepthStencilView { get; private set; }
		public Viewport Viewport { get; private set; }
		private ShaderResourceView srv;

		public Target(RenderTargetView rtv, Viewport viewport)
		{
			RenderTargetView = rtv;
			Viewport = viewport;
		}

		public Target(DepthStencilView dsv, Viewport viewport)
		{
			DepthStencilView = dsv;
			Viewport = viewport;
		}

		/// <summary>
		/// Binds the target as colour buffer number slot (0 or 1), keeping the other bound buffers
		/// </summary>
		public void SetColor(int slot)
		{
			DeviceHelper.SetRenderTargets(DeviceHelper.GetDepthStencilView(),
				slot == 0 ? RenderTargetView : DeviceHelper.GetRenderTargetView(0),
				slot == 1 ? RenderTargetView : DeviceHelper.GetRenderTargetView(1));
			DB.device.ImmediateContext.Rasterizer.SetViewports(Viewport);
		}

		/// <summary>
		/// Binds the target as depth buffer, keeping the bound colour buffers
		/// </summary>
		public void SetDepth()
		{
			DeviceHelper.SetRenderTargets(DepthStencilView, DeviceHelper.GetRenderTargetView(0), DeviceHelper.GetRenderTargetView(1));
			DB.device.ImmediateContext.Rasterizer.SetViewports(Viewport);
		}

		/// <summary>
		/// View of the buffer for reading it in a shader
		/// </summary>
		public ShaderResourceView GetShaderResourceView()
		{
			if (srv == null)
			{
				Resource res = RenderTargetView != null ? RenderTargetView.Resource : DepthStencilView.Resource;
				srv = new ShaderResourceView(DB.device, res);
			}
			return srv;
		}

		public void Dispose()
		{
			if (srv != null) srv.Dispose();
			srv = null;
		}
	}

	/// <summary>
	/// Render targets that render scripts ask for by name and size; targets not asked for are released by Cleanup
	/// </summary>
	public class TargetManager
	{
		class Entry { public Target Target; public Texture2D Texture; public int Age; }
		static System.Collections.Generic.Dictionary<string, Entry> targets = new System.Collections.Generic.Dictionary<string, Entry>();

		/// <summary>
		/// Gets (or creates) a colour target of the given size and format
		/// </summary>
		public static Target GetTarget(string name, int width, int height, SlimDX.DXGI.Format format)
		{
			string key = name + ":" + width + "x" + height + ":" + format;
			Entry e;
			if (!targets.TryGetValue(key, out e))
			{
				var tex = new Texture2D(DB.device, new Texture2DDescription()
				{
					Width = width, Height = height, ArraySize = 1, MipLevels = 1, Format = format,
					BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource, Usage = ResourceUsage.Default,
					SampleDescription = new SlimDX.DXGI.SampleDescription(1, 0)
				});
				e = new Entry() { Texture = tex, Target = new Target(new RenderTargetView(DB.device, tex), new Viewport(0, 0, width, height, 0, 1)) };
				targets.Add(key, e);
			}
			e.Age = 0;
			return e.Target;
		}

		/// <summary>
		/// Releases the targets not asked for during the last maxage cleanups (0: all)
		/// </summary>
		public static void Cleanup(int maxage)
		{
			foreach (var key in new System.Collections.Generic.List<string>(targets.Keys))
			{
				var e = targets[key];
				if (maxage == 0 || ++e.Age > maxage)
				{
					e.Target.Dispose();
					e.Target.RenderTargetView.Dispose();
					e.Texture.Dispose();
					targets.Remove(key);
				}
			}
		}
	}

	/// <summary>
	/// Textures loaded from files, shared by materials; textures not used are released by Cleanup
	/// </summary>
	public class TextureManager
	{
		class Entry { public TextureWrapper Texture; public int Age; }
		static System.Collections.Generic.Dictionary<string, Entry> textures = new System.Collections.Generic.Dictionary<string, Entry>();

		/// <summary>
		/// Gets the texture of a file, loading it on first use (null if it can't be loaded)
		/// </summary>
		public static TextureWrapper GetTexture(string filename)
		{
			string key = filename.ToLower();
			Entry e;
			if (!textures.TryGetValue(key, out e))
			{
				TextureWrapper tex = null;
				try
				{
					if (System.IO.File.Exists(filename)) tex = TextureWrapper.Load(filename);
				}
				catch (System.Exception ex)
				{
					Tools.CallError("Could not load texture " + filename, 42, ErrorLevel.Exception, ex);
				}
				e = new Entry() { Texture = tex };
				textures.Add(key, e);
			}
			e.Age = 0;
			return e.Texture;
		}

		/// <summary>
		/// Releases the textures not used during the last maxage cleanups (0: all)
		/// </summary>
		public static void Cleanup(int maxage)
		{
			foreach (var key in new System.Collections.Generic.List<string>(textures.Keys))
			{
				if (maxage == 0 || ++textures[key].Age > maxage)
					textures.Remove(key);
			}
		}
	}
}
