/*
 * Places a 3D model loaded through SceneGraphLoader into the scene. It keeps handles for the main
 * file, for an optional companion ".mb" snap file and for every file the model references, and
 * stores them in the scene XML. Load3D rebuilds the instance tree from those handles. When cull
 * optimisation is on, Process3D flattens the tree into separate opaque and transparent render
 * lists; clearing the lists makes the next Draw rebuild them. Drawing, picking, bounds and snap
 * points all go through GetTransformScaled, which divides out a geographic world scale so the
 * model's size follows the scene's location.
 */
using System;
using System.Collections.Generic;

using VConfig.Graphics3D;
using VConfigData.Graphics3D;
using VConfig.Data;
using SlimDX;
using Calbedex;

namespace VConfigData.Importers
{
    public class ClassInstanceSceneGraph : ClassInstanceDefaultTransformed
    {
        VarInstanceString Material, MaterialTransparent;
        VarInstanceBoolean UseSnapFile, CullOptimize;
        VarInstanceInt PolyCount;

        public override void LinkVariables()
        {
            base.LinkVariables();
            Material = (VarInstanceString)Tools.FindVarInstance(Variables, "Material");
            MaterialTransparent = (VarInstanceString)Tools.FindVarInstance(Variables, "MaterialTransparent");
            UseSnapFile = (VarInstanceBoolean)Tools.FindVarInstance(Variables, "UseSnapFile");
            CullOptimize = (VarInstanceBoolean)Tools.FindVarInstance(Variables, "CullOptimize");
            PolyCount = (VarInstanceInt)Tools.FindVarInstance(Variables, "PolyCount");
            UseSnapFile.ValueChanged += new EventHandler(UseSnapFile_ValueChanged);
            Material.ValueChanged += new EventHandler(Material_ValueChanged);
            // Both material variables share one handler, so a change to either one re-evaluates
            // whether materials are overridden.
            if (MaterialTransparent != null) MaterialTransparent.ValueChanged += new EventHandler(Material_ValueChanged);

            // Builds the choice list as quoted names joined by semicolons, ending with an empty
            // entry that means "no override". For names A and B this gives "A";"B";"".
            string materials = "";
            foreach (string name in DB.model.GetMaterialNames())
            {
                materials += "\"" + name + "\";";
            }
            Material.Domain.FromString(materials + "\"\"");
            Material.Value = "";
            if (MaterialTransparent != null)
            {
                MaterialTransparent.Domain.FromString(materials + "\"\"");
                MaterialTransparent.Value = "";
            }
        }

        private string FileHandle = "", SnapFileHandle = "", Arguments = "";
        /// <summary>
        /// Maps a bare file name to its SceneFileManager handle; GetFileMapping turns the handles
        /// back into paths for the loader.
        /// </summary>
        Dictionary<string, string> ReferencedFiles = new Dictionary<string, string>();

        InstanceBase instance_base;
        /// <summary>
        /// These are the flattened opaque and transparent render lists. Null means they must be
        /// rebuilt, which Draw does lazily.
        /// </summary>
        RenderNode render_node, render_node_trans;
        List<Calbedex.Graphics3D.ISnapItem> object_snap_items = new List<Calbedex.Graphics3D.ISnapItem>();

        /// <summary>
        /// A value of -1 marks the scale as unknown (no scene), and GetTransformScaled and
        /// GetLocalAABBox then recompute it. Otherwise it is the factor that the model is divided
        /// by.
        /// </summary>
        float WorldScale = 1.0f;

        public ClassInstanceSceneGraph(ItemClass itemclass)
        {
            item_class = itemclass;
        }

        public override void RelinkAfterCopy(IVisual copy_of, System.Collections.Hashtable link_visuals)
        {
            ClassInstanceSceneGraph source = copy_of as ClassInstanceSceneGraph;
            if (source != null)
            {
                string filename = "";
                string snapfilename = "";
                if (source.FileHandle != null && source.FileHandle != "")
                {
                    filename = SceneFileManager.GetFilename(source, source.FileHandle);
                }
                if (source.SnapFileHandle != null && source.SnapFileHandle != "")
                {
                    snapfilename = SceneFileManager.GetFilename(source, source.SnapFileHandle);
                }
                // The source's mapping from names to resolved paths is passed on, so the copy
                // registers its own handles for the same referenced files without reading the
                // model again.
                Import(filename, snapfilename, false, source.GetFileMapping());
            }
        }

