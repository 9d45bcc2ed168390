/*
 * Turns plain fixed-function-style settings into Direct3D 11 state objects and draws meshes with
 * them through one embedded effect. State.Apply builds rasterizer, optional blend and
 * depth-stencil objects, binds them through a StateBackup, compiles the effect once into static
 * fields, then sets the texture, sampler, matrices and material values. It picks one of eight
 * passes from whether a Material, per-vertex colors and a Texture are present, applies that pass
 * and returns the pass's input signature. The Draw overloads give that signature to the mesh or
 * buffer, then dispose the state objects they created. Each Draw returns early when an active FX
 * override declines.
 */
using System;
using System.Linq;
using System.IO;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.D3DCompiler;

using VConfigData.Render;

namespace VConfigData.DXUtils
{
    public class FFHelpers
    {
        /// <summary>
        /// Returns true only when an FX override is active and its Perform call returns false; with
        /// no override, drawing always goes ahead. Perform gets a null first argument and two
        /// locals set to null by reference.
        /// </summary>
        static bool SkipForFXOverride()
        {
            if (FXOverride.CurrentOverride != null)
            {
                FXSignature sig = null;
                FXSignature.Style sigStyle = null;
                return !FXOverride.CurrentOverride.Perform(null, ref sig, ref sigStyle);
            }
            return false;
        }


        /// <summary>
        /// Lighting parameters used only when State.Material is set. Apply adds the RGB of Emissive
        /// into Ambient before uploading, because the effect has no separate emissive variable.
        /// </summary>
        public class Material
        {
            public Color4 Ambient = new Color4(0);
            public Color4 Diffuse = new Color4(0x808080);
            public Color4 Specular = new Color4(0x101010);
            public Color4 Emissive = new Color4(0);
            public float Power = 16;
        }

		/// <summary>
		/// The numbers match the Direct3D 11 blend enumeration, including the gap after 11, so
		/// BlendState.Apply can cast straight to BlendOption.
		/// </summary>
		public enum Blend : int
		{
			Zero = 1,
			One = 2,
			SourceColor = 3,
			InverseSourceColor = 4,
			SourceAlpha = 5,
			InverseSourceAlpha = 6,
			DestinationAlpha = 7,
			InverseDestinationAlpha = 8,
			DestinationColor = 9,
			InverseDestinationColor = 10,
			SourceAlphaSaturate = 11,
			BlendFactor = 14,
			InverseBlendFactor = 15,
			SecondarySourceColor = 16,
			InverseSecondarySourceColor = 17,
			SecondarySourceAlpha = 18,
			InverseSecondarySourceAlpha = 19
		}

		/// <summary>
		/// Values match the Direct3D 11 blend operations, which lets BlendState.Apply cast them
		/// directly.
		/// </summary>
		public enum BlendOperation : int
        {
			Add = 1,
			Subtract = 2,
			ReverseSubtract = 3,
			Minimum = 4,
			Maximum = 5
        }

        /// <summary>
        /// Describes alpha blending for a single render target. The defaults give standard
        /// source-alpha over inverse-source-alpha blending for both color and alpha.
        /// </summary>
        public class BlendState
        {
            public bool BlendEnable = true;

            public Blend SourceBlend = Blend.SourceAlpha;
            public Blend DestinationBlend = Blend.InverseSourceAlpha;
            public BlendOperation BlendOperationAlpha = BlendOperation.Add;

            public BlendOperation BlendOperation = BlendOperation.Add;
            public Blend DestinationBlendAlpha = Blend.InverseSourceAlpha;
            public Blend SourceBlendAlpha = Blend.SourceAlpha;

            /// <summary>
            /// Packed into a Color4 by State.Apply and set as the output merger's blend factor; it
            /// only matters when a Blend.BlendFactor option is chosen.
            /// </summary>
            public int BlendFactor = 0;

