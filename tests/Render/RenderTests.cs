using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Calbedex;
using Calbedex.Interfaces;
using SlimDX;
using VConfig.Data;
using VConfigData.DXUtils;
using VConfigData.Render;
using Xunit;

namespace Tests.Render
{
	// Records what the render path hands to the view
	class Listener : IFormsControl3DListener, IRenderer
	{
		public List<string> Calls = new List<string>();
		public object TargetWhileRendering;
		public Matrix View = Matrix.LookAtLH(new Vector3(0, 0, -5), Vector3.Zero, Vector3.UnitY);
		public Matrix Projection = Matrix.PerspectiveFovRH(1, 1, 0.1f, 100);
		public Size Size { get; set; }
		public string Name { get { return "listener"; } }
		public void PreRender() { Calls.Add("PreRender"); }
		public void PostRender() { Calls.Add("PostRender"); }
		public void GetMatrices(out Matrix matview, out Matrix matproj) { matview = View; matproj = Projection; }
		public void Render() { Calls.Add("Render"); TargetWhileRendering = DeviceHelper.GetRenderTargetView(0); }
		public void Render(Matrix matview, Matrix matproj) { Calls.Add("Render(view, projection)"); }
		public void Render(ItemViewPoint in_ivp, float aspectratio) { }
		public void On6DOFInput(object sender, Vector3 rotation, Vector3 translation) { }
		public void ResetView() { }
		public void SetCurrentFromViewPoint(ItemViewPoint vp) { }
		public void SetCurrentFromViewPointSmooth(ItemViewPoint vp, float transitiontime) { }
		public void GetCurrentViewPoint(ItemViewPoint vp) { }
		public void VOnMouseClick(object sender, MouseEventArgs e) { }
		public void VOnDoubleClick(object sender, System.EventArgs e) { }
		public void VOnMouseEnter(object sender, System.EventArgs e) { }
		public void VOnMouseMove(object sender, MouseEventArgs e) { }
		public void VOnMouseDown(object sender, MouseEventArgs e) { }
		public void VOnMouseUp(object sender, MouseEventArgs e) { }
		public void VOnMouseWheel(object sender, MouseEventArgs e) { }
		public void VOnDragDrop(object sender, DragEventArgs e) { }
		public void VOnDragEnter(object sender, DragEventArgs e) { }
		public void VOnDragOver(object sender, DragEventArgs e) { }
		public void VOnEnter(object sender, System.EventArgs e) { }
		public void VOnLeave(object sender, System.EventArgs e) { }
	}

	public class RenderTests
	{
		internal static void EnsureDevice()
		{
			if (DB.device == null)
				ViewerCommon.Instance.ForceInit();
		}

		[Fact]
		public void RenderAllRendersTheViewThroughItsListener()
		{
			EnsureDevice();
			Assert.NotNull(DB.device);
			using (var form = new Form() { ClientSize = new Size(64, 48) })
			{
				var view = new uctControl3D();
				form.Controls.Add(view);
				var listener = new Listener();
				view.SetCallBackControl(listener);
				view.Renderable = true;

				Assert.True(DB.rendermanager.RenderAll());
				Assert.Equal(new[] { "PreRender", "Render", "PostRender" }, listener.Calls);
				Assert.Same(view, DB.rendermanager.LastUsedRenderer);
				// the swap chain's back buffer is the target while rendering; the previous one afterwards
				Assert.NotNull(listener.TargetWhileRendering);
				Assert.Null(DeviceHelper.GetRenderTargetView(0));
				Assert.Equal(view.Size, listener.Size);
				DB.rendermanager.RemoveRenderer(view);
			}
		}
	}
}
