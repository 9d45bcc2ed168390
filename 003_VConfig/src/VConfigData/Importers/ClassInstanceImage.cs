/*
 * Places a picture from an image file into the scene as a flat, textured unit square lying in the
 * XZ plane. The item's transform scale gives the picture's size: the Width and Height variables
 * mirror Scale.X and Scale.Z in both directions, and a guard flag stops the two sides from echoing
 * each other's changes. Import, Load and copy-relinking all end in LoadImage, which resolves the
 * stored file handle to a path and builds the texture. Draw and TestHit then use that texture and
 * a quad mesh that every instance shares.
 */
using System;
using System.Drawing;
using System.IO;

using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;

using VConfig.Graphics3D;
using VConfig.Data;
using VConfigData.DXUtils;
using Calbedex.Graphics3D;
using GeoTools = VConfig.Graphics3D.GeoTools;

namespace VConfigData.Importers
{
    public class ClassInstanceImage : Calbedex.ClassInstanceDefaultTransformed
    {
        /// <summary>
        /// Width and Height mirror the transform's X and Z scale, so a unit quad scaled by them has
        /// exactly that size in world units.
        /// </summary>
        VarInstanceFloat Width, Height;
        public VarInstanceInt ImageWidth, ImageHeight;
        public VarInstanceBoolean Selectable, Lit, Transparent;

        /// <summary>
        /// This is a handle registered with SceneFileManager, not a path; LoadImage and
        /// RelinkAfterCopy turn it back into a filename.
        /// </summary>
        private string FileHandle;
        TextureWrapper ImageTexture;

        /// <summary>
        /// The quad is built once by the first constructor and shared by every instance; TestHit
        /// checks for null before using it.
        /// </summary>
        static EasyMesh Mesh = null;
        /// <summary>
        /// Every instance shares this one material, so Draw resets each colour field it relies on
        /// before every draw.
        /// </summary>
        static ItemMaterial material = new ItemMaterial(false);

        public override void LinkVariables()
        {
            base.LinkVariables();
            Width = (VarInstanceFloat)Tools.FindVarInstance(Variables, "Width");
            Height = (VarInstanceFloat)Tools.FindVarInstance(Variables, "Height");
            ImageWidth = (VarInstanceInt)Tools.FindVarInstance(Variables, "ImageWidth");
            ImageHeight = (VarInstanceInt)Tools.FindVarInstance(Variables, "ImageHeight");
            Selectable = (VarInstanceBoolean)Tools.FindVarInstance(Variables, "Selectable");
            Lit = (VarInstanceBoolean)Tools.FindVarInstance(Variables, "Lit");
            Transparent = (VarInstanceBoolean)Tools.FindVarInstance(Variables, "Transparent");

            // The sync runs before the Width and Height handlers are attached, so copying the
            // current scale into the variables does not trigger WidthChanged or HeightChanged.
            ValuesChanged(null, null);

            Width.ValueChanged += new EventHandler(WidthChanged);
            Height.ValueChanged += new EventHandler(HeightChanged);
        }

