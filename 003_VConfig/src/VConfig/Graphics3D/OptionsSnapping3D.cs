using System.Drawing;

namespace VConfig.Graphics3D
{
    /// <summary>
    /// Description of Options. Everything in levelstyle needs to be in here - including snapping settings and grid style
    /// </summary>
    public class OptionsSnapping3D
    {
        /// <summary>
        /// All snapping modes start enabled, with a grid spacing of 1.0.
        /// </summary>
        public bool Snap2Grid = true;
        public bool Snap2Points = true;
        public bool Snap2Lines = true;
        public bool Snap2Objects = true;
        public bool Snap2Rulers = true;
        public bool Snap2Centers = true;
        public float grid_size = 1.0f;
        public Color grid_color = Color.LightGray;

        public bool ShowGrid = true;
        public bool ShowRulers = true;
    }
}
