/*
 * An undoable scene command that adds a class instance to a parent container at a given point. The
 * instance is either built from an initializer or passed in ready-made. Both constructors raise
 * every visual found inside it by the point's Y. Do places the visuals, attaches the instance,
 * prepares class plugins, executes it and selects its visuals; Undo detaches it and restores the
 * earlier selection.
 */
using System.Collections.Generic;
using SlimDX;

namespace VConfig.Data
{
	public class CreateClass : CommandScene
	{
        Vector3 point;
        ISceneRenderer scene_render;
        IVarContainer parent_container;
        ClassInstance created_instance;
        /// <summary>
        /// Starts empty; Do replaces it with the selection held before placement, which Undo
        /// restores.
        /// </summary>
        List<IVisual> prev_selection = new List<IVisual>();

        public CreateClass(Scene scene,  ISceneRenderer scene_render, ItemClassInitializer item_class_initializer, IVarContainer parent_container, Vector3 point)
            : base(scene)
        {
            this.scene_render = scene_render;
            this.parent_container = parent_container;
            this.point = point;

            // The instance is created from the initializer's class, initialized by it, then given
            // its GUI name.
            created_instance = item_class_initializer.ICP.GetClass().CreateInstance();
            item_class_initializer.InitializeClass(created_instance);
            created_instance.Name = item_class_initializer.GUIName;


            System.Collections.Generic.List<IVisual> vchanged = new System.Collections.Generic.List<IVisual>();

            Tools.FindIVisuals(created_instance, ref vchanged);
            // Each visual's Level is raised by point.Y, e.g. a level of 2 with point.Y of 5
            // becomes 7; this runs once, at construction, so repeated Do calls do not shift it
            // again.
            foreach (IVisual v in vchanged)
            {
                v.Level.Value += point.Y;
            }
        }

        public CreateClass(Scene scene, ISceneRenderer scene_render, 
            ClassInstance class_instance, IVarContainer parent_container, Vector3 point)
            : base(scene)
        {
            this.scene_render = scene_render;
            this.parent_container = parent_container;
            this.point = point;

            created_instance = class_instance;

            System.Collections.Generic.List<IVisual> vchanged = new System.Collections.Generic.List<IVisual>();

            Tools.FindIVisuals(created_instance, ref vchanged);
            foreach (IVisual v in vchanged)
            {
                v.Level.Value += point.Y;
            }
        }

        public override void Do()
        {
            // Captured before the new visuals are placed and selected.
            prev_selection = scene_render.selection.GetSelection();


            System.Collections.Generic.List<IVisual> ivs = scene_render.PlaceVisuals(created_instance, point);

            created_instance.ParentContainer = parent_container;

            foreach (PluginClass plugin in DB.plugin_manager.class_plugins)
            {
                plugin.PreparePlugin();
            }

            scene.Execute(created_instance);
            scene.ExecuteGlobals();

            scene.selection.SelectList(ivs);
        }

        public override void Undo()
        {
            // Logging of variable instances is switched off while detaching and restored
            // afterwards to its earlier value, not forced on.
            bool undo_log_var_instances = UndoRedo.LogVarInstances;
            UndoRedo.LogVarInstances = false;

            // The instance object itself is kept, so a later Do can attach it again.
            created_instance.ParentContainer = null;

            scene.ExecuteGlobals();

            scene.selection.SelectList(prev_selection);

            UndoRedo.LogVarInstances = undo_log_var_instances;
        }
	}
}