            /// <summary>
            /// Creates a new device blend state on every call; the caller owns it and must dispose
            /// it, which the Draw methods do through StateBackup.
            /// </summary>
            internal SlimDX.Direct3D11.BlendState Apply()
            {
                // With independent blending off, the device uses render target 0's settings for
                // every bound target, so only that slot is filled.
                var desc = new BlendStateDescription()
                {
                    AlphaToCoverageEnable = false,
                    IndependentBlendEnable = false,                    
                };
                desc.RenderTargets[0] = new RenderTargetBlendDescription()
                {
                    RenderTargetWriteMask = ColorWriteMaskFlags.All,
                    BlendEnable = BlendEnable,
                    BlendOperation = (SlimDX.Direct3D11.BlendOperation)BlendOperation,
                    BlendOperationAlpha = (SlimDX.Direct3D11.BlendOperation)BlendOperationAlpha,
                    DestinationBlend = (BlendOption)DestinationBlend,
                    DestinationBlendAlpha = (BlendOption)DestinationBlendAlpha,
                    SourceBlend = (BlendOption)SourceBlend,
                    SourceBlendAlpha = (BlendOption)SourceBlendAlpha,
                };
                return SlimDX.Direct3D11.BlendState.FromDescription(VConfig.Data.DB.device, desc);
            }
        }

		/// <summary>
		/// Values match the Direct3D 11 comparison functions, so ZFunc is cast straight to
		/// Comparison.
		/// </summary>
		public enum Compare : int
		{
			Never = 1,
			Less = 2,
			Equal = 3,
			LessEqual = 4,
			Greater = 5,
			NotEqual = 6,
			GreaterEqual = 7,
			Always = 8
		}

		/// <summary>
		/// None, Front and Back use the Direct3D 11 cull mode numbers so the cast in State.Apply is
		/// direct.
		/// </summary>
		public enum CullMode : int
		{
			None = 1,
			Front = 2,
			Back = 3
		}

		/// <summary>
		/// Starts at 2 because these are the Direct3D 11 fill mode values used in the cast.
		/// </summary>
		public enum FillMode : int
		{
			Wireframe = 2,
			Solid = 3
		}

        /// <summary>
        /// Holds one rasterizer, blend and depth-stencil state together so they can be bound or
        /// released as a set. In State.Apply it holds the freshly created objects rather than the
        /// previous device state.
        /// </summary>
        public class StateBackup
        {
            RasterizerState rasterizer;                        
            SlimDX.Direct3D11.BlendState blend;
            DepthStencilState depthstencil;

            internal StateBackup(RasterizerState r, SlimDX.Direct3D11.BlendState b, DepthStencilState d)
            {
                rasterizer = r;                
                blend = b;
                depthstencil = d;
            }

            /// <summary>
            /// Captures whatever state objects the context currently has bound; nothing here copies
            /// them.
            /// </summary>
            internal static StateBackup ReadFromDevice(DeviceContext ctx)
            {
                return new StateBackup(ctx.Rasterizer.State, ctx.OutputMerger.BlendState, ctx.OutputMerger.DepthStencilState);
            }


            /// <summary>
            /// Binds all three states at once; a null blend is passed through as is.
            /// </summary>
            public void Apply(DeviceContext ctx)
            {
                ctx.Rasterizer.State = rasterizer;                
                ctx.OutputMerger.BlendState = blend;
                ctx.OutputMerger.DepthStencilState = depthstencil;
            }

            // The device context keeps its own reference to the states it holds.
            internal void Dispose()
            {
                rasterizer.Dispose();
                // Blend alone is checked for null because State.Apply creates a blend object only
                // when BlendState is set, while the rasterizer and depth-stencil states are always
                // created there.
                if (blend != null) blend.Dispose();
                depthstencil.Dispose();
            }
        }

        /// <summary>
        /// A draw-call description: depth, culling, fill, blending, texture and either a flat Color
        /// or a lighting Material. The static fields hold the shared compiled effect and its
        /// passes, signatures and variables, filled once by the first successful Apply.
        /// </summary>
        public class State
        {
            public FFHelpers.Material Material;            
            public FFHelpers.BlendState BlendState;

            public bool ZEnable = true;
            public bool ZWrite = true;
            public bool StencilEnable = false;            

            public Compare ZFunc = Compare.LessEqual;
            public CullMode CullMode = CullMode.Back;
            public FillMode FillMode = FillMode.Solid;

