/*
 * Decides, for each item material, whether to keep the material's own effect, draw it unchanged,
 * skip it, or swap in a replacement effect, and then loads parameter values into whichever effect
 * is used. Perform is the per-draw entry point. When the current effect lacks the configured
 * style, or lacks any parameter name, the replacement is filled from the material's colors and
 * from scene matrices. Which replacement variables get which values is worked out once, lazily, by
 * FindDefaultParameters on the first Apply call. The result is cached in two lists keyed by
 * lowercased semantic.
 */
using System;
using System.Collections.Generic;
using SlimDX.Direct3D11;
using SlimDX;
using System.Windows.Forms;
using SlimDX.DXGI;
using SlimDX.D3DCompiler;
using VConfigData.DXUtils;


namespace VConfigData.Render
{
    public class FXOverride
    {
        /// <summary>
        /// Replacement-effect variables fed from the material's colors and power, keyed by
        /// lowercased semantic; null until the first scan.
        /// </summary>
        private List<KeyValuePair<string, EffectVariable>> ff_parameters;

        /// <summary>
        /// Variables fed from scene matrices, eye position and clip plane. A null value means the
        /// replacement has not been scanned yet, and both Apply methods check for it.
        /// </summary>
        private List<KeyValuePair<string, EffectVariable>> default_parameters;
        /// <summary>
        /// Backing field for CurrentOverride; starts null.
        /// </summary>
        internal static FXOverride _CurrentOverride = null;


        /* Main public methods.  Callers should only need these */
        #region efxOverride_Instance


        private FXSignature replacement = null;
        private string stylename = null;
        private Dictionary<string, object> parameters = null;
        /// <summary>
        /// Holds the default of UseFX until the constructor overwrites it.
        /// </summary>
        private Pass.FXDecisionType decision = Pass.FXDecisionType.UseFX;
        private bool applyFixedFunction = false;
        /// <summary>
        /// When true, Perform returns false (do not draw) for calls made without an ItemMaterial or
        /// without an effect.
        /// </summary>
        private bool skipNonItemMaterials = false;


        /// <summary>
        /// Only stores the settings; no effect variables are looked up here, since the caches are
        /// filled on first use.
        /// </summary>
        internal FXOverride(FXSignature replacement, string style, 
                Dictionary<string, object> parameters, Pass.FXDecisionType decision, 
                bool applyfixedfunction, bool skipNonItemMaterials)
        {
            this.replacement = replacement;
            this.stylename = style;
            this.parameters = parameters;
            this.decision = decision;
            this.applyFixedFunction = applyfixedfunction;
            this.skipNonItemMaterials = skipNonItemMaterials;
        }

        /// <summary>
        /// Builds a one-off override whose replacement is efx itself, so ApplyDefaultParameters
        /// scans and fills efx. It then applies the caller's named values and returns the requested
        /// style. Because the override is new each time, the variable scan repeats on every call.
        /// </summary>
        public static FXSignature.Style SimpleSetup(FXSignature efx, string style, Dictionary<string, object> parameters)
        {
            FXOverride ov = new FXOverride(efx, style, parameters, Pass.FXDecisionType.UseFX, false, false);
            // Takes the scene renderer's current world, view and projection matrices.
            ov.ApplyDefaultParameters(VConfig.Data.DB.SceneRenderer.World, VConfig.Data.DB.SceneRenderer.View, VConfig.Data.DB.SceneRenderer.Projection);
            // Explicit values come after the semantic-driven defaults, so a named entry overwrites
            // a default written to the same variable.
            ApplyParameters(efx, parameters);
            return efx.GetStyle(style);
        }

        //Perform any overrides indicated in the FX.XML file of the passed ItemMaterial
        //Returns false if no drawing is indicated
        public bool Perform(VConfig.Data.ItemMaterial ffmat, ref FXSignature fx, ref FXSignature.Style style)
        {
            // With no material or no effect there is nothing to override; the result is draw
            // unless skipNonItemMaterials is set.
            if (ffmat == null || fx == null)
                return !skipNonItemMaterials;
            else
            {
                // Tracks whether the explicit parameter dictionary still has to be written into
                // fx.
                bool fxApplyParameters = true;

                //Check that the existing FX implements the right interface 
                if (!ImplementsInterface(fx))
                {
                    //If it does not
                    if (decision == Pass.FXDecisionType.DontDraw)
                        return false;
                    else if (decision == Pass.FXDecisionType.UseFlip)
                        return true;

                    //Apply the replacement as indicated
                    fx = replacement;
                    // The replacement is filled from the material and the scene instead of the
                    // dictionary. The dictionary is written only into an effect that passed
                    // ImplementsInterface.
                    fxApplyParameters = false;


                    //Apply the ffmat parameters
                    ApplyFixedFunctionParameters(ffmat);

                    //Always apply the default (global & scene) parameters to the replacement
                    ApplyDefaultParameters(VConfig.Data.DB.SceneRenderer.World, VConfig.Data.DB.SceneRenderer.View, VConfig.Data.DB.SceneRenderer.Projection);
                }
                    //Find the specific style -- if not this is GetDefault
                style = fx.GetStyle(stylename);

                //Apply the parameters regardless
                if (fxApplyParameters)
                    ApplyParameters(fx, parameters);

                // Reached both for an original effect that passed the check and for the
                // replacement path.
                return true;

            }
        }

