/*
 * Undoable split of a module: it takes the module of the selection's current visual and collects
 * the distinct ClassInstances in it. Do moves each instance to scene.item_class and detaches the
 * module itself, logging every old parent so that Undo can restore them in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace VConfig.Data
{
	public class SplitCommand : Command
	{
		Scene scene;
		List<IVisual> vis;
		List<ClassInstance> lci;
		ClassInstance module;

		ArrayList al_undo_key = new ArrayList();
		ArrayList al_undo_value = new ArrayList();

		public SplitCommand(Scene scene)
			: base()
		{
			this.scene = scene;
			vis = Scene.SelectModule(scene, scene.selection.GetCurrent());
			lci = GetClassInstances(vis);
			module = GetClassInstanceModule(scene.selection.GetCurrent());
		}

		public static bool CanSplitSelection(Scene scene)
		{
			List<IVisual> vis = Scene.SelectModule(scene, scene.selection.GetCurrent());
			List<ClassInstance> lci = GetClassInstances(vis);
			if (lci.Count <= 1)
				return false;
			else return true;
		}

		public override void Do()
		{
			// Only a single instance stops Do; with any other count the module is still detached.
			if (lci.Count == 1)
				return;
			foreach (ClassInstance ci in lci)
			{
				al_undo_key.Add(ci);
				al_undo_value.Add(ci.ParentContainer);
				ci.ParentContainer = scene.item_class;
			}
			al_undo_key.Add(module);
			al_undo_value.Add(module.ParentContainer);
			module.ParentContainer = null;
		}

		public override void Undo()
		{
			for (int i = al_undo_key.Count - 1; i >= 0;i-- )
			{
				ClassInstance ci = al_undo_key[i] as ClassInstance;
				IVarContainer pc = al_undo_value[i] as IVarContainer;
				// Entries flagged is_clone are first removed from the parent they have now, then
				// the logged parent is restored.
				if (ci.is_clone)
				{
					ci.ParentContainer.RemoveVariable(ci);
				}
				ci.ParentContainer = pc;
			}
			al_undo_key.Clear();
			al_undo_value.Clear();
		}

		private static ClassInstance IVisual2ClassInstance(IVisual vis)
		{
			// A ClassInstance maps to itself, and an ElementInstance maps to its parent when that
			// parent is a ClassInstance; anything else yields null and is left out.
			if (vis is ClassInstance)
				return vis as ClassInstance;
			if (vis is ElementInstance)
			{
				ElementInstance ei = vis as ElementInstance;
				if (ei.ParentContainer is ClassInstance)
					return ei.ParentContainer as ClassInstance;
			}
			return null;
		}

		private static List<ClassInstance> GetClassInstances(List<IVisual> vis)
		{
			// Hashtable keys remove duplicates, so elements of one instance count once; the list
			// order is not the selection order.
			Hashtable ht = new Hashtable();
			foreach (IVisual v in vis)
			{
				ClassInstance ci = IVisual2ClassInstance(v);
				if (ci != null)
				{
					ht[ci] = ci;
				}
			}

			List<ClassInstance> lci = new List<ClassInstance>();
			foreach (ClassInstance ci in ht.Keys)
			{
				lci.Add(ci);
			}

			return lci;
		}

		private static ClassInstance GetClassInstanceModule(IVisual v)
		{
			VarInstance vi = v as VarInstance;
			// Climbs until the parent is an ItemClass and returns that top variable as a
			// ClassInstance, or null if it is another kind.
			while (!(vi.ParentContainer is ItemClass))
				vi = vi.ParentContainer as VarInstance;
			return vi as ClassInstance;
		}
	}
}