        public ClassInstanceImage(ItemClass itemclass)
        {
            item_class = itemclass;

            // These settings land on the shared static material, so each new instance applies them
            // again.
            material.Specular = Color.Black;
            material.TransparencyPercent = 0f;

            if (Mesh == null)
            {
                GeoTools.MeshBuilder mb = new GeoTools.MeshBuilder();
                Vector3 n = new Vector3(0,1,0);
                // The four corners span 0..1 in X and Z, with texture coordinates matching the
                // corners, so the whole image maps onto the quad.
                mb.Vertices.Add(new DXUtils.CustomVertex.PositionNormalTextured(new Vector3(0,0,0), n, 0f, 0f));
                mb.Vertices.Add(new DXUtils.CustomVertex.PositionNormalTextured(new Vector3(1,0,0), n, 1f, 0f));
                mb.Vertices.Add(new DXUtils.CustomVertex.PositionNormalTextured(new Vector3(1,0,1), n, 1f, 1f));
                mb.Vertices.Add(new DXUtils.CustomVertex.PositionNormalTextured(new Vector3(0,0,1), n, 0f, 1f));
                mb.Faces.Add(new GeoTools.MeshBuilder.Face(0, 1, 2));
                mb.Faces.Add(new GeoTools.MeshBuilder.Face(0, 2, 3));
                // The last two faces repeat the first two with the opposite winding, so both sides
                // of the quad have a front-facing triangle pair.
                mb.Faces.Add(new GeoTools.MeshBuilder.Face(0, 2, 1));
                mb.Faces.Add(new GeoTools.MeshBuilder.Face(0, 3, 2));
                Mesh = new EasyMesh(mb.GenerateCPUMesh(true, true));
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Dropping the reference is enough for Draw to skip this item, because Draw returns
            // early when the texture is null.
            ImageTexture = null;
        }

        public override void Delete()
        {
            ImageTexture = null;

        }

        /// <summary>
        /// The texture dropped by Delete is rebuilt from the stored file handle.
        /// </summary>
        public override void Undelete()
        {
            LoadImage();
        }

        public override void RelinkAfterCopy(IVisual copy_of, System.Collections.Hashtable link_visuals)
        {
            ClassInstanceImage source = copy_of as ClassInstanceImage;
            if (source != null)
            {
                // A copy whose source has no handle gets no image, and Draw will skip it.
                if (source.FileHandle != null && source.FileHandle != "")
                {
                    string filename = SceneFileManager.GetFilename(source, source.FileHandle);
                    // With setvars false, the copy registers its own handle for the same file but
                    // keeps the size and name values it copied from the source.
                    Import(filename, false);
                }
            }
        }

        public override void Save(System.Xml.XmlWriter writer)
        {
            base.Save(writer);
            writer.WriteStartElement("File");
            writer.WriteAttributeString("Handle", FileHandle);
            writer.WriteEndElement();
        }

        public override void Load(System.Xml.XmlNode node)
        {
            base.Load(node);
            var FileInfoNode = node.SelectSingleNode("File");
            if (FileInfoNode != null)
            {
                // If the File element is missing, FileHandle keeps its current value and LoadImage
                // still runs with it.
                FileHandle = ToolsIO.GetStringValue(FileInfoNode, "Handle");
            }
            LoadImage();
        }

        public void Import(string filename, bool setvars)
        {
            if (setvars)
            {
                // The imported size sets the default shape: a 1920×1080 image gives Width
                // 1920/1080 ≈ 1.78 and Height 1, so the aspect ratio is kept at unit height.
                var trueSize = TextureWrapper.GetSize(filename);
                ImageWidth.Value = trueSize.Width;
                ImageHeight.Value = trueSize.Height;

                Width.Value = (float)trueSize.Width / trueSize.Height;
                Height.Value = 1;

                Name = Path.GetFileName(filename);
            }
            FileHandle = SceneFileManager.AddFile(this, filename);
            LoadImage();
        }

        public void LoadImage()
        {
            // The old texture is cleared first, so a missing or unloadable file leaves the item
            // without a texture and Draw draws nothing.
            ImageTexture = null;
            string filename = SceneFileManager.GetFilename(this, FileHandle);
            if (!File.Exists(filename))
            {
                Tools.CallError("Filename from filehandle does not exists: " + filename + " (probably .dcs file without it's data dir)", 95, ErrorLevel.Error);
                return;
            }
            try
            {
                ImageTexture = TextureWrapper.Load(filename, true);
            }
            catch (Exception)
            {
                // If loading with the first flag throws, the same file is tried once more with the
                // flag set to false; an exception from this second attempt propagates to the
                // caller.
                ImageTexture = TextureWrapper.Load(filename, false);
            }
        }

        /// <summary>
        /// This is set while WidthChanged or HeightChanged write the scale. If that write raises
        /// ValuesChanged, the flag stops it from copying the scale back into Width and Height in
        /// the middle of the update.
        /// </summary>
        bool updating_transform = false;

        protected override void ValuesChanged(object sender, EventArgs ea)
        {
            base.ValuesChanged(sender, ea);
            if (!updating_transform)
            {
                // Transform changes such as gizmo scaling flow back into the property values here.
                Width.Value = Transformation.Scale.X;
                Height.Value = Transformation.Scale.Z;
            }
        }

        protected void WidthChanged(object sender, EventArgs ea)
        {
            updating_transform = true;
            Transformation.Scale.X = (float)Width.Value;
            updating_transform = false;
            // Snap points depend on the item's size, so they are rebuilt after every resize.
            UpdateSnapItems();
        }

        protected void HeightChanged(object sender, EventArgs ea)
        {
            updating_transform = true;

            Transformation.Scale.Z = (float)Height.Value;
            updating_transform = false;
            UpdateSnapItems();
        }

        #region RenderingAndPicking

        public void Draw(bool is_selected, Calbedex.ViewFrustum vf)
        {
            // An item whose file failed to load, or that was deleted, is not drawn.
            if (ImageTexture == null)
            {
                return;
            }

            DB.SceneRenderer.PushWorld(DB.SceneRenderer.World * GetTransform());

            // When lit, the colour goes into diffuse and ambient so scene lighting shades the
            // image. When unlit, it goes into emission with diffuse and ambient set to black, so
            // the image shows at its emissive colour whatever the lighting. Selection tints the
            // image red in both cases.
            if (Lit.Value)
            {
                material.Diffuse = material.Ambient = (is_selected ? new Color4(0.8f, 0f, 0f) : new Color4(0x888888)).ToColor();
                material.Emission = Color.Black;
            }
            else
            {
                material.Emission = (is_selected ? new Color4(1f, 0x50 / 255.0f, 0x50 / 255.0f) : new Color4(0xffffff)).ToColor();
                material.Diffuse = material.Ambient = Color.Black;
            }
            // This is null-checked, so a class without a Transparent variable draws opaque.
            material.IsTransparent = Transparent != null && Transparent.Value;
            // The texture is bound to the shared material only for this one draw and cleared
            // straight afterwards, so the next image instance does not inherit it.
            ImageTexture.SetItemMaterial(material);
            material.Draw(Mesh, DB.device.ImmediateContext, null);
            ImageTexture.ClearItemMaterial(material);
            DB.SceneRenderer.PopWorld();
        }

        /// <summary>
        /// Detects a hit between a ray and the picture.
        /// </summary>
        public override bool TestHit(ref float dist, Vector3 RayDir, Vector3 RayOrig, bool MousePick, bool IgnoreTransparents)
        {
            // Items marked not selectable are skipped only for mouse picks; other ray tests still
            // hit them.
            if (!Selectable.Value & MousePick)
            {
                return false;
            }

            // Instead of moving the quad into world space, the ray is moved into the quad's local
            // space: the origin is transformed as a point and the direction as a vector, so
            // translation applies only to the origin.
            Matrix InvMat = Matrix.Invert(GetTransform());

            Vector3 MeshRayOrig = Vector3.TransformCoordinate(RayOrig, InvMat);
            Vector3 MeshRayDir = Vector3.TransformNormal(RayDir, InvMat);

            float distance = DB.BIG;

            if (Mesh != null)
            {
                bool intersected = Mesh.Intersects(new Ray(MeshRayOrig, MeshRayDir), out distance);
                // The hit counts only when it is nearer than the distance passed in, and it then
                // lowers that distance. A caller can therefore test many items with one variable
                // and end up with the nearest hit.
                if (intersected && distance < dist)
                {
                    dist = distance;
                    return true;
                }
            }
            return false;
        }

        public override AABBox GetLocalAABBox()
        {
            // non-rotating bounding box
            return new AABBox(new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 1f));
        }

        #endregion

        public override ScalingOptions ScalingAxes()
        {
          // Only the quad's own plane axes can be scaled, because it has no thickness in Y.
          return ScalingOptions.XZ;
        }
        public override ScalingOptions ScalingLock()
        {
          return ScalingOptions.None;
        }
        /// <summary>
        /// Setting the scale directly also refreshes the Width and Height variables.
        /// </summary>
        public override Vector3 Scale { get { return Transformation.Scale.Vec; } set { Transformation.Scale.Vec = value; ValuesChanged(null, null); } }
    }
}