        /// <summary>
        /// A null effect yields null, meaning the fixed-function pipeline. A null or empty name
        /// yields GetDefault, and any other name goes to GetStyle.
        /// </summary>
        public static FXSignature.Style FindTechnique(FXSignature effect, string name)
        {
            if (effect == null)
            {   //Return null, this is the fixed function pipeline.
                return null;
            }
            else if (name == null || name == "")
            {   //Return the "default", it may be by selection, or the first of type
                return effect.GetDefault();
            }
            else
            {   //Return the indicated technique -- if not available, the first of type. 
                //GetStyle ensures the pass does not have debug properites of the passed name=""
                return effect.GetStyle(name);
            }
        }



        #endregion


        /* Supporting Static Methods for Parameters */
        #region Parameters
        public static void ApplyParameters(FXSignature fx, Dictionary<string,object> parameters)
        {
            // Each entry is matched by variable name. Missing or invalid variables are skipped,
            // and so is any value whose runtime type fits no branch for the variable's class, so a
            // mismatch is silently ignored. The dictionary itself must not be null.
            foreach(KeyValuePair<string,object> kv in parameters)
            {
                EffectVariable ev = fx.Effect.GetVariableByName(kv.Key);
                if (ev == null || !ev.IsValid)
                    continue;
                EffectTypeDescription ed = ev.GetVariableType().Description;
                switch (ed.Class)
                {
                    case ShaderVariableClass.Vector:
                        // Type tests run on the boxed value, so only exact Vector3, Vector4 or
                        // Vector2 values are written; anything else, such as a Color4, is dropped.
                        if (kv.Value is Vector3)
                            ev.AsVector().Set((Vector3)kv.Value);
                        else if (kv.Value is Vector4)
                            ev.AsVector().Set((Vector4)kv.Value);
                        else if (kv.Value is Vector2)
                            ev.AsVector().Set((Vector2)kv.Value);   
                        break;
                    case ShaderVariableClass.MatrixColumns:
                    case ShaderVariableClass.MatrixRows:
                        // Row-major and column-major matrix variables both accept a Matrix.
                        if (kv.Value is Matrix)
                            ev.AsMatrix().SetMatrix((Matrix)kv.Value);
                        break;
                    case ShaderVariableClass.Scalar:
                        // A boxed double 0.5 fails the float test, reaches the double branch and
                        // is narrowed to 0.5f. A boxed long matches no branch and is ignored.
                        if (kv.Value is float)
                            ev.AsScalar().Set((float)kv.Value);
                        else if (kv.Value is double)
                            ev.AsScalar().Set((float)(double)kv.Value);
                        else if (kv.Value is int)
                            ev.AsScalar().Set((int)kv.Value);
                        else if (kv.Value is bool)
                            ev.AsScalar().Set((bool)kv.Value);
                        break;
                    case ShaderVariableClass.Object:
                        //Only some object types are used here.
                        if (ed.Type == ShaderVariableType.Texture2D)
                        {
                            // A Texture2D variable accepts a Target (through its shader resource
                            // view), a Texture (through ResourceView), or a ShaderResourceView
                            // directly.
                            if (kv.Value is Target)
                                ev.AsResource().SetResource(((Target)kv.Value).GetShaderResourceView());
                            else if (kv.Value is Texture)
                                ev.AsResource().SetResource(((Texture)kv.Value).ResourceView);
                            else if (kv.Value is ShaderResourceView)
                                ev.AsResource().SetResource((ShaderResourceView)kv.Value);
                        }
                        else if (ed.Type == ShaderVariableType.Texture1D)
                        {
                            // Texture1D, Buffer and StructuredBuffer variables accept only a
                            // ready-made ShaderResourceView.
                            if (kv.Value is ShaderResourceView)
                                ev.AsResource().SetResource((ShaderResourceView)kv.Value);
                        }
                        else if (ed.Type == ShaderVariableType.Buffer)
                        {
                            if (kv.Value is ShaderResourceView)
                                ev.AsResource().SetResource((ShaderResourceView)kv.Value);
                        }
                        else if (ed.Type == ShaderVariableType.StructuredBuffer)
                        {
                            if (kv.Value is ShaderResourceView)
                                ev.AsResource().SetResource((ShaderResourceView)kv.Value);
                        }
                        break;
                }
            }
        }


