/*
 * Undoable deletion of visuals that widens the request to whole modules. The constructor expands
 * each visual through Scene.SelectModule, drops duplicates, finds the affected groups and reduces
 * every visual to its outermost VarInstance. Do removes those variables from scene.item_class,
 * deletes the visuals and removes the groups; Undo reattaches and undeletes them. A finalizer
 * disposes the ClassInstances only while the command is in its deleted state.
 */
using System.Collections.Generic;
using System.Collections;

namespace VConfig.Data
{
    public class DeleteListIVisual : CommandScene
    {
        List<IVisual> visuals;
        List<ItemGroup> groups;
        Hashtable vars_to_remove;
        bool deleted;

        public DeleteListIVisual(Scene scene, List<IVisual> visuals)
            : base(scene)
        {
            // Keys are the visuals themselves, so a visual reached through several selected
            // visuals is kept once; the resulting list follows the Hashtable's order, not the
            // selection's.
            Hashtable ht = new Hashtable();

            // Check if selection is module - if so then delete the whole module....
            foreach (IVisual v in visuals)
            {
                List<IVisual> selectedvisuals = Scene.SelectModule(scene, v);
                foreach (IVisual vv in selectedvisuals)
                {
                    ht[vv] = vv;
                }
            }

            this.visuals = new List<IVisual>();
            foreach (IVisual i in ht.Keys)
                this.visuals.Add(i);


            groups = Tools.FindGroups(this.visuals);

            vars_to_remove = new Hashtable();
            foreach (IVisual v in this.visuals)
            {
                IVarContainer vc = v;
                // Climbs while the parent is still a VarInstance, so a nested visual maps to the
                // top variable under a non-VarInstance container; two visuals in one module map to
                // the same key.
                while (((VarInstance)vc).ParentContainer is VarInstance)
                    vc = ((VarInstance)vc).ParentContainer;

                vars_to_remove[vc] = vc; 
            }
        }

        ~DeleteListIVisual()
        {
            if (!deleted)
                return;

            foreach (IVisual v in visuals)
            {
                if (v is ClassInstance)
                {
                    (v as ClassInstance).Dispose();
                }
            }
        }

        public override void Do()
        {
            deleted = true;

            foreach (VarInstance vi in vars_to_remove.Keys)
            {
                scene.item_class.RemoveVariable(vi);
                // The parent is cleared only when it is the scene's item_class; other parents are
                // left as they were.
                if (vi.ParentContainer == scene.item_class)
                    vi.ParentContainer = null;

                if (vi is IVisual)
                    ((IVisual)vi).Delete();
            }

            foreach (ItemGroup group in groups)
            {
                scene.Groups.Remove(group);
            }

            scene.MarkSceneStructureChanged();            
        }

        public override void Undo()
        {
            deleted = false;

            foreach (VarInstance vi in vars_to_remove.Keys)
            {
                vi.ParentContainer = scene.item_class;

                if (vi is IVisual)
                    ((IVisual)vi).Undelete();
            }

            foreach (ItemGroup group in groups)
            {
                scene.Groups.Add(group);
            }
             scene.MarkSceneStructureChanged();            
            
        }

    }
}
