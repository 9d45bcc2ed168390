using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Drawing.Imaging;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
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
		[Fact]
		public void RenderScriptRunsItsPassesInOrderAndHandsTheMatricesToTheEffect()
		{
			EnsureDevice();
			if (DB.model == null) DB.SetModel(new Model());
			string fx = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".fx");
			File.WriteAllText(fx, "matrix V : VIEW;\nmatrix P : PROJECTION;\nfloat4 Tint;\n" +
				"float4 VS(float3 p : POSITION) : SV_POSITION { return mul(mul(float4(p, 1), V), P) * Tint; }\n" +
				"technique11 Main { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS())); } }\n");
			var script = new RenderScript("Glow");
			script.Code = "var p = new Pass(); p.Color = DefaultPass.Color; p.FXFile = @\"" + fx + "\"; p.SceneToRender = Pass.SceneType.ViewMatrices;" +
				" p.ViewMatrix = Matrix.Translation(1, 2, 3); p.ProjectionMatrix = DefaultPass.ProjectionMatrix; p.FX_Parameters[\"Tint\"] = new Vector4(1, 0, 0, 1);" +
				" p.Run(); DefaultPass.Run();";
			DB.model.render_scripts.Add(script);
			var listener = new Listener();

			Assert.True(script.Run(listener));
			Assert.Equal(new[] { "Render(view, projection)", "Render" }, listener.Calls);
			var effect = FXManager.GetEffect(fx).Effect;
			Assert.Equal(Matrix.Translation(1, 2, 3), effect.GetVariableByName("V").AsMatrix().GetMatrix());
			Assert.Equal(listener.Projection, effect.GetVariableByName("P").AsMatrix().GetMatrix());
			Assert.Equal(new Vector4(1, 0, 0, 1), effect.GetVariableByName("Tint").AsVector().GetVector());

			// save and load keep name and code; a second "glow" is renamed; a script that throws fails
			var sw = new StringWriter();
			using (var xw = XmlWriter.Create(sw)) script.Save(xw);
			var doc = new XmlDocument();
			doc.LoadXml(sw.ToString());
			var loaded = new RenderScript("");
			loaded.Load(doc.DocumentElement);
			Assert.Equal(script.Code, loaded.Code);
			var broken = new RenderScript("glow") { Code = "throw new System.Exception(\"broken\");" };
			DB.model.render_scripts.Add(broken);
			broken.MakeNameUnique(DB.model.render_scripts);
			Assert.Equal("glow1", broken.Name);
			Assert.False(broken.Run(listener));
			Assert.Equal(RenderScript.CompileStatus.Failed, broken.Compiled);
			DB.model.render_scripts.Remove(script);
			DB.model.render_scripts.Remove(broken);
			File.Delete(fx);
		}

		[Fact]
		public void MeshesTexturesAndMaterialsReachTheDevice()
		{
			EnsureDevice();
			var cpu = new CPUMesh()
			{
				Positions = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) },
				Normals = new[] { Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitZ },
				Indices = new[] { 0, 1, 2 },
				FaceIDs = new[] { 9 }
			};
			GPUMesh gpu = cpu.CreateGPUMesh();
			Assert.Equal(1, gpu.NumFaces);
			Assert.Equal(3, gpu.NumVertices);
			Assert.True(gpu.Validate("NORMAL,POSITION,SV_Position"));
			Assert.True(gpu.HasSemantic(GPUMesh.SEMANTIC_FACEID));
			Assert.False(gpu.Validate("POSITION,TEXCOORD"));

			var ctx = DB.device.ImmediateContext;
			FFHelpers.Draw(gpu, new FFHelpers.State() { Material = new FFHelpers.Material() });
			Assert.Equal(Format.R16_UInt, ctx.InputAssembler.IndexFormat);
			Assert.NotNull(ctx.InputAssembler.InputLayout);
			var vb = new SimpleVertexBuffer();
			foreach (var p in cpu.Positions) vb.AddPosition(p);
			FFHelpers.Draw(vb, new FFHelpers.State(), PrimitiveMode.LineStrip);
			Assert.Equal(PrimitiveTopology.LineStrip, ctx.InputAssembler.PrimitiveTopology);

			string png = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
			using (var bmp = new Bitmap(4, 2)) bmp.Save(png, ImageFormat.Png);
			Assert.Equal(new Size(4, 2), TextureWrapper.GetSize(png));
			var tex = TextureWrapper.Load(png);
			Assert.Equal(4, tex.Width);
			Assert.NotNull(tex.GetView());

			// a transparent textured material blends and does not write depth
			var glass = new ItemMaterial(false, "glass") { TextureFilename = png, IsTransparent = true, TransparencyPercent = 40 };
			glass.Draw(gpu, ctx, null);
			Assert.NotNull(ctx.OutputMerger.BlendState);
			Assert.Equal(DepthWriteMask.Zero, ctx.OutputMerger.DepthStencilState.Description.DepthWriteMask);
			File.Delete(png);
		}
	}
}