        /// <summary>
        /// Allocates both lists before anything else, so even with no replacement they become
        /// non-null and empty, and the scan is not repeated. Only the replacement's global
        /// variables are examined.
        /// </summary>
        private void FindDefaultParameters()
        {
            //Note that we do not always apply these -- only when there is a shader override
            default_parameters = new List<KeyValuePair<string, EffectVariable>>();
            ff_parameters = new List<KeyValuePair<string, EffectVariable>>();

            // With no replacement both lists stay empty, so both Apply methods then do nothing.
            if (replacement == null) //nothing to set
                return;

            //EyePosition a special case
            EffectVariable posev = replacement.Effect.GetVariableByName("EyePosition");
            // EyePosition is matched by variable name rather than by semantic, and is stored under
            // the key that ApplyDefaultParameters handles.
            if (posev != null && posev.IsValid)
            {
                default_parameters.Add(new KeyValuePair<string, EffectVariable>("eyeposition", posev));
            }


            //Walk Global Variables
            for (int i = 0; i < replacement.Effect.Description.GlobalVariableCount; i++)
            {
                // Walks the globals by index, from 0 up to GlobalVariableCount.
                EffectVariable ev = replacement.Effect.GetVariableByIndex(i);
                if (ev.IsValid)
                {
                    EffectTypeDescription ed = ev.GetVariableType().Description;
                    // Lowercasing makes the match case-insensitive; for example a semantic of
                    // WorldViewProjection becomes worldviewprojection.
                    string sem = ev.Description.Semantic.ToLower();
                    switch (ed.Class)
                    {
                        case ShaderVariableClass.MatrixRows:
                        case ShaderVariableClass.MatrixColumns:
                            // Matrix variables with any other semantic are left for explicit
                            // parameters.
                            switch (sem)
                            {
                                case "world":
                                case "view":
                                case "projection":
                                case "worldview":
                                case "worldviewprojection":
                                case "worldinversetranspose":
                                case "worldviewinversetranspose":
                                case "viewinverse":
                                case "projectioninverse":
                                case "viewprojectioninverse":
                                case "worldviewprojectioninverse":
                                    default_parameters.Add(new KeyValuePair<string, EffectVariable>(sem, ev));
                                    break;
                            }
                            break;
                        case ShaderVariableClass.Vector:
                            switch (sem)
                            {
                                case "ambientcolor":
                                case "diffusecolor":
                                case "emissioncolor":
                                case "specularcolor":
                                // A vector-class variable with semantic power also goes into
                                // ff_parameters, and is later written through AsScalar just like
                                // the scalar form.
                                case "power":
                                    ff_parameters.Add(new KeyValuePair<string, EffectVariable>(sem, ev));
                                    break;
                                // The clip plane comes from the scene rather than the material, so
                                // it goes with the default parameters.
                                case "clipplane":
                                    default_parameters.Add(new KeyValuePair<string, EffectVariable>(sem, ev));
                                    break;

                            }
                            break;
                        case ShaderVariableClass.Scalar:// Power is a scalar
                            if(sem=="power")
                                ff_parameters.Add(new KeyValuePair<string, EffectVariable>(sem, ev));
                            break;
                    }
                }
            }
        }



        /// <summary>
        /// Scans the replacement on first use, then writes every cached material variable from
        /// mtrl, which must be non-null.
        /// </summary>
        public void ApplyFixedFunctionParameters(VConfig.Data.ItemMaterial mtrl)
        {
            if (default_parameters == null)
                FindDefaultParameters();
            // A transparent material with TransparencyPercent 25 gives 1 - 0.25 = 0.75; a
            // non-transparent one gives 1. The same alpha goes onto all four colors.
            float alpha = mtrl.IsTransparent ? 1.0f - mtrl.TransparencyPercent * 0.01f : 1f;
            int argb, rgb, ibgr;
            Color4 temp;
            foreach (var kv in ff_parameters)
            {
                EffectVariable ev = kv.Value;
                argb = mtrl.Ambient.ToArgb();
                rgb = argb & 0x00ffffff;
                ibgr = argb >> 8;
                switch (kv.Key)
                {
                    case "ambientcolor":
                        // The material color's own alpha is discarded in favor of the computed
                        // alpha.
                        temp = new Color4(mtrl.Ambient);
                        temp.Alpha = alpha;
                        ev.AsVector().Set(temp);
                        break;
                    case "diffusecolor":
                        temp = new Color4(mtrl.Diffuse);
                        temp.Alpha = alpha;
                        ev.AsVector().Set(temp);
                        break;
                    case "emissioncolor":
                        temp = new Color4(mtrl.Emission);
                        temp.Alpha = alpha;
                        ev.AsVector().Set(temp);
                        break;
                    case "specularcolor":
                        temp = new Color4(mtrl.Specular);
                        temp.Alpha = alpha;
                        ev.AsVector().Set(temp);
                        break;
                    case "power":
                        // Power is narrowed to float for the scalar variable.
                        ev.AsScalar().Set((float)mtrl.Power);
                        break;
                }
            }
        }