        public override void Save(System.Xml.XmlWriter writer)
        {
            base.Save(writer);
            writer.WriteStartElement("File");
            writer.WriteAttributeString("Handle", FileHandle);
            writer.WriteAttributeString("SnapHandle", SnapFileHandle);
            writer.WriteAttributeString("Arguments", Arguments);
            writer.WriteEndElement();

            foreach (KeyValuePair<string, string> refd_file in ReferencedFiles)
            {
                writer.WriteStartElement("ReferencedFile");
                writer.WriteAttributeString("Key", refd_file.Key);
                writer.WriteAttributeString("Value", refd_file.Value);
                writer.WriteEndElement();
            }
        }

        public override void Load(System.Xml.XmlNode node)
        {
            base.Load(node);
            System.Xml.XmlNode FileInfoNode = node.SelectSingleNode("File");
            if (FileInfoNode != null)
            {
                FileHandle = ToolsIO.GetStringValue(FileInfoNode, "Handle");
                SnapFileHandle = ToolsIO.GetStringValue(FileInfoNode, "SnapHandle");
                Arguments = ToolsIO.GetStringValue(FileInfoNode, "Arguments");
            }

            ReferencedFiles.Clear();
            foreach (System.Xml.XmlNode FileInfoNodeRef in node.SelectNodes("ReferencedFile"))
            {
                string key = ToolsIO.GetStringValue(FileInfoNodeRef, "Key");
                string val = ToolsIO.GetStringValue(FileInfoNodeRef, "Value");
                // Entries with an empty key or value are dropped. A repeated key would make
                // Dictionary.Add throw.
                if (key != "" && val != "")
                {
                    ReferencedFiles.Add(key, val);
                }
            }

            // The referenced files must be restored before Load3D, because the loader resolves
            // references through GetFileMapping.
            Load3D();
            if (CullOptimize.Value)
            {
                Process3D();
            }
        }

        public void Import(string filename, bool setvars)
        {
            int argstart = filename.IndexOf('?');
            // A trailing "?..." holds loader arguments and is ignored when looking for the
            // companion snap file.
            string real_filename = argstart < 0 ? filename : filename.Substring(0, argstart);
            string snapfilename = System.IO.Path.GetExtension(real_filename);
            if (snapfilename != "")
            {
                // The extension is swapped for ".mb": "C:\m\car.obj?x" gives "C:\m\car.mb", which
                // is used only if that file exists. A name with no extension gets no snap file.
                snapfilename = real_filename.Remove(real_filename.Length - snapfilename.Length) + ".mb";
                if (!System.IO.File.Exists(snapfilename))
                {
                    snapfilename = "";
                }
            }
            Import(filename, snapfilename, setvars);
        }
        public void Import(string filename, string snapfilename, bool setvars, Dictionary<string, string> file_mapping = null)
        {
            int argstart = filename.IndexOf('?');
            if (argstart >= 0)
            {
                // For "car.obj?lod=2", Arguments becomes "lod=2" and the file registered is
                // "car.obj".
                Arguments = filename.Substring(argstart + 1);
                filename = filename.Substring(0, argstart);
            }

            if (setvars)
            {
                Name = System.IO.Path.GetFileName(filename);
            }

            FileHandle = SceneFileManager.AddFile(this, filename);
            SnapFileHandle = snapfilename == "" ? "" : SceneFileManager.AddFile(this, snapfilename);

            ReferencedFiles.Clear();
            if (file_mapping != null)
            {
                foreach (KeyValuePair<string, string> refd_file in file_mapping)
                {
                    // When the same key appears twice, only the first entry is kept.
                    if (!ReferencedFiles.ContainsKey(refd_file.Key))
                    {
                        ReferencedFiles.Add(refd_file.Key, SceneFileManager.AddFile(this, refd_file.Value));
                    }
                }
            }
            else
            {
                List<string> references = SceneGraphLoader.GetReferencedFiles(filename);
                if (references != null)
                {
                    foreach (string refd_file in references)
                    {
                        // References are keyed by bare file name, so two referenced files with the
                        // same name in different folders collide. The first one is kept and a
                        // warning is raised.
                        string relfilename = System.IO.Path.GetFileName(refd_file);
                        if (!ReferencedFiles.ContainsKey(relfilename))
                        {
                            ReferencedFiles.Add(relfilename, SceneFileManager.AddFile(this, refd_file));
                        }
                        else
                        {
                            Tools.CallError("Duplicate file name reference in " + filename + ": " + relfilename, 81591, ErrorLevel.Warning);
                        }
                    }
                }
            }

            Load3D();
        }

