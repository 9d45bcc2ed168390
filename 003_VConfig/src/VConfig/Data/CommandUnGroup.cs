/*
 * Undoable command that dissolves a list of groups: Do erases each one, removes it from
 * scene.Groups and clears the selection, and Undo adds the same group objects back. The list is
 * kept by reference, so changes to it after construction alter what Do and Undo act on.
 */
using System.Collections.Generic;

namespace VConfig.Data
{
    public class CommandUnGroup : CommandScene
    {
        public ItemGroup group;
        List<ItemGroup> groups;

        public CommandUnGroup(Scene scene, List<ItemGroup> groups)
            : base(scene)
        {
            this.groups = groups;
        }

        public override void Do()
        {
            foreach (ItemGroup g in groups)
            {
                g.Erase();
                scene.Groups.Remove(g);
            }
            scene.selection.Clear();
            scene.MarkSceneStructureChanged();
            scene.selection.MarkSelectionChanged();
        }

        public override void Undo()
        {
            foreach (ItemGroup g in groups)
            {
                scene.Groups.Add(g);
            }
            scene.MarkSceneStructureChanged();
            scene.selection.MarkSelectionChanged();
        }
    }
}