            public Color4 Color = new Color4(unchecked((int)0xFFFFFFFF));

            public TextureWrapper Texture;
            public bool TextureBilinear = true;
            public bool TextureWrap = true;

            static Effect effect;
            static EffectPass pass_color, pass_normal, pass_normalcolor, pass_default, pass_colortex, pass_normaltex, pass_normalcolortex, pass_tex;
            static ShaderSignature sig_color, sig_normal, sig_normalcolor, sig_default, sig_colortex, sig_normaltex, sig_normalcolortex, sig_tex;

            static EffectMatrixVariable var_worldview, var_worldviewproj;
            static EffectVectorVariable var_ambient, var_diffuse, var_specular;
            static EffectScalarVariable var_power;
            static EffectResourceVariable var_texture;
            static EffectSamplerVariable var_sampler;



            public State Apply(bool dobackup = false)
            {
                State result = new State();
                
                return result;
            }

            /// <summary>
            /// Cached for the whole process after the first Apply, so the device check runs only
            /// once.
            /// </summary>
            static bool? multisamplelines = null;
            /// <summary>
            /// Always binds new rasterizer and depth-stencil states, and a blend state when one is
            /// set. These stay bound after the draw. The out backup owns them and the caller must
            /// dispose it. Returns the chosen pass's signature, or null when the effect fails to
            /// compile.
            /// </summary>
            internal ShaderSignature Apply(DeviceContext ctx, bool colors, out StateBackup backup)
            {
                backup = null;
                RasterizerState r = null;
                SlimDX.Direct3D11.BlendState b = null;
                DepthStencilState d = null;

                // Multisampling stays on unless the device is above feature level 10.1 and reports
                // the listed adapter vendor ID.
                if (!multisamplelines.HasValue)
                {
                    multisamplelines = true;
                    if (VConfig.Data.DB.device.FeatureLevel > FeatureLevel.Level_10_1 && Calbedex.ViewerCommon.AdapterVendorID == 0x1002)
                    {//sadly does not work well on amd
                        multisamplelines = false;
                    }
                }
                

                // Front faces are counter-clockwise, so CullMode.Back removes the clockwise
                // triangles. Depth clipping is disabled.
                var rdesc = new RasterizerStateDescription()
                {
                    CullMode = (SlimDX.Direct3D11.CullMode)CullMode,
                    DepthBias = 0,
                    DepthBiasClamp = 0,
                    FillMode = (SlimDX.Direct3D11.FillMode)FillMode,
                    IsAntialiasedLineEnabled = false,
                    IsDepthClipEnabled = false,
                    IsFrontCounterclockwise = true,
                    IsMultisampleEnabled = multisamplelines.Value,
                    IsScissorEnabled = false,
                    SlopeScaledDepthBias = 0
                };
                r = RasterizerState.FromDescription(VConfig.Data.DB.device, rdesc);

                if (BlendState != null)
                {
                    b = BlendState.Apply();
                    // Set only together with a blend state; with no BlendState the context's
                    // previous blend factor remains.
                    ctx.OutputMerger.BlendFactor = new Color4(BlendState.BlendFactor);
                }

                // ZWrite picks the depth write mask: true writes all depth bits, false writes
                // none. Depth testing can still run.
                var ddesc = new DepthStencilStateDescription()
                {
                    DepthComparison = (Comparison)ZFunc,
                    DepthWriteMask = ZWrite ? DepthWriteMask.All : DepthWriteMask.Zero,
                    IsDepthEnabled = ZEnable,
                    IsStencilEnabled = StencilEnable,
                    StencilReadMask = 0xff,
                    StencilWriteMask = 0xff,

                };
                d = DepthStencilState.FromDescription(VConfig.Data.DB.device, ddesc);


                // The states are bound before the effect loads, so they are already on the context
                // even if compilation fails below.
                backup = new StateBackup(r, b, d);
                backup.Apply(ctx);

                // If compilation throws, effect stays null and the next call compiles again.
                if (effect == null)
                {
                    // The effect source is read from an assembly resource and compiled at runtime
                    // for shader model fx_5_0 with debug flags.
                    Stream s = typeof(FFHelpers).Assembly.GetManifestResourceStream("VConfigData.Graphics3D.DXUtils.FFShaders.fx");
                    string shader = new StreamReader(s).ReadToEnd();
                    try
                    {
                        var bytecode = ShaderBytecode.Compile(shader, "fx_5_0", ShaderFlags.Debug, EffectFlags.None);
                        effect = new Effect(VConfig.Data.DB.device, bytecode);

                        pass_color = effect.GetTechniqueByName("ColorBuffer").GetPassByIndex(0);
                        pass_normal = effect.GetTechniqueByName("NormalBuffer").GetPassByIndex(0);
                        pass_normalcolor = effect.GetTechniqueByName("NormalColorBuffer").GetPassByIndex(0);
                        pass_default = effect.GetTechniqueByName("DefaultColor").GetPassByIndex(0);
                        pass_colortex = effect.GetTechniqueByName("ColorTexBuffer").GetPassByIndex(0);
                        pass_normaltex = effect.GetTechniqueByName("NormalTexBuffer").GetPassByIndex(0);
                        pass_normalcolortex = effect.GetTechniqueByName("NormalColorTexBuffer").GetPassByIndex(0);
                        pass_tex = effect.GetTechniqueByName("TexBuffer").GetPassByIndex(0);

                        sig_color = pass_color.Description.Signature;
                        sig_normal = pass_normal.Description.Signature;
                        sig_normalcolor = pass_normalcolor.Description.Signature;
                        sig_default = pass_default.Description.Signature;
                        sig_colortex = pass_colortex.Description.Signature;
                        sig_normaltex = pass_normaltex.Description.Signature;
                        sig_normalcolortex = pass_normalcolortex.Description.Signature;
                        sig_tex = pass_tex.Description.Signature;

                        var_worldview = effect.GetVariableByName("WorldView").AsMatrix();
                        var_worldviewproj = effect.GetVariableByName("WorldViewProj").AsMatrix();
                        var_ambient = effect.GetVariableByName("Ambient").AsVector();
                        var_diffuse = effect.GetVariableByName("Diffuse").AsVector();
                        var_specular = effect.GetVariableByName("Specular").AsVector();
                        var_power = effect.GetVariableByName("Power").AsScalar();
                        var_texture = effect.GetVariableByName("Texture").AsResource();
                        var_sampler = effect.GetVariableByName("TextureSampler").AsSampler();
                    }
                    catch(Exception ex)
                    {
                        // After the error is reported, null is returned instead of a signature,
                        // and the states bound above remain on the context.
                        VConfig.Data.Tools.CallError("Shader error", 0xF782, VConfig.Data.ErrorLevel.Exception, ex);
                        return null;
                    }
                }

                // A new sampler is built on every textured call. TextureWrap picks wrap or clamp
                // addressing on all three axes. TextureBilinear picks linear or point min/mag
                // filtering; mip sampling uses point either way.
                if (Texture != null)
                {
                    var_texture.SetResource(Texture.GetView());
                    var texaddr = TextureWrap ? TextureAddressMode.Wrap : TextureAddressMode.Clamp;
                    var samplerState = SamplerState.FromDescription(VConfig.Data.DB.device, new SamplerDescription()
                        {
                            AddressU = texaddr,
                            AddressV = texaddr,
                            AddressW = texaddr,
                            Filter = TextureBilinear ? Filter.MinMagLinearMipPoint : Filter.MinMagMipPoint,
                            MaximumAnisotropy = 16
                        });
                    var_sampler.SetSamplerState(0, samplerState);               
                }
                else
                {
                    // Clearing the resource keeps a texture from an earlier call from staying
                    // bound on the shared effect.
                    var_texture.SetResource(null);
                }

                // SlimDX uses row-vector matrices, so the product World * View * Projection
                // applies the world transform first.
                Matrix wvp = VConfig.Data.DB.SceneRenderer.World * VConfig.Data.DB.SceneRenderer.View * VConfig.Data.DB.SceneRenderer.Projection;

                
                var_worldviewproj.SetMatrix(wvp);

                // Defaults to the DefaultColor pass, which is used only when there is no material,
                // no vertex colors and no texture.
                EffectPass pass = pass_default;
                ShaderSignature signature = sig_default;
                if (Material != null)
                {                    
                    var_worldview.SetMatrix(VConfig.Data.DB.SceneRenderer.World * VConfig.Data.DB.SceneRenderer.View);
                    var a = Material.Ambient.ToVector4();
                    var emissive = Material.Emissive.ToVector4();
                    // Only RGB is summed, so Ambient's alpha is kept. For example, ambient 0.1 and
                    // emissive 0.2 in red upload 0.3.
                    a.X += emissive.X;
                    a.Y += emissive.Y;
                    a.Z += emissive.Z;

                    var_ambient.Set(a);
                    var_diffuse.Set(Material.Diffuse);
                    var_specular.Set(Material.Specular);
                    var_power.Set(Material.Power);

                    // The lit passes, for example: Material set, colors false and Texture set
                    // select NormalTexBuffer; colors true without a texture selects
                    // NormalColorBuffer.
                    if (colors)
                    {
                        pass = Texture != null ? pass_normalcolortex : pass_normalcolor;
                        signature = Texture != null ? sig_normalcolortex : sig_normalcolor;
                    }
                    else
                    {
                        pass = Texture != null ? pass_normaltex : pass_normal;
                        signature = Texture != null ? sig_normaltex : sig_normal;
                    }
                }
                else
                {
                    // Without a material, the flat Color goes into the Ambient variable, which the
                    // unlit passes use as their constant color.
                    var_ambient.Set(Color);
                    if (colors)
                    {
                        pass = Texture != null ? pass_colortex : pass_color;
                        signature = Texture != null ? sig_colortex : sig_color;
                    }
                    else
                    {
                        pass = Texture != null ? pass_tex : pass_default;
                        signature = Texture != null ? sig_tex : sig_default;
                    }
                }
                // The pass is applied last so it picks up every variable set above.
                pass.Apply(ctx);

                return signature;
            }            
        }



