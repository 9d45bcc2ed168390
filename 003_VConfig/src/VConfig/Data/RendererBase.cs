/*
 * Abstract renderer that sends every Render overload down one path: the matrices are wrapped in a
 * matrixpair and passed with RenderImplementation to ViewerCommon.Instance.RenderSafe, so
 * subclasses supply only the drawing.
 */
using Calbedex;
using SlimDX;

namespace VConfig.Data
{
    public abstract class RendererBase : IRenderer
    {
        public class matrixpair
        {
            public Matrix matview;
            public Matrix matproj;
            public matrixpair(Matrix in_mv, Matrix in_mp)
            {
                this.matview = in_mv;
                this.matproj = in_mp;
            }
        }
        public abstract string Name
        {
            get;
            set;
        }

        public abstract System.Drawing.Size Size
        {
            get;
            set;
        }
        public abstract void PreRender();
        public abstract void PostRender();
        public abstract void GetMatrices(out Matrix matview, out Matrix matproj);
        protected abstract void RenderImplementation(matrixpair in_matrixpair);

        public void Render(ItemViewPoint in_ivp, float aspectratio)
        {
            // The projection depends on the caller's aspect ratio, so the viewpoint builds it
            // again on each call.
            Render(in_ivp.GetViewMatrix(), in_ivp.GetProjectionMatrix(aspectratio));
        }
        private void Render(matrixpair mp)
        {
            ViewerCommon.Instance.RenderSafe(RenderImplementation, mp);
        }
        public void Render()
        {
            // Null can only bind to the private one-argument overload, so RenderSafe gets a null
            // matrixpair instead of matrices.
            Render(null);
        }
        public void Render(Matrix matview, Matrix matproj)
        {
            Render(new matrixpair(matview, matproj));
        }
    }
}