        public override bool GetRotateStep(bool shift_pressed, out Vector3 rotate)
        {
            // Only the Y step differs: 45 normally and 0.5 with Shift. X and Z stay at 1.
            rotate = shift_pressed ? new Vector3(1, 0.5f, 1) : new Vector3(1, 45, 1);
            return true;
        }
        
        private Dictionary<string, string> GetFileMapping()
        {
            Dictionary<string, string> copy = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> refd_file in ReferencedFiles)
            {
                 // Handles are turned back into real paths, the form SceneGraphLoader.Load and
                 // Import expect.
                 copy.Add(refd_file.Key, SceneFileManager.GetFilename(this, refd_file.Value));
            }
            return copy;
        }

        private int CollectPolyCount(InstanceBase node)
        {
            if (node == null) return 0;
            int cnt = 0;
            if (node is InstanceNode)
            {
                // This counts three indices per triangle, so 36 face indices count as 12 polygons.
                // The count is then added up recursively over all children.
                cnt += (node as InstanceNode).geometry.faces.Length / 3;
            }
            foreach (InstanceBase child in node.Children)
            {
                cnt += CollectPolyCount(child);
            }
            return cnt;
        }

        public void Load3D()
        {
            // The "?" is always appended, even when Arguments is empty, so the loader receives the
            // path and the arguments in one string.
            instance_base = SceneGraphLoader.Load(SceneFileManager.GetFilename(this, FileHandle) + "?" + Arguments, false, GetFileMapping());

            object_snap_items.Clear();
            if (SnapFileHandle != "")
            {
                // Snap points from the companion file are scaled down by 100 into scene units.
                SnapItemReader.AddSnapItems(SceneFileManager.GetFilename(this, SnapFileHandle), Matrix.Scaling(0.01f, 0.01f, 0.01f), ref object_snap_items);
            }

            if (PolyCount != null)
            {
                PolyCount.Value = CollectPolyCount(instance_base);
            }

            UpdateWorldScale();

            // The render lists belong to the old tree, so they are cleared and Draw rebuilds them
            // from the new one.
            render_node = render_node_trans = null;
        }

        private void CollectCompactNodes(RenderNode node, Matrix parent, RenderNode opaques, RenderNode transparents)
        {
            // The transforms are combined child-first (node × parent), so each copy ends up
            // holding its full transform relative to the root. Children are handled before their
            // parent's own mesh and so come earlier in the lists.
            Matrix tm = node.Transform * parent;
            foreach (RenderNode child in node.Children)
            {
                CollectCompactNodes(child, tm, opaques, transparents);
            }
            if (node.Mesh != null)
            {
                RenderNode copy = new RenderNode();
                copy.ContainedIDs = node.ContainedIDs;
                copy.TriangleArea = node.TriangleArea;
                copy.Material = node.Material;
                copy.Mesh = node.Mesh;
                copy.Transform = tm;
                copy.Normalization = node.Normalization;
                copy.MeshLocalBoundingBox = node.MeshLocalBoundingBox;
                // A mesh with no material is treated as opaque.
                if (copy.Material != null && copy.Material.IsTransparent)
                {
                    transparents.Children.Add(copy);
                }
                else
                {
                    opaques.Children.Add(copy);
                }
            }
        }

