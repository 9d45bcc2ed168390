/*
 * Static helpers for the 3D scene: collecting distinct level heights, comparing and deduplicating
 * materials in the model, pruning materials no instance uses, and drawing a coordinate axis gizmo.
 * The material routines walk every InstanceNode reachable from the current scene's element
 * instances and from each model element's scene root. They rewrite or inspect the nodes' material
 * references, remove materials from DB.model, tidy the top-level material folders and finally ask
 * DB.main_form to refresh its material view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using VConfig.Data;
using SlimDX;
using SlimDX.Direct3D9;
using VConfigData.DXUtils;

namespace VConfig.Graphics3D
{
    public class Tools3D
    {
        /// <summary>
        /// Scratch collections reused by FindLevels and cleared at the start of each call.
        /// </summary>
        static Hashtable hash_levels = new Hashtable();
        static ArrayList al = new ArrayList();

        const string shared_folder_name = "Shared Materials";

        //----------------------------------------------------------------------------------
        public static void FindLevels(List<VConfig.Data.IVisual> visuals, ref List<double> levels)
        {
            // Rounds each visual's level to three decimals and writes it back, then returns the
            // distinct values in ascending order; Hashtable keys give the distinct set since boxed
            // doubles compare by value. Example: levels 1.9996, 2.0004 and 0.5 yield [0.5, 2.0],
            // and the first two visuals now read 2.0.
            levels.Clear();
            hash_levels.Clear();
            al.Clear();
            foreach (VConfig.Data.IVisual iv in visuals)
            {
                if (iv.Level.Value != Math.Round(iv.Level.Value, 3))
                    iv.Level.Value = Math.Round(iv.Level.Value, 3);
                hash_levels[iv.Level.Value] = iv.Level.Value;
            }

            foreach (double d in hash_levels.Keys)
            {
                al.Add(d);
            }

            al.Sort();

            foreach (double d in al)
            {
                levels.Add(d);
            }

        }
        //----------------------------------------------------------------------------------
        public static bool SameLevel(double val1, double val2)
        {
            // Uses the same rounding as FindLevels, so values are equal when they round to the
            // same third decimal: 1.0001 and 0.9999 both round to 1.0.
            return Math.Round(val1, 3) == Math.Round(val2, 3);
        }
        //----------------------------------------------------------------------------------
        protected static ArrayList GetAllFolderChildren(IFolder in_folderitem)
        {
            // Depth-first collection of every ItemMaterial at or below the item; folders
            // themselves are not included.
            ArrayList folderitems = new ArrayList();
            if (in_folderitem is ItemMaterial)
                folderitems.Add(in_folderitem);

            if (in_folderitem is ItemFolder)
            {
                ItemFolder ifol = in_folderitem as ItemFolder;
                foreach (IFolder f in ifol.Children)
                {
                    folderitems.AddRange(Tools3D.GetAllFolderChildren(f));
                }
            }
            return folderitems;
        }
        //----------------------------------------------------------------------------------
        public static bool MaterialsEqual(ItemMaterial im1, ItemMaterial im2)
        {
            // Value equality over eight appearance properties; any one differing makes the result
            // false.
            bool equal = true;
            if (im1.Ambient != im2.Ambient)
                equal = false;
            if (im1.Diffuse != im2.Diffuse)
                equal = false;
            if (im1.Specular != im2.Specular)
                equal = false;
            if (im1.FXMaterial != im2.FXMaterial)
                equal = false;
            if (im1.Power != im2.Power)
                equal = false;
            if (im1.TextureFilename != im2.TextureFilename)
                equal = false;
            if (im1.TextureFilename2 != im2.TextureFilename2)
                equal = false;
            if (im1.TransparencyPercent != im2.TransparencyPercent)
                equal = false;
            return equal;
        }
        //----------------------------------------------------------------------------------
        protected static ItemMaterial FindMaterialByValue(ItemMaterial in_mat, ArrayList prev_mats)
        {
            // Returns the first value-equal material in prev_mats that is not the same instance,
            // or null.
            ItemMaterial cmp = null;
            foreach (ItemMaterial im in prev_mats)
            {
                if (!ReferenceEquals(in_mat, im))
                    if (MaterialsEqual(in_mat, im))
                    {
                        cmp = im;
                        break;
                    }
            }

            return cmp;
        }
        //----------------------------------------------------------------------------------
        protected static List<InstanceNode> GetAllInstanceNodes(InstanceBase in_ib)
        {
            // The node itself comes first, then its descendants depth-first; a base that is not an
            // InstanceNode is skipped but its children are still walked.
            List<InstanceNode> lin = new List<InstanceNode>();
            if (in_ib is InstanceNode)
                lin.Add(in_ib as InstanceNode);

            foreach (InstanceBase ib in in_ib.Children)
            {
                lin.AddRange(Tools3D.GetAllInstanceNodes(ib));
            }
            return lin;
        }
        //----------------------------------------------------------------------------------
        protected static ItemFolder GetOrCreateSharedMaterialsFolder()
        {
            // Only top-level children of the materials folder are searched, by exact name, and the
            // folder is created on first need. A matching child that is not an ItemFolder makes
            // the result null.
            IFolder sharedFolder = null;
            foreach (IFolder f in DB.model.folder_materials.Children)
            {
                if (f.Name == shared_folder_name)
                {
                    sharedFolder = f;
                    break;
                }
            }

            if (sharedFolder == null)
                sharedFolder = DB.model.folder_materials.CreateChild(shared_folder_name);

            return sharedFolder as ItemFolder;
        }
        //----------------------------------------------------------------------------------
        public static bool MergeEqualMaterials()
        {
            // Maps each duplicate material to the first earlier material with equal values,
            // repoints every instance node to the kept material, deletes the duplicates, moves all
            // kept materials into the shared folder and drops empty folders. Returns false with
            // nothing changed when there are no duplicates. Example: M1, M2, M3 with M3 equal to
            // M1 keep M1 and M2 and map M3 to M1.
            Hashtable h_replace_mats = new Hashtable();
            ArrayList al_use_mats = new ArrayList();

            List<ItemMaterial> mats = DB.model.GetMaterials();
            
            //first remap all itemmaterials.
            foreach (ItemMaterial im in mats)
            {
                //only when the material is not already in the hash table.
                if (!h_replace_mats.ContainsValue(im))
                {
                    ItemMaterial im_cmp = FindMaterialByValue(im, al_use_mats);
                    if (im_cmp == null)
                    {
                        //none found which is equal, so add it as 'used'.
                        al_use_mats.Add(im);
                    }
                    else
                    {
                        //found one which is equal, add it to hashtable for replacing later
                        h_replace_mats.Add(im, im_cmp);
                    }
                }
            }
            //if no replaceable materials, then return original
            if (h_replace_mats.Count < 1)
                return false;

            //remap instances
            List<InstanceNode> nodes = new List<InstanceNode>();

            // Nodes are gathered from the current scene's element instances and from each model
            // element's own scene root, the same set RemoveUnusedMaterials inspects.
            List<ElementInstance> lei = new List<ElementInstance>();
            Tools.FindElementInstances(DB.CurrentScene.GetVarInstances(), ref lei);
            foreach (ElementInstance ei in lei)
            {
                nodes.AddRange(Tools3D.GetAllInstanceNodes(ei.scene_instance_root));
            }
            //Scene Itemelements
            List<ItemElement> elements = DB.model.GetElements();

            foreach (ItemElement e in elements)
            {
                nodes.AddRange(Tools3D.GetAllInstanceNodes(e.scene_root));
            }


            foreach (InstanceNode n in nodes)
            {
                if (n.Material.item_material != null)
                    if (h_replace_mats.ContainsKey(n.Material.item_material))
                    {
                        ItemMaterial imr = h_replace_mats[n.Material.item_material] as ItemMaterial;
                        n.Material.item_material = imr;
                    }
            }

            //finally remove the material from DB and move the used ones into shared folder
            foreach (ItemMaterial im in h_replace_mats.Keys)
            {
                // Detached from its folder before removal from the model.
                im.ParentFolder = null;
                DB.model.RemoveMaterial(im);
            }

            //move all "used" materials into the shared folder.
            foreach (ItemMaterial im in al_use_mats)
            {
                // Every kept material moves, including ones that never had a duplicate; the folder
                // is looked up again each time and created by the first call.
                im.ParentFolder = GetOrCreateSharedMaterialsFolder();
            }

            RemoveEmptyFolders();
            DB.main_form.UpdateMaterials();

            return true;
        }
        //----------------------------------------------------------------------------------
        protected static void RemoveEmptyFolders()
        {
            // Only direct children of the materials root with no children of their own are
            // removed, so a folder holding only empty subfolders remains. The list is built first
            // and folders are detached afterwards, so Children is not being enumerated while
            // ParentFolder changes.
            ArrayList al_remove_folders = new ArrayList();
            foreach (IFolder f in DB.model.folder_materials.Children)
            {
                ItemFolder fol = f as ItemFolder;
                if (fol != null)
                    if (fol.Children.Count == 0)
                        al_remove_folders.Add(fol);
            }

            foreach (ItemFolder fol in al_remove_folders)
            {
                fol.ParentFolder = null;
            }
        }
        //----------------------------------------------------------------------------------
        public static bool RemoveUnusedMaterials()
        {
            // Marks every material referenced by a node reachable from the scene instances or
            // element roots, then detaches and removes all other materials. Always returns true,
            // even when nothing was removed.
            Hashtable h_used_mats = new Hashtable();
            List<InstanceNode> nodes = new List<InstanceNode>();
            
            List<ElementInstance> lei = new List<ElementInstance>();
            Tools.FindElementInstances(DB.CurrentScene.GetVarInstances(), ref lei);
            foreach (ElementInstance ei in lei)
            {
                nodes.AddRange(Tools3D.GetAllInstanceNodes(ei.scene_instance_root));
            }
            //Scene Itemelements
            List<ItemElement> elements = DB.model.GetElements();
            
            foreach(ItemElement e in elements)
            {
                nodes.AddRange(Tools3D.GetAllInstanceNodes(e.scene_root));
            }


            foreach (InstanceNode n in nodes)
            {
                if (n.Material.item_material != null)
                    if (!h_used_mats.ContainsKey(n.Material.item_material))
                        h_used_mats.Add(n.Material.item_material, n.Material.item_material);
            }

            //now make list of all materials and remove if they are not in the hashtable
            List<ItemMaterial> mats = DB.model.GetMaterials();
            List<ItemMaterial> to_remove = new List<ItemMaterial>();
            foreach (ItemMaterial im in mats)
            {
                if (!h_used_mats.ContainsKey(im))
                    to_remove.Add(im);
            }

            //finally remove the unused materials from DB
            foreach (ItemMaterial im in to_remove)
            {
                im.ParentFolder = null;
                DB.model.RemoveMaterial(im);
            }

            RemoveEmptyFolders();

            DB.main_form.UpdateMaterials();
            return true;
        }
        //----------------------------------------------------------------------------------
        private static SimpleVertexBuffer axis_lines = null;
        //----------------------------------------------------------------------------------
        public static void RenderAxis()
        {
           RenderAxis(1);
        }
        //----------------------------------------------------------------------------------
        public static void RenderAxis(float in_len)
        {
        
            if (axis_lines == null)
            {
                // Three unit segments from the origin: red along X, green along Y and blue along
                // Z; each AddColor pair supplies the colours for one segment's two endpoints.
                axis_lines = new SimpleVertexBuffer(0);

                for (int i = 0; i < 2; i++)
                {
                    axis_lines.AddColor(new Vector3(1, 0, 0));
                }
                axis_lines.AddPosition(0, 0, 0);
                axis_lines.AddPosition(1, 0, 0);

                for (int i = 0; i < 2; i++)
                {
                    axis_lines.AddColor(new Vector3(0, 1, 0));
                }
                axis_lines.AddPosition(0, 0, 0);
                axis_lines.AddPosition(0, 1, 0);

                for (int i = 0; i < 2; i++)
                {
                    axis_lines.AddColor(new Vector3(0, 0, 1));
                }
                axis_lines.AddPosition(0, 0, 0);
                axis_lines.AddPosition(0, 0, 1);
            }

            // Drawn twice: first with depth testing off and additive blending scaled by the blend
            // factor 32/255, about 12.5%, so axes hidden behind geometry still show faintly; then
            // with depth testing on and ordinary alpha blending for the visible parts.
            FFHelpers.State lstate = new FFHelpers.State();
            lstate.CullMode = FFHelpers.CullMode.None;
            lstate.ZEnable = false;

            lstate.BlendState = new FFHelpers.BlendState()
            {
                BlendEnable = true,
                DestinationBlend = FFHelpers.Blend.One,
                SourceBlend = FFHelpers.Blend.BlendFactor,
                BlendFactor = Color.FromArgb(32, 32, 32, 32).ToArgb(),
            };

            FFHelpers.Draw(axis_lines, lstate, PrimitiveMode.LineList);

            lstate.BlendState.SourceBlend = FFHelpers.Blend.SourceAlpha;
            lstate.BlendState.DestinationBlend = FFHelpers.Blend.InverseSourceAlpha;
            lstate.ZEnable = true;
            FFHelpers.Draw(axis_lines, lstate, PrimitiveMode.LineList);
        }
    }
}
