/*
 * Describes one render pass: which targets to bind, whether to clear, which scene to draw, and an
 * optional effect technique with parameters. Run binds the targets and installs an FXOverride when
 * an effect file or technique name is set. It then draws either the renderer's scene or a
 * full-screen quad or triangle. Finally it unbinds the targets, empties four pixel-shader resource
 * slots and restores the shared clear settings. The static Renderer must be set before Run draws a
 * scene; RenderScript.Run sets it around script execution.
 */
using System;
using System.Collections.Generic;

using VConfig.Data;
using VConfig.Graphics3D;
using SlimDX;

using SlimDX.Direct3D11;
using VConfigData.DXUtils;

namespace VConfigData.Render
{
	public class Pass
	{
		internal static VConfig.Data.IRenderer Renderer;
		internal static ScreenQuad Quad;
		internal static ScreenQuad Triangle;
		public enum FXDecisionType : int
		{
			Ignore = 0,
			UseFX = 1,
			DontDraw = 2,
			UseFlip = 3
		}
		public enum SceneType : int
		{
			FullScreenQuad = 0,
			FullScreenTriangle = 1,
			DefaultView = 2,
			ViewMatrices = 3
		}

		private Target _color;
		private Target _color2;
		private Target _depth;

		public Target Color
		{
			get {return _color;}
			set {_color = value;}
		}

		public Target Depth
		{
			get { return _depth; }
			set { _depth = value; }
		}

		public Target Color2
		{
			get { return _color2; }
			set { _color2 = value; }
		}
		
		public bool Clear = true;
		
		public System.Drawing.Color? ClearColor;

		public SceneType SceneToRender = SceneType.DefaultView;

		public string FXFile = "";
		public string FXTechnique = "";
		public Dictionary<string,object> FX_Parameters = new Dictionary<string,object>();
		
		public FXDecisionType FXDecision = FXDecisionType.Ignore;
		public bool SkipNonItemMaterials;

		public Matrix ViewMatrix;
		public Matrix ProjectionMatrix;
		
		public bool FXFixFunctionParameters;

		public static bool IsTechniqueValid(string fxfile,string technique)
		{
			FXSignature effect = FXManager.GetEffect(fxfile);
			return FXOverride.FindTechnique(effect, technique) != null;
		}
		
		/// <summary>
		/// Builds a pass bound to the colour target in slot 0 and the first current viewport, or a
		/// zero-size viewport when none is set. If getting the depth-stencil view throws, the pass
		/// has no depth target.
		/// </summary>
		public static Pass MakeDefault(Matrix view,Matrix projection)
		{
			var rtv = DeviceHelper.GetRenderTargetView(0);
			var viewports = DB.device.ImmediateContext.Rasterizer.GetViewports();
			var viewport = viewports != null && viewports.Length > 0 ? viewports[0]
				: new Viewport(0.0f,0.0f,0.0f,0.0f);

			var pass = new Pass();
			pass.ViewMatrix = view;
			pass.ProjectionMatrix = projection;

			pass.Color = new Target(rtv,viewport);

			pass.Color2 = null;
			pass.Depth = null;

			try
			{
				var dsv = DeviceHelper.GetDepthStencilView();
				pass.Depth = new Target(dsv, viewport);
			}
			catch (Direct3D11Exception)
			{
			}

			return pass;
		}
		
		public void Run()
		{
			// A pass with neither a colour nor a depth target does nothing, not even a state
			// reset.
			if (Color == null && Depth == null) return;
			
			
			// Unbinding first drops earlier bindings before the new targets go into slots 0 and 1.
			DeviceHelper.SetRenderTargets(null,null,null);
			if (Color != null) Color.SetColor(0);
			if (Depth != null) Depth.SetDepth();
			if (Color2 != null) Color2.SetColor(1);
			
			DB.ClearRenderTarget = Clear;
			DB.OverrideClearColor = ClearColor;



			//First, make sure that nobody is using our rendertargets in a shader resource:
			foreach (var p in FX_Parameters)
			{
				if (p.Value == null) continue;
				// Comparison is by reference; a target cannot be read as a shader input while it
				// is bound for output, so this is rejected up front with the parameter's name.
				if (p.Value == Color || p.Value == Color2 || p.Value == Depth)
					throw new Exception("Parameter '" + p.Key + "' is already bound as a rendertarget for this pass");
			}

		    FXSignature effect = null;

            #region Set up the override and compile.
            if (this.FXFile != "")
			{
				effect = FXManager.GetEffect(this.FXFile);
				
				
				var tech = FXOverride.FindTechnique(effect, this.FXTechnique);
				
				if (tech == null)
				    throw new Exception((this.FXTechnique == "" ? "No usable technique in " :
					    "Technique named " + this.FXTechnique + " not found or not valid in ") + FXFile );

				
				FXOverride.ApplyParameters(effect, FX_Parameters);
				
			}


            // An override is installed when a file or just a technique name is given; with
            // neither, any previous override is cleared to null.
            FXOverride._CurrentOverride = (effect != null || FXTechnique != "") ?
			    new FXOverride(effect,FXTechnique, FX_Parameters, FXDecision, FXFixFunctionParameters, SkipNonItemMaterials) : null;
			
			if (FXOverride._CurrentOverride != null)
				FXOverride._CurrentOverride.ApplyDefaultParameters(Matrix.Identity, ViewMatrix, ProjectionMatrix);
			#endregion

			

			if (SceneToRender == SceneType.DefaultView)
			{
			    Renderer.Render();
			}
			else if (SceneToRender == SceneType.ViewMatrices)
			{
			    Renderer.Render(ViewMatrix,ProjectionMatrix);
			}
			else if (this.SceneToRender == SceneType.FullScreenQuad || SceneToRender == SceneType.FullScreenTriangle)
			{
			    if (Quad == null)
				    Quad = new ScreenQuad(1.0f, 1.0f, false);
			    if (Triangle == null)
				    Triangle = new ScreenQuad(1.0f, 1.0f, true);

				if (effect != null)
				{
				    // Both shapes are matched against the triangle's vertex buffer; if no pass
				    // fits, nothing is drawn.
				    var match = FXOverride.FindTechnique(effect,FXTechnique).GetMatch(Triangle.GetVB());
				    if (match != null)
				    {
				        // Null states reset rasterizer, depth and blend to device defaults before
				        // the pass applies its own.
				        DB.device.ImmediateContext.Rasterizer.State = null;
				        DB.device.ImmediateContext.OutputMerger.DepthStencilState = null;
				        DB.device.ImmediateContext.OutputMerger.BlendState = null;
                        match.Pass.Apply(DB.device.ImmediateContext);

					
				        if (SceneToRender == SceneType.FullScreenTriangle)
					        Triangle.Draw(match.Signature);
				        else
					        Quad.Draw(match.Signature);

				    }
				}
				else
			    {
			        if (SceneToRender == SceneType.FullScreenTriangle)
				        Triangle.DrawFF();
					else
						Quad.DrawFF();
				}
			}

			// The first four pixel-shader resource slots are emptied so the next pass can bind
			// this pass's targets as inputs.
			DB.device.ImmediateContext.PixelShader.SetShaderResources(new ShaderResourceView[4],0,4);
			DeviceHelper.SetRenderTargets(null, null, null);
			DB.ClearRenderTarget = true;
			DB.OverrideClearColor = null;
		}
		

	}
	
}
