/*
 * Static entry points behind the delete, group and ungroup actions on the current selection.
 * Deleting may first ask the user, through a dialog, whether a module should be split or removed
 * whole, and then records the split and the delete as one undo macro. Grouping and ungrouping wrap
 * CommandGroup and CommandUnGroup in macros as well. The Can* checks report whether the matching
 * action applies to the present selection.
 */
using System;
using System.Collections.Generic;

namespace VConfig.Data
{
    public class CommandTools
    {
        public static void DeleteSelection(Scene scene)
        {
            bool canDelete = true;
            bool splitModule = false;
            // Rendering stays off while the dialog is up and the scene is edited, and is turned
            // back on at the end even when the user cancels.
            DB.SuspendRendering();
            if (IsPartOfModule(scene.selection.GetSelection()))
            {
                Calbedex.frmDeleteSplitModule frm = new Calbedex.frmDeleteSplitModule();
                frm.ShowDialog();
                if (frm.result == Calbedex.DeleteSplitModuleResult.Cancel)
                {
                    canDelete = false;
                }
                else if (frm.result == Calbedex.DeleteSplitModuleResult.SplitModule)
                {
                    splitModule = true;
                }
                else if (frm.result == Calbedex.DeleteSplitModuleResult.DeleteModule)
                {
                    canDelete = true;
                }
            }

            if (canDelete)
            {
                UndoRedo.BeginMacro();
                if (splitModule)
                {
                    // The split runs before the delete inside the same macro, so one undo step
                    // restores both.
                    UndoRedo.AddAndExecuteCommand(new SplitCommand(scene));
                }
                // The selection is read again here, after any split has moved parents.
                UndoRedo.AddAndExecuteCommand(new DeleteListIVisual(scene, scene.selection.GetSelection()));
                scene.ExecuteGlobals();
                scene.selection.Clear();
                scene.selection.LazyCallWaitingEvents();
                UndoRedo.EndMacro();
            }
            DB.ResumeRendering();
        }


        /// <summary>
        /// Returns true as soon as one visual sits directly inside a ClassInstance or ObjectList;
        /// for an ElementInstance its parent container is tested instead. Containers that are an
        /// ItemClass are skipped, and an empty list gives false.
        /// </summary>
        private static bool IsPartOfModule(List<IVisual> visuals)
        {
            foreach (IVisual v in visuals)
            {
                IVarContainer vc = v;
                if (v is ElementInstance)
                    vc = v.ParentContainer;
                if (!(vc is ItemClass))
                {
                    if (((VarInstance)vc).ParentContainer is ClassInstance || ((VarInstance)vc).ParentContainer is ObjectList)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Needs at least two selected visuals that either span more than one top group or include
        /// an ungrouped one; a single visual never qualifies.
        /// </summary>
        public static bool CanGroupSelection(Scene scene)
        {
            List<IVisual> vis = scene.selection.GetSelection();
            if (vis.Count == 0)
                return false;

            if (vis.Count > 1)
            {
                if (ItemGroup.FindTopGroups(vis).Count > 1 ||
                    ItemGroup.HasUnGrouped(vis))
                    return true;
            }

            return false;
    
        }

        public static void GroupSelection(Scene scene)
        {
            if (scene.selection.Count <= 1)
                return;
            UndoRedo.BeginMacro();
            UndoRedo.AddAndExecuteCommand(new CommandGroup(scene, scene.selection.GetSelection()));
            UndoRedo.EndMacro();
        }

        public static bool CanUnGroupSelection(Scene scene)
        {
            if (scene.selection.Count == 0)
                return false;

            // Only the current item is checked, so the answer depends on which selected visual is
            // current, not on the whole selection.
            if (scene.selection.GetCurrent().ParentGroup != null)
                return true;
           
            return false;
        }

        public static void UnGroupSelection(Scene scene)
        {
            UndoRedo.BeginMacro();
            List<ItemGroup> groups_to_remove = ItemGroup.FindTopGroups(scene.selection.GetSelection());
            UndoRedo.AddAndExecuteCommand(new CommandUnGroup(scene, groups_to_remove));
            UndoRedo.EndMacro();
        }
    }
}
