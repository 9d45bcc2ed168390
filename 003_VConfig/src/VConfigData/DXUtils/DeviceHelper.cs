/*
 * Keeps static track of the depth-stencil view and two colour targets bound on the immediate
 * context of DB.device, so later code can clear or query them. Until SetRenderTargets runs, the
 * getters return null and ClearRenderTargets does nothing. OutputNewAllocations forces a full
 * garbage collection, then walks SlimDX's live object table, counting all objects and those
 * selected by its two flags.
 */
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using SlimDX.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using VConfig.Data;
using VConfigData.Graphics2D;

namespace VConfigData.DXUtils
{
	public class DeviceHelper
	{
		static DepthStencilView depthstencilview = null;
		static RenderTargetView[] rendertargetviews = new RenderTargetView[8]; 
		
		public static void ClearRenderTargets(SlimDX.Color4 color)
		{
			DepthStencilView depth = DeviceHelper.GetDepthStencilView();
			if (depth != null)
			{
				// Formats with a stencil part get depth and stencil cleared together; other
				// formats clear depth only. Depth is reset to 1.0 and stencil to 0.
				if (depth.Description.Format == Format.D32_Float_S8X24_UInt ||
					depth.Description.Format == Format.D24_UNorm_S8_UInt)
					DB.device.ImmediateContext.ClearDepthStencilView(depth, SlimDX.Direct3D11.DepthStencilClearFlags.Depth | SlimDX.Direct3D11.DepthStencilClearFlags.Stencil, 1.0f, 0);
				else
					DB.device.ImmediateContext.ClearDepthStencilView(depth, SlimDX.Direct3D11.DepthStencilClearFlags.Depth, 1.0f, 0);
			}
			// Only slots 0 and 1 are cleared, the two that SetRenderTargets fills, although the
			// array holds eight.
			for (int i = 0; i < 2; ++i)
			{
				var rtv = DeviceHelper.GetRenderTargetView(i);
				if (rtv != null)
					DB.device.ImmediateContext.ClearRenderTargetView(rtv, color);
			}
				
		}
		public static bool IsDeviceReady()
		{
			//The device is ready to render.
			return true;
		}
		
		public static void SetRenderTargets(DepthStencilView depth, RenderTargetView color, RenderTargetView color2 = null)
		{
			//Set render targets and depth stencil
			depthstencilview = depth;
			rendertargetviews[0] = color;
			rendertargetviews[1] = color2;
			// The stored views and the bound views are set together, so the getters report what
			// the output merger holds.
			DB.device.ImmediateContext.OutputMerger.SetTargets(depth, new RenderTargetView[]{ color, color2 });
		}
		public static DepthStencilView GetDepthStencilView()
		{
			return depthstencilview;
		}
		public static RenderTargetView GetRenderTargetView(int id = 0)
		{
			// id must be 0 to 7 or the array access throws; slots above 1 stay null.
			return rendertargetviews[id];
		}

		/// <summary>
		/// Remembers every COM object already seen by OutputNewAllocations so that deltaonly can
		/// pick out first-time objects; entries are never removed.
		/// </summary>
		static Dictionary<SlimDX.ComObject, int> oldallocs = new Dictionary<SlimDX.ComObject, int>();
		public static void OutputNewAllocations(bool deltaonly, bool defaultpoolonly)
		{
			GC.Collect(10);
			GC.WaitForFullGCComplete(); 
			GC.WaitForPendingFinalizers();

			int num = 0;
			int num2 = 0;

			foreach (SlimDX.ComObject c in ObjectTable.Objects)
			{
				// With deltaonly false every object counts; otherwise only objects not yet in
				// oldallocs count. defaultpoolonly then keeps only default-pool objects.
				bool output = !deltaonly;
				if (!oldallocs.ContainsKey(c))
				{
					output = true;
					oldallocs.Add(c, 0);
				}

				++num;
				output &= (!defaultpoolonly || c.IsDefaultPool);
				if (output)
				{
					++num2;
				}
			}
		}
	}
}
