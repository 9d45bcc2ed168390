/*
 * Undoable command that puts a fixed set of visuals into one new ItemGroup. Do fills the group and
 * adds it to scene.Groups, and Undo deletes it and takes it out again. Both flag the scene
 * structure and the selection as changed.
 */
using System.Collections.Generic;

namespace VConfig.Data
{
    public class CommandGroup : CommandScene
    {
        public ItemGroup group;
        List<IVisual> ivisuals;

        public CommandGroup(Scene in_scene, List<IVisual> in_ivisuals)
            : base(in_scene)
        {
            // Copying the list keeps later edits to the caller's list, such as the live selection,
            // out of what Do groups.
            ivisuals = new List<IVisual>();
            ivisuals.AddRange(in_ivisuals);
            group = new ItemGroup(in_scene);
        }

        public override void Do()
        {
            group.AddIVisuals(ivisuals);
            scene.Groups.Add(group);
            scene.MarkSceneStructureChanged();
            scene.selection.MarkSelectionChanged();
        }

        public override void Undo()
        {
            group.Delete();
            scene.Groups.Remove(group);
            scene.MarkSceneStructureChanged();
            scene.selection.MarkSelectionChanged();
        }
    }
}
