/*
 * Undoable paste that builds detached copies of the clipboard variables once, in the constructor,
 * and afterwards only attaches or detaches them. The constructor copies every variable against the
 * target, relinks the copied visuals to each other through an original-to-copy map, and recreates
 * each original's group chain as new groups. Do attaches the copies to the target, places their
 * visuals, registers the new groups and runs class functions. Undo detaches the copies and
 * unregisters the groups.
 */
using System.Collections.Generic;
using System.Collections;
using SlimDX;

namespace VConfig.Data
{
    public class PasteCommand : Command
    {
        IVarContainer target;
        ISceneRenderer viewer_builder;
        Vector3 place_point;

        public List<IVisual> visuals;

        List<VarInstance> clipboard_var_instances = new List<VarInstance>();
        List<VarInstance> copied_var_instances = new List<VarInstance>();

        Scene scene;

        public PasteCommand(Scene scene, ISceneRenderer viewer_builder, IVarContainer target, List<VarInstance> clipboard,
            Vector3 place_point)
        {
            this.viewer_builder = viewer_builder;
            this.target = target;
            this.place_point = place_point;
            this.scene = scene;

            // Copy
            foreach (VarInstance vi in clipboard)
            {
                // Snapshots the clipboard list, so later changes to it do not reach this command.
                clipboard_var_instances.Add(vi);
            }

            foreach (VarInstance vi in clipboard_var_instances)
            {
                VarInstance copy = vi.Copy(target);
                // Copies are detached at once, so they stay outside the model until Do.
                copy.ParentContainer = null;
                copied_var_instances.Add(copy);
            }

            List<IVisual> copy_from_visuals = new List<IVisual>();
            List<IVisual> copy_to_visuals = new List<IVisual>();

            Tools.FindIVisuals(clipboard_var_instances, ref copy_from_visuals);
            Tools.FindIVisuals(copied_var_instances, ref copy_to_visuals);

            Hashtable vars = new Hashtable();

            // Visuals are paired by index, so both FindIVisuals calls must list the originals and
            // the copies in the same order and count. The map lets RelinkAfterCopy point
            // references between pasted visuals at their copies.
            for (int i = 0; i < copy_from_visuals.Count; i++)
            {
                vars[copy_from_visuals[i]] = copy_to_visuals[i];
            }
            for (int i = 0; i < copy_from_visuals.Count; i++)
            {
                copy_to_visuals[i].RelinkAfterCopy(copy_from_visuals[i], vars);
            }

            ht = new Hashtable();
            for (int i = 0; i < clipboard_var_instances.Count; i++)
                CopySubGroups(clipboard_var_instances[i], copied_var_instances[i]);
        }

        Hashtable ht;

        /// <summary>
        /// For a visual in group G1 inside G2, the copy gets a new group "Copy of G1" whose parent
        /// is a new "Copy of G2". ht maps each original group to its copy, so visuals that share a
        /// group share its copy. The walk then recurses into the child variables, paired by index.
        /// </summary>
        private void CopySubGroups(VarInstance copy_from, VarInstance copy_to)
        {
            if (copy_from is IVisual)
            {
                IVisualGroupItem from_group = (IVisualGroupItem)copy_from;
                IVisualGroupItem to_group = (IVisualGroupItem)copy_to;

                while (from_group.ParentGroup != null)
                {
                    ItemGroup new_group = null;
                    if (ht[from_group.ParentGroup] == null)
                    {
                        new_group = new ItemGroup(from_group.ParentGroup.scene);
                        new_group.Name = "Copy of " + from_group.ParentGroup.Name;
                        ht[from_group.ParentGroup] = new_group;

                    }
                    else
                        new_group = (ItemGroup)ht[from_group.ParentGroup];

                    to_group.ParentGroup = new_group;
                    to_group = new_group;
                    from_group = from_group.ParentGroup;
                }
            }

            for (int i = 0; i < copy_from.Variables.Count; i++)
            {
                VarInstance vi_from = copy_from.Variables[i];
                VarInstance vi_to = copy_to.Variables[i];

                CopySubGroups(vi_from, vi_to);

            }

        }

        public List<VarInstance> GetCopies()
        {
            // Returns the internal list itself, not a copy.
            return copied_var_instances;
        }


        public override void Do()
        {
            foreach (VarInstance vi in copied_var_instances)
            {
                vi.ParentContainer = target;
            }


            // Placement runs on each Do, so a redo places the visuals again and replaces the
            // visuals list.
            visuals = viewer_builder.PlaceVisuals(copied_var_instances, place_point);

            foreach (ItemGroup group in ht.Values)
            {
                scene.Groups.Add(group);
            }

            foreach (VarInstance vi in copied_var_instances)
            {
                if (vi is ClassInstance)
                {
                    ((ClassInstance)vi).ExecuteFunctions(scene);
                }
            }

            scene.MarkSceneStructureChanged();
        }

        public override void Undo()
        {
            foreach (VarInstance vi in copied_var_instances)
            {
            	vi.ParentContainer = null;
            }

            foreach (ItemGroup group in ht.Values)
            {
                scene.Groups.Remove(group);
            }
            scene.MarkSceneStructureChanged();
        }
    }
}
