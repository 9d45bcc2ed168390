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
		public List<object> Targets = new List<object>();
		public Matrix View = Matrix.LookAtLH(new Vector3(0, 0, -5), Vector3.Zero, Vector3.UnitY);
		public Matrix Projection = Matrix.PerspectiveFovRH(1, 1, 0.1f, 100);
		public Size Size { get; set; }
		public string Name { get { return "listener"; } }
		public void PreRender() { Calls.Add("PreRender"); }
		public void PostRender() { Calls.Add("PostRender"); }
		public void GetMatrices(out Matrix matview, out Matrix matproj) { matview = View; matproj = Projection; }
		public System.Action OnRender;
		public void Render() { Calls.Add("Render"); Targets.Add(DeviceHelper.GetRenderTargetView(0)); if (OnRender != null) OnRender(); }
		public void Render(Matrix matview, Matrix matproj) { Calls.Add("Render(view, projection)"); Targets.Add(DeviceHelper.GetRenderTargetView(0)); }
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
			ViewerCommon.Instance.ForceInit();
		}

		[Fact]
		public void RenderAllRendersTheViewThroughItsListener()
		{
			EnsureDevice();
			Assert.NotNull(DB.device);
			Assert.Equal(Format.R8G8B8A8_UNorm, ViewerCommon.Instance.swapChainDesc.ModeDescription.Format);
			Assert.Equal(DB.MaterialDefault.Diffuse.ToColor(), ViewerCommon.def_item_mtrl.Diffuse);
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
				Assert.NotNull(listener.Targets[0]);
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
			string fx2 = fx + "2.fx";
			File.WriteAllText(fx2, "Texture2D Src;\nfloat4 VS(float3 p : POSITION) : SV_POSITION { return float4(p, 1); }\n" +
				"technique11 Show { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS())); } }\n");
			var script = new RenderScript("Glow");
			// the first pass draws into a target that the second reads through the effect
			script.Code = "var glow = TargetManager.GetTarget(\"glow\", 8, 8, SlimDX.DXGI.Format.R8G8B8A8_UNorm);" +
				" var p = new Pass(); p.Color = glow; p.FXFile = @\"" + fx + "\"; p.SceneToRender = Pass.SceneType.ViewMatrices;" +
				" p.ViewMatrix = Matrix.Translation(1, 2, 3); p.ProjectionMatrix = DefaultPass.ProjectionMatrix; p.FX_Parameters[\"Tint\"] = new Vector4(1, 0, 0, 1);" +
				" p.Run(); DefaultPass.FXFile = @\"" + fx2 + "\"; DefaultPass.FX_Parameters[\"Src\"] = glow; DefaultPass.Run();";
			DB.model.render_scripts.Add(script);
			var listener = new Listener();

			Assert.True(script.Run(listener));
			Assert.Equal(new[] { "Render(view, projection)", "Render" }, listener.Calls);
			var effect = FXManager.GetEffect(fx).Effect;
			Assert.Equal(Matrix.Translation(1, 2, 3), effect.GetVariableByName("V").AsMatrix().GetMatrix());
			Assert.Equal(listener.Projection, effect.GetVariableByName("P").AsMatrix().GetMatrix());
			Assert.Equal(new Vector4(1, 0, 0, 1), effect.GetVariableByName("Tint").AsVector().GetVector());
			var glow = TargetManager.GetTarget("glow", 8, 8, Format.R8G8B8A8_UNorm);
			Assert.Same(glow.RenderTargetView, listener.Targets[0]);
			Assert.NotSame(glow.RenderTargetView, listener.Targets[1]);
			Assert.Same(glow.GetShaderResourceView(), FXManager.GetEffect(fx2).Effect.GetVariableByName("Src").AsResource().GetResource());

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
			File.Delete(fx2);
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
			SlimDX.Configuration.EnableObjectTracking = true;
			FFHelpers.Draw(gpu, new FFHelpers.State() { Material = new FFHelpers.Material(), BlendState = new FFHelpers.BlendState() });
			SlimDX.Configuration.EnableObjectTracking = false;
			Assert.DoesNotContain(SlimDX.ObjectTable.Objects, o => o is RasterizerState || o is BlendState || o is DepthStencilState);	// the context holds the states it draws with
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
		[Fact]
		public void RenderNodeDrawCullsMeshesOutsideTheView()
		{
			EnsureDevice();
			var cpu = new CPUMesh() { Positions = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) }, Indices = new[] { 0, 1, 2 } };
			var node = new VConfigData.Graphics3D.RenderNode() { Mesh = cpu.CreateGPUMesh(), MeshLocalBoundingBox = new VConfig.Graphics3D.AABBox(Vector3.Zero, new Vector3(1, 1, 0)) };
			var vf = new ViewFrustum();
			vf.SetFrustum(-1, 1, -1, 1, 1, 100);
			vf.SetView(new Calbedex.Shared.Geometry3D.Double3(0, 0, 10), new Calbedex.Shared.Geometry3D.Double3(0, 0, 0), new Calbedex.Shared.Geometry3D.Double3(0, 1, 0));
			var ia = DB.device.ImmediateContext.InputAssembler;

			// behind the eye: nothing is bound for drawing
			ia.SetIndexBuffer(null, Format.Unknown, 0);
			node.Draw(Matrix.Translation(0, 0, 50), vf, null);
			Assert.Null(ia.IndexBuffer);
			node.Draw(Matrix.Identity, vf, null);
			Assert.NotNull(ia.IndexBuffer);
			Assert.Equal(Matrix.Identity, DB.SceneRenderer.World);
		}
		[Fact]
		public void RenderPassesPickOrDropTheTechniqueOfPlainMaterials()
		{
			EnsureDevice();
			if (DB.model == null) DB.SetModel(new Model());
			var cpu = new CPUMesh() { Positions = new[] { Vector3.Zero, Vector3.UnitX, Vector3.UnitY }, Normals = new[] { Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitZ }, Indices = new[] { 0, 1, 2 } };
			GPUMesh mesh = cpu.CreateGPUMesh();
			var ia = DB.device.ImmediateContext.InputAssembler;
			var drawn = new List<bool>();
			var listener = new Listener();
			listener.OnRender = () =>
			{
				ia.SetIndexBuffer(null, Format.Unknown, 0);
				new ItemMaterial(false, "plain").Draw(mesh, DB.device.ImmediateContext, null);
				drawn.Add(ia.IndexBuffer != null);
			};
			// a technique of the fixed function effect is used; a missing one with DontDraw skips the material
			var script = new RenderScript("Buffers");
			script.Code = "var p = new Pass(); p.Color = DefaultPass.Color; p.FXTechnique = \"NormalBuffer\"; p.Run();" +
				" var q = new Pass(); q.Color = DefaultPass.Color; q.FXTechnique = \"Missing\"; q.FXDecision = Pass.FXDecisionType.DontDraw; q.Run();" +
				" DefaultPass.Run();";
			DB.model.render_scripts.Add(script);
			Assert.True(script.Run(listener));
			Assert.Equal(new[] { true, false, true }, drawn);
			DB.model.render_scripts.Remove(script);
		}
	}
}