        public void Process3D()
        {
            InstanceBaseWithRenderNode nr = instance_base as InstanceBaseWithRenderNode;
            if (nr != null)
            {
                // When the loader already produced a cull-optimised render tree, it is only
                // flattened and sorted by transparency instead of being converted again.
                RenderNode compiled = nr.RenderNode;
                // scenegraphreader contains a pre-compiled cull-optimized rendernode structure, use that instead!
                render_node = new RenderNode();
                render_node_trans = new RenderNode();
                CollectCompactNodes(compiled, Matrix.Identity, render_node, render_node_trans);
            }
            else if (CullOptimize.Value)
            {
                SceneGraphConverter.Process(instance_base, false, false, out render_node, out render_node_trans);
            }
            else
            {
                // With no precompiled tree and optimisation off, the render lists stay null and
                // Draw uses the instance tree directly.
                render_node = render_node_trans = null;
            }
        }

        public override void MoveTo(Vector3 point, GridSnap gridsnap)
        {
            base.MoveTo(point, gridsnap);
            // The world scale depends on where the item sits in the scene, so a move recomputes
            // it.
            UpdateWorldScale();
        }

        /// <summary>
        /// Update the part of the item that determines whether to rescale st to keep it the same size on screen
        /// </summary>
        private void UpdateWorldScale()
        {
            WorldScale = -1.0f;

            // Without an owning class that has a scene, the scale stays -1. GetTransformScaled
            // takes its absolute value, so the model draws unscaled.
            if (!(ParentContainer is ItemClass) ||
                      (ParentContainer as ItemClass).scene == null)
            {
                return;
            }

            // If the position cannot be mapped to latitude and longitude, or no scale is found
            // there, the scale falls back to 1.
            WorldScale = 1.0f;

            Calbedex.Shared.Geometry2D.Double2? worldInScene = SceneGPS.Scene2LatLong(GetPosition().ToDouble3(), (ParentContainer as ItemClass).scene);

            if (!worldInScene.HasValue)
            {
                return;
            }

            double? worldscale = SceneGPS.WorldScale(worldInScene.Value, (ParentContainer as ItemClass).scene);

            if (!worldscale.HasValue)
            {
                return;
            }

            WorldScale = (float)worldscale.Value;
        }
        
        private Matrix GetTransformScaled()
        {
            if (WorldScale < 0)
            {
                UpdateWorldScale();
            }

            // A world scale of 2 gives a uniform scale of 0.5, applied before the item's own
            // transform, so the model shrinks about its local origin.
            float scalar = 1.0f / Math.Abs(WorldScale);

            return Matrix.Scaling(scalar, scalar, scalar) * GetTransform();
        }

        #region RenderingAndPicking

        public void Draw(bool is_selected, Calbedex.ViewFrustum vf)
        {
            // An empty tree that is not itself a mesh node is not drawn.
            if (instance_base == null || ((!(instance_base is InstanceNode)) && (instance_base.Children.Count == 0)))
            {
                return;         // no mesh loaded yet (or failed?)
            }

            if (render_node == null && render_node_trans == null)
            {
                // This is the lazy rebuild after Load3D, a material override change or Import.
                if (instance_base is InstanceBaseWithRenderNode || CullOptimize.Value)
                {
                    Process3D();
                }
            }

            DB.SceneRenderer.PushWorld();

            ItemMaterial mat = DB.model.GetMaterial(Material.Value);
            ItemMaterial mat_t = MaterialTransparent != null ? DB.model.GetMaterial(MaterialTransparent.Value) : null;

            Matrix world = DB.SceneRenderer.World * GetTransformScaled();
            if ((render_node != null || render_node_trans != null) && CullOptimize.Value)
            {
                if (is_selected)
                {
                    // In the optimised path, selection replaces both materials with the selection
                    // material. In the unoptimised path the selected flag is passed on to the
                    // instance tree instead.
                    mat = mat_t = ItemMaterial.default_selected;
                }
                if (render_node != null)
                {
                    render_node.Draw(world, vf, mat);
                }
                if (render_node_trans != null)
                {
                    render_node_trans.Draw(world, vf, mat_t);
                }
            }
            else if (instance_base != null)
            {
                // Opaque geometry is drawn before transparent geometry, so transparent surfaces
                // blend over what is already drawn.
                instance_base.Draw(world, is_selected, InstanceBase.TransparencySelect.OpaqueOnly, mat);
                instance_base.Draw(world, is_selected, InstanceBase.TransparencySelect.TransparentOnly, mat_t);
            }

            DB.SceneRenderer.PopWorld();
        }