        /// <summary>
        /// The context-less overloads forward to the immediate context.
        /// </summary>
        public static void Draw(IDrawableMesh mesh, FFHelpers.State state)
        {
            Draw(mesh, state, VConfig.Data.DB.device.ImmediateContext);
        }
        public static void Draw(EasyMesh mesh, FFHelpers.State state)
        {
            Draw(mesh, state, VConfig.Data.DB.device.ImmediateContext);
        }
        public static void Draw(SimpleVertexBuffer buffer, FFHelpers.State state, PrimitiveMode mode)
        {
            Draw(buffer, state, mode, VConfig.Data.DB.device.ImmediateContext);
        }
        /// <summary>
        /// The IDrawableMesh path always asks for a signature without vertex colors.
        /// </summary>
        public static void Draw(IDrawableMesh mesh, FFHelpers.State state, DeviceContext context)
        {
            if(SkipForFXOverride()) return;//this is not supported in advanced mode
            FFHelpers.StateBackup backup;
            // The returned signature goes straight to the mesh, so after a shader compile error
            // the mesh receives null.
            mesh.Draw(state.Apply(context, false, out backup), context);
            backup.Dispose();
        }
        public static void Draw(EasyMesh mesh, FFHelpers.State state, DeviceContext context)
        {
            if(SkipForFXOverride()) return;//this is not supported in advanced mode
            FFHelpers.StateBackup backup;
            // Vertex colors count as present only when the mesh's CPU-side Colors array is
            // non-null, which selects one of the color passes.
            mesh.Draw(state.Apply(context, mesh.CPU.Colors != null, out backup), context);
            backup.Dispose();
        }
        public static void Draw(SimpleVertexBuffer buffer, FFHelpers.State state, PrimitiveMode mode, DeviceContext context)
        {
            if(SkipForFXOverride()) return;//this is not supported in advanced mode
            FFHelpers.StateBackup backup;
            // The buffer's HasColors flag picks the pass, and the primitive mode goes directly to
            // the buffer's Draw.
            buffer.Draw(mode, state.Apply(context, buffer.HasColors, out backup), context);
            backup.Dispose();
        }

    }
}
