/*
 * Process-wide scene state reached through Instance: view and projection matrices, a stack of
 * world matrices, and a list of lights. Each matrix's inverse is computed lazily and cached. A
 * dirty flag is set whenever the matrix changes and cleared on the next read of its inverse.
 */
using System.Collections.Generic;

using SlimDX;
using SlimDX.Direct3D11;
using VConfigData.DXUtils;

using VConfig.Data;
using VConfig.Graphics3D;
namespace VConfigData.Render
{
    //Holds matrices, lights, and other global states.
    public class SceneRenderer
    {
		/// <summary>
		/// A single shared instance, created when the type loads.
		/// </summary>
		private static SceneRenderer _instance = new SceneRenderer();
        public static SceneRenderer Instance { get { return _instance; } }

        private List<Matrix> worldstack = new List<Matrix>();
        private bool worlddirty = true;
        private bool viewdirty = true;
        private bool projectiondirty = true;
        private List<LightSource> lights = new List<LightSource>();

        /// <summary>
        /// Null states restore the device's default rasterizer, depth-stencil and blend settings.
        /// </summary>
        public void SetDefaultRenderStates()
        {
            DB.device.ImmediateContext.Rasterizer.State = null;
            DB.device.ImmediateContext.OutputMerger.DepthStencilState = null;
            DB.device.ImmediateContext.OutputMerger.BlendState = null;
        }

        private Matrix view;
        private Matrix projection;

        private Matrix viewinverse;
        private Matrix projectioninverse;
        private Matrix worldinverse;
        public Matrix View
        {
            get
            {
                return view;
            }
            set
            {
                viewdirty = true;
                view = value;
                
            }
        }
        public Matrix Projection
        {
            get
            {
                return projection;
            }
            set
            {
                projectiondirty = true;
                projection = value;
            }
        }
        /// <summary>
        /// The top of the stack is the current world. An empty stack reads as identity, and setting
        /// the world on an empty stack pushes the value instead of replacing one.
        /// </summary>
        public Matrix World
        {
            get
            {
                if (worldstack.Count == 0) return Matrix.Identity;
                return worldstack[worldstack.Count - 1];
            }
            set
            {
                worlddirty = true;
                if (worldstack.Count == 0)
                {
                    worldstack.Add(value);
                    return;
                }
                worldstack[worldstack.Count - 1] = value;
            }
        }
        public Matrix WorldInverse
        {
            get
            {
                if (worlddirty)
                {
                    worldinverse = Matrix.Invert(this.World);
                    worlddirty = false;
                }
                return worldinverse;
            }
        }
        public Matrix ViewInverse
        {
            get
            {
                if (viewdirty)
                {
                    viewinverse = Matrix.Invert(view);
                    viewdirty = false;
                }
                return viewinverse;
            }
        }
        public Matrix ProjectionInverse
        {
            get
            {
                if (projectiondirty)
                {
                    projectioninverse = Matrix.Invert(projection);
                    projectiondirty = false;
                }
                return projectioninverse;
            }
        }

        public void PushWorld(Matrix mat)
        {
            worlddirty = true;
            worldstack.Add(mat);
        }
        /// <summary>
        /// Duplicates the current top, or pushes identity on an empty stack; the current world does
        /// not change, so the cached inverse stays valid.
        /// </summary>
        public void PushWorld()
        {
            worldstack.Add(this.World);
        }
        /// <summary>
        /// Popping an empty stack does nothing, though the inverse is still marked for
        /// recomputation.
        /// </summary>
        public void PopWorld()
        {
            worlddirty = true;
            if (worldstack.Count > 0)
                worldstack.RemoveAt(worldstack.Count - 1);
        }
        /// <summary>
        /// Resets view and projection to identity through their setters, so their inverses are
        /// recomputed on the next read, and empties the world stack.
        /// </summary>
        public void ClearMatrices()
        {
            View = Matrix.Identity;
            Projection = Matrix.Identity;
            worlddirty = true;
            worldstack.Clear();
        }
        public void ClearLights()
        {
            lights.Clear();
        }
        public void AddLight(LightSource light)
        {
            lights.Add(light);
        }
        /// <summary>
        /// Returns the live list, so changes made by callers affect the scene's lights.
        /// </summary>
        public List<LightSource> GetLights()
        {
            return lights;
        }

        public void Render()
        {
        }
    }
}
