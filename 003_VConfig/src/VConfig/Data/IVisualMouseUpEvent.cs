/*
 * Bundles the details of a mouse-button release over a visual into one object: the control, the
 * button, the position, the visual that was hit, an optional sub-part and the scene.
 */
using System;

namespace VConfig.Data
{
    public class IVisualMouseUpEvent
    {
        public System.Windows.Forms.Control ctrl;
        public System.Windows.Forms.MouseButtons Button;
        public int X;
        public int Y;
        public IVisual vis;
        /// <summary>
        /// Typed as Object, so any receiver must cast it to the sub-part type it expects.
        /// </summary>
        public Object sub_vis;
        public Scene scene;

        public IVisualMouseUpEvent(System.Windows.Forms.Control ctrl, System.Windows.Forms.MouseButtons Button, int X, int Y, IVisual vis, Object sub_vis, Scene scene)
        {
            this.ctrl = ctrl;
            this.Button = Button;
            this.X = X;
            this.Y = Y;
            this.vis = vis;
            this.sub_vis = sub_vis;
            this.scene = scene;
        }
    }
}