        public override bool TestHit(ref float dist, Vector3 RayDir, Vector3 RayOrig, bool MousePick, bool IgnoreTransparents)
        {
            if (instance_base == null)
            {
                return false; //Not been rendered yet, no picking
            }

            Vector3 world_hit = new Vector3(0, 0, 0);
            bool TestHit = false;

            // Intersect sets the hit flag and lowers dist when it finds a nearer hit, using the
            // same geographically scaled transform as Draw.
            instance_base.Intersect(GetTransformScaled(), RayDir, RayOrig, IgnoreTransparents, ref dist, ref world_hit, ref TestHit);

            return TestHit;
        }

        public override AABBox GetLocalAABBox()
        {
            if (instance_base == null)
            {
                return new AABBox();
            }

            AABBox bound = instance_base.GetBoundingBox();

            if (WorldScale < 0)
            {
                UpdateWorldScale();
            }

            // An exact scale of 1 returns the model's bounds unchanged. Any other value, including
            // the unknown -1, goes through the scaled expansion, and -1 then scales by 1.
            if (WorldScale == 1.0f)
            {
                return bound;
            }

            float scalar = 1.0f / Math.Abs(WorldScale);
            AABBox scaled_bound = new AABBox();
            scaled_bound.ExpandTransformed(bound, Matrix.Scaling(scalar, scalar, scalar));

            return scaled_bound;
        }

        #endregion

        public override ScalingOptions ScalingAxes()
        {
            return ScalingOptions.XYZ;
        }
        public override ScalingOptions ScalingLock()
        {
            return ScalingOptions.None;
        }

        public override Vector3 Scale
        {
            get
            {
                return Transformation.Scale.Vec;
            }
            set
            {
                // Unlike the image item, setting the scale here does not call ValuesChanged.
                Transformation.Scale.Vec = value;
            }
        }

        protected override void UpdateSnapItems()
        {
            // Snap points from the file are used only when the option is on and the file provided
            // some. Otherwise the base class's default snap points apply.
            if (UseSnapFile.Value && object_snap_items.Count > 0)
            {
                Matrix wm = GetTransformScaled();
                int num = 0;
                foreach (var snap_item in object_snap_items)
                {
                    if (num >= snap_items.Count)
                    {
                        snap_items.Add(null);
                    }
                    // Existing slots are reused: the previous entry in each slot is passed to
                    // CreateTransformedCopy, and the list grows with null slots when needed.
                    snap_items[num] = Calbedex.Graphics3D.SnapItemUtils.CreateTransformedCopy(snap_item, snap_items[num], this, num, wm);
                    ++num;
                }
                if (num < snap_items.Count)
                {
                    // Leftover slots are trimmed. With 3 snap points from the file and 5 existing
                    // entries, slots 0–2 are refreshed and 3–4 are removed.
                    snap_items.RemoveRange(num, snap_items.Count - num);
                }
                return;
            }

            base.UpdateSnapItems();
        }

        public override void ExtractGeometry(ref List<KeyValuePair<InstanceBase, Matrix>> list)
        {
            // The loaded tree is paired with the same scaled transform used for drawing; the tree
            // is null if nothing has been loaded.
            list.Add(new KeyValuePair<InstanceBase, Matrix>(instance_base, GetTransformScaled()));
        }

        void UseSnapFile_ValueChanged(object sender, EventArgs e)
        {
            UpdateSnapItems();
        }

        void Material_ValueChanged(object sender, EventArgs e)
        {
            ItemMaterial mat = DB.model.GetMaterial(Material.Value);
            ItemMaterial mat_t = MaterialTransparent != null ? DB.model.GetMaterial(MaterialTransparent.Value) : null;
            // Materials count as overridden only when both names resolve to materials. Without a
            // MaterialTransparent variable, mat_t is always null, so the override stays off.
            bool override_materials = (mat != null && mat_t != null);

            // if the override state is changed, need to update the rendernodes (at next draw)
            if (material_override != override_materials)
            {
                render_node = render_node_trans = null;
            }
            material_override = override_materials;
        }

        private bool material_override = false;
    }
}
