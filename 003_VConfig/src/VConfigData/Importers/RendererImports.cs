/*
 * Registers the image and scene-graph import classes and importers, and draws the imported
 * instances of a scene. InitSystem creates both base classes and adds their importers to
 * SceneImport. Init binds to a scene and subscribes to SceneStructureChanged, so the cached lists
 * of image and scene-graph instances are rebuilt whenever the structure changes. Render draws only
 * those cached instances whose Level lies in the current band. The creation and intersection
 * members return fixed values, and the static helpers need InitSystem to have run first.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Calbedex;
using VConfig.Data;
using VConfig.Graphics3D;
using Calbedex.Graphics3D;
using System.Drawing;
using SlimDX;
using CalbedexGUIElements;
using VConfigData.Gui;

namespace VConfigData.Importers
{
    public class RendererImports : IComplexRender, PluginRender
    {
        private Scene m_scene;
        /// <summary>
        /// Filled only by ExtractInstances; Render iterates these lists rather than the scene.
        /// </summary>
        protected List<ClassInstanceImage> image_instances = new List<ClassInstanceImage>();
        protected List<ClassInstanceSceneGraph> sg_instances = new List<ClassInstanceSceneGraph>();

        /// <summary>
        /// Flipped on every PreRender, so scene graphs are drawn in alternating order from frame to
        /// frame.
        /// </summary>
        private bool reverse = false;
        private ItemClassImageImport baseitemclass_image;
        private ItemClassSceneGraphImport baseitemclass_sg;

        /// <summary>
        /// Static so ImageImportFilter and ImportImage work without an instance; it stays null
        /// until InitSystem runs.
        /// </summary>
        static ImageSceneImporter sceneimporter_image;

        public RendererImports()
        {

        }

        #region IRender Members

        public bool Intersect(SlimDX.Vector3 RayOrig, SlimDX.Vector3 RayDir, ref float dist)
        {
            // Never reports a hit, so imported items are not picked through this renderer.
            return false;
        }
        #endregion

        #region IComplexRender Members

        private void m_scene_SceneStructureChanged(object sender, EventArgs e)
        {
            ExtractInstances();
        }

        public void InitLoad(Scene scene)
        {

        }


        public Mode CreateClick(System.Windows.Forms.MouseEventArgs e, SlimDX.Vector3 hit_point_snap, SlimDX.Vector3 ray_dir, SlimDX.Vector3 ray_orig)
        {
            return Mode.IgnoreMouseUp;
        }

        public void CreateMouseDrag(System.Windows.Forms.MouseEventArgs e, System.Drawing.Point mouse_down_pos, SlimDX.Vector3 hit_point, SlimDX.Vector3 hit_point_snap, SlimDX.Vector3 ray_dir, SlimDX.Vector3 ray_orig)
        {

        }

        public bool CreatePrepare(ItemClassInitializer ici)
        {
            return false;
        }

        public Mode CreateDrop(ItemClassInitializer ici, ISceneRenderer scene_render, SlimDX.Vector3 hit_point_snap)
        {
            return Mode.Select;
        }

        public void CreateEnd()
        {

        }

        public bool IntersectDown(Vector3 RayOrig, ref float dist)
        {
            return false;
        }

        public Mode CreateMouseUp()
        {
            return Mode.Select;
        }

        public Mode CreateBegin(ItemClassInitializer ici, ISceneRenderer scene_render, System.Windows.Forms.MouseEventArgs e, SlimDX.Vector3 hit_point_snap, SlimDX.Vector3 ray_dir, SlimDX.Vector3 ray_orig)
        {
            return Mode.Select;
        }


        #endregion

        #region IRender Members


        /// <summary>
        /// Rebuilds both caches from the scene's variables; visuals of any other type are ignored.
        /// </summary>
        protected void ExtractInstances()
        {
            image_instances.Clear();
            sg_instances.Clear();
            List<IVisual> visuals = new List<IVisual>();
            Tools.FindIVisuals(m_scene.item_class.Variables, ref visuals);
            foreach (IVisual ivisual in visuals)
            {
                if (ivisual is ClassInstanceImage)
                    image_instances.Add(ivisual as ClassInstanceImage);
                else if (ivisual is ClassInstanceSceneGraph)
                    sg_instances.Add(ivisual as ClassInstanceSceneGraph);
            }
        }

        public void Init(System.Windows.Forms.Control control, ISceneRenderer scene_render, Scene in_scene)
        {
            // Unhooks the previous scene first so it no longer triggers rebuilds; passing null
            // leaves the cached lists as they were.
            if (m_scene != null)
            {
                m_scene.SceneStructureChanged -= new SceneChange(m_scene_SceneStructureChanged);
            }

            m_scene = in_scene;

            if (m_scene != null)
            {
                m_scene.SceneStructureChanged += new SceneChange(m_scene_SceneStructureChanged);
                ExtractInstances();
            }

        }

        public void WarmUpFutureViewPoint(ViewFrustum vf)
        {


        }

        public void PreRender(ViewFrustum vf, Vector3 eye, bool Is2DRender)
        {
            reverse = !reverse;
        }

        public void Render(ViewFrustum vf, Vector3 eye, double lastlevel, double curlevel, bool Is2DRender)
        {
            foreach (ClassInstanceImage imag in image_instances)
            {
                // The band is (lastlevel, curlevel]: with 0 and 1, Levels 0.5 and 1 are drawn but
                // 0 is not. Images are always drawn before scene graphs.
                if (imag.Visible.Value && imag.Level.Value > lastlevel && imag.Level.Value <= curlevel)
                {
                    imag.Draw(m_scene.selection.IsSelected(imag), vf);
                }
            }

            Action<ClassInstanceSceneGraph> draw_middle_transparency = (cib) =>
            {
                if (cib.Visible.Value && cib.Level.Value > lastlevel && cib.Level.Value <= curlevel)
                {
                    cib.Draw(m_scene.selection.IsSelected(cib), vf);
                }
            };

            // When reverse is true, scene graphs are drawn from last to first.
            if (!reverse)
            {
                foreach (ClassInstanceSceneGraph cib in sg_instances)
                {
                    draw_middle_transparency(cib);
                }
            }
            else
            {
                for (int i = sg_instances.Count - 1; i >= 0; i--)
                {
                    draw_middle_transparency(sg_instances[i]);
                }
            }

        }

        public void PostRender()
        {

        }
        #endregion


        #region RibbonPackage Members

        public void InitSystem(Model model)
        {
            baseitemclass_image = ItemClassImageImport.CreateBaseClass(true);
            baseitemclass_sg = ItemClassSceneGraphImport.CreateBaseClass(true);

            // Only the image importer is kept in a field, for the static helpers; the scene-graph
            // importer is just registered.
            sceneimporter_image = new ImageSceneImporter(baseitemclass_image);
            SceneImport.AddImporter(sceneimporter_image);
            SceneImport.AddImporter(new SceneGraphSceneImporter(baseitemclass_sg));
        }

        public void AddToV3Interface(MainMenu menu)
        {

        }

        #endregion


        public static string ImageImportFilter()
        {
            string str = "";
            foreach (string extension in sceneimporter_image.Extensions)
                str += "*." + extension + ";";
            // Extensions png and jpg give "*.png;*.jpg"; at least one extension is required for
            // the Substring to work.
            return str.Substring(0, str.Length - 1);
        }

        public static ClassInstanceImage ImportImage(string filename)
            {
            // Gives null when the importer returns null or an instance of another type.
            return sceneimporter_image.Import(filename) as ClassInstanceImage;
        }

    }
}
