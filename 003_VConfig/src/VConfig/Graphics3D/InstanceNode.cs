/*
 * Defines a scene-graph node that may carry geometry and a material variable, and takes part in
 * bounding boxes, ray picking, drawing and XML persistence of the hierarchy. Picking and drawing
 * combine the node's own transform with the parent matrix, handle this node's geometry, then pass
 * the combined matrix to every child. Picking threads dist, world_hit and is_hit by reference
 * through the whole tree, so each geometry test starts from the best distance found so far.
 */
using System.ComponentModel;
using System.Linq;
using SlimDX;
using VConfig.Data;
using System.Xml;

namespace VConfig.Graphics3D
{
    public class InstanceNode : InstanceBase
    {
        public ItemGeometry geometry;

        private VarInstanceMaterial _Material;
        public bool show_bounding_box;

        #region Public Properties

        [Browsable(false)]
        public VarInstanceMaterial Material
        {
            get { return _Material; }
            // Only Value is copied into the existing variable, so the object registered in
            // Variables stays the same instance.
            set { _Material.Value = value.Value; }
        }

        #endregion

        public InstanceNode() : base()
        {
            _Material = new VarInstanceMaterial("Material");
            // Registering the material in Variables lets the base class's handling of that list
            // cover it, and lets LinkVariables find it again.
            Variables.Add(_Material);
        }

        public override void LinkVariables()
        {
            base.LinkVariables();
            // When relinking, the last VarInstanceMaterial found in Variables wins; if there is
            // none, _Material ends up null.
            if (_Material != null)
            {
                _Material = null;
                foreach (VarInstance v in Variables)
                    if (v is VarInstanceMaterial)
                        _Material = v as VarInstanceMaterial;
            }
        }

        public override object Clone()
        {
            InstanceNode ret = (InstanceNode)base.Clone();
            // Geometry is shared by reference between the original and the clone, not duplicated.
            ret.geometry = geometry;
            ret.Material.item_material = Material.item_material;
            return ret;
        }

        /// <summary>  
        /// returns bounding box of all children nodes  
        /// in this node's child hierarchy, including  
        /// properly scaling, translating and rotating  
        /// </summary>  
        public override AABBox GetBoundingBox()
        {
            AABBox bbox = base.GetBoundingBox();

            // Only this node's own transform is applied to its geometry box, not any parent
            // matrix.
            Matrix node_transform = transform;
            if (geometry != null)
            {
                AABBox mat_bbox = geometry.bbox;
                bbox.ExpandTransformed(mat_bbox, node_transform);
            }

            return bbox;
        }

        public void IntersectNoChildren(Matrix trans, Vector3 RayDir, Vector3 RayOrig, bool IgnoreTransparents, ref float dist, ref Vector3 world_hit, ref bool is_hit)
        {
            // A node is skipped only when IgnoreTransparents is set and it has a transparent
            // material; a node without a material is always tested.
            bool does_ignore_because_of_transparency = (IgnoreTransparents && Material.item_material != null) && Material.item_material.IsTransparent;
            if (geometry != null && !does_ignore_because_of_transparency)
            {
                // The origin is transformed as a point and the direction as a normal, so
                // translation affects only the origin; the local direction is not renormalised, so
                // the same distance locates the hit on the world ray, e.g. origin (0,0,0),
                // direction (0,0,1), distance 5 gives world_hit (0,0,5).
                Matrix inv_trans = Matrix.Invert(trans);
                Vector3 local_rayorig = Vector3.TransformCoordinate(RayOrig, inv_trans);
                Vector3 local_raydir = Vector3.TransformNormal(RayDir, inv_trans);

                // as we care for closest t, the following is essential  
                // while we do not support negative t, so t < 0 will work properly  
                float this_dist = dist;

                if (geometry.Intersects(ref this_dist, local_raydir, local_rayorig, true))
                {
                    dist = this_dist;
                    world_hit = RayOrig + ((RayDir * this_dist));
                    is_hit = true;
                }
            }
        }

        public override void Intersect(Matrix trans, Vector3 RayDir, Vector3 RayOrig, bool IgnoreTransparents, ref float dist, ref Vector3 world_hit, ref bool is_hit)
        {
            // With SlimDX row vectors, this order applies the local transform first, then the
            // parent's.
            trans = transform * trans;

            IntersectNoChildren(trans, RayDir, RayOrig, IgnoreTransparents, ref dist, ref world_hit, ref is_hit);

            foreach (InstanceBase vc in this.Children)
                vc.Intersect(trans, RayDir, RayOrig, IgnoreTransparents, ref dist, ref world_hit, ref is_hit);
        }

        public override void Draw(Matrix parent, bool in_IsSelected, TransparencySelect trans, ItemMaterial materialoverride)
        {
            Matrix mat = transform * parent;
            if (geometry != null)
            {

                // Transparency comes from the node's own material even when an override material
                // is used for drawing.
                bool is_transparent = (this.Material.item_material != null) && this.Material.item_material.IsTransparent;

                ItemMaterial material = materialoverride != null ? materialoverride : this.Material.item_material;

                // A selected node is drawn with the shared default_selected material, which takes
                // priority over both the override and the node's own material.
                if (in_IsSelected)
                {
                    material = ItemMaterial.default_selected;
                    material.SetFromFFMaterial(DB.MaterialSelected);
                }

                if (material == null)
                    material = ItemMaterial.default_unselected;

                // The opaque-only pass skips transparent geometry and the transparent-only pass
                // skips opaque geometry; any other pass value draws both; children are visited
                // either way.
                if (!(is_transparent && (trans == TransparencySelect.OpaqueOnly) ||
                    (!is_transparent) && (trans == TransparencySelect.TransparentOnly)))
                {
                    DB.SceneRenderer.World = mat;
                    material.Draw(geometry.GetOrCreateGPUMesh(), DB.device.ImmediateContext, null);
                }
            }

            foreach (InstanceBase vc in this.Children)
            {
                vc.Draw(mat, in_IsSelected, trans, materialoverride);
            }
        }

        public override void Load(XmlNode node)
        {
            base.Load(node);
            // Load reads the Material child element that Save writes, so the two must keep the
            // same element name.
            this.Material.Load(node.SelectSingleNode("Material"));
        }

        public override void Save(XmlWriter writer)
        {
            base.Save(writer);
            writer.WriteStartElement("Material");
            Material.Save(writer);
            writer.WriteEndElement(); 
        }
    }
}