        /// <summary>
        /// Scans the replacement on first use, then computes each derived matrix only when a cached
        /// variable asks for it. The matrices are multiplied in SlimDX row-vector order, so world *
        /// view * projection maps object space to clip space.
        /// </summary>
        public void ApplyDefaultParameters(Matrix world, Matrix view, Matrix projection)
        {
            if (default_parameters == null)
                FindDefaultParameters();

            // View times projection is computed once and shared by the three entries that need it.
            Matrix vp = view * projection;
            // Matrix is a struct, so this is a copy of view. It is inverted at most once and
            // shared by the eye-position and view-inverse entries.
            Matrix viewinverse = view;
            // Prevents a second Invert, which would turn the copy back into view.
            bool haveviewinverse = false;
            foreach (var kv in default_parameters)
            {
                EffectVariable ev = kv.Value;
                string cmd = kv.Key;
                switch (cmd)
                {
                    case "eyeposition":
                        if (!haveviewinverse)
                            viewinverse.Invert();
                        haveviewinverse = true;
                        // Transforming the origin by the inverse view gives the camera's
                        // world-space position, sent with w = 1.
                        ev.AsVector().Set(new Vector4(Vector3.TransformCoordinate(new Vector3(0, 0, 0), viewinverse), 1f));
                        break;
                    case "viewinverse":
                        if (!haveviewinverse)
                            viewinverse.Invert();
                        haveviewinverse = true;
                        ev.AsMatrix().SetMatrix(viewinverse);
                        break;
                    case "world":
                        ev.AsMatrix().SetMatrix(world);
                        break;
                    case "view":
                        ev.AsMatrix().SetMatrix(view);
                        break;
                    case "projection":
                        ev.AsMatrix().SetMatrix(projection);
                        break;
                    case "worldview":
                        ev.AsMatrix().SetMatrix(world * view);
                        break;
                    case "worldviewprojection":
                        ev.AsMatrix().SetMatrix(world * vp);
                        break;
                    case "worldinversetranspose":
                        // The inverse transpose of world is the matrix used to transform normals.
                        ev.AsMatrix().SetMatrix(Matrix.Transpose(Matrix.Invert(world)));
                        break;
                    case "worldviewinversetranspose":
                        ev.AsMatrix().SetMatrix(Matrix.Transpose(Matrix.Invert(world * view)));
                        break;
                    case "projectioninverse":
                        ev.AsMatrix().SetMatrix(Matrix.Invert(projection));
                        break;
                    case "viewprojectioninverse":
                        ev.AsMatrix().SetMatrix(Matrix.Invert(vp));
                        break;
                    case "worldviewprojectioninverse":
                        ev.AsMatrix().SetMatrix(Matrix.Invert(world * vp));
                        break;
                    case "clipplane":
                        {
                            // With clipping disabled the plane is (0,0,0,1), whose equation
                            // evaluates to 1 at every point.
                            Vector4 clipplane = new Vector4(0, 0, 0, 1);
                            if (VConfig.Data.DB.CurrentScene.clipping_plane_enabled)
                            {
                                var plane = VConfig.Data.DB.CurrentScene.clipping_plane;
                                // With clipping enabled, the scene plane's normal and D form the
                                // vector.
                                clipplane = new Vector4(plane.Normal, plane.D);
                            }
                            ev.AsVector().Set(clipplane);
                        }                            
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// True only when the effect is non-null, contains the configured style, and has a variable
        /// for every key in parameters.
        /// </summary>
        public bool ImplementsInterface(FXSignature effect)
        {
            //style must exist in the effect and right params
            if (effect == null)
                return false;

            // A null style from GetStyle fails the check.
            if (effect.GetStyle(stylename) == null)
                return false;

            //We need to check the interface
            foreach (string s in parameters.Keys)
            {
                // Keys Tint and Gloss against an effect that has no Gloss give false, and Perform
                // then acts on its decision.
                if (effect.Effect.GetVariableByName(s) == null)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Read-only access to _CurrentOverride.
        /// </summary>
        public static FXOverride CurrentOverride
        {
            get { return FXOverride._CurrentOverride; }
        }

    }
}
