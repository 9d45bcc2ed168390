/*
 * Keeps an ordered list of selected visuals whose last entry is the current one, and defers change
 * notification. Mutators only set a flag; LazyCallWaitingEvents raises SelectionChanged once, with
 * a null sender, then clears it. Selecting a grouped visual also selects its group's other
 * visuals.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using VConfig.Graphics3D;

namespace VConfig.Data
{
	public class Selection
	{
		private List<IVisual> selected = new List<IVisual>();

		bool _mark_selection_changed = false;
		public bool mark_selection_changed
		{
			set
			{
				_mark_selection_changed = value;
			}
			get
			{
				return _mark_selection_changed;
			}
		}

		public void MarkSelectionChanged()
		{
			mark_selection_changed = true;
		}

		public event EventHandler SelectionChanged;

		public void LazyCallWaitingEvents()
		{
			if ( mark_selection_changed )
			{
				if ( SelectionChanged != null )
					SelectionChanged( null, new EventArgs() );
				mark_selection_changed = false;
			}
		}

		private void AddRestOfGroup( IVisual vis )
		{
			if ( vis.ParentGroup != null )
			{
				List<IVisual> visuals = vis.ParentGroup.GetIVisuals();
				foreach ( IVisual childvis in visuals )
				{
					if ( !selected.Contains( childvis ) && childvis != vis )
						selected.Add( childvis );
				}
			}
		}

		/// <summary>
		/// A visual already selected is only moved to the end to become current, with no change
		/// flagged. Otherwise the selection is replaced by the visual's group mates followed by the
		/// visual itself.
		/// </summary>
		public void Select( IVisual var )
		{
			if ( !selected.Contains( var ) )
				MarkSelectionChanged();

			if ( selected.Contains( var ) )
			{
				selected.Remove( var );
				selected.Add( var );
				return;
			}

			selected.Clear();

			AddRestOfGroup( var );
			selected.Add( var );
		}

		public void SelectAdd( IVisual var )
		{
			if ( !selected.Contains( var ) )
			{
				AddRestOfGroup( var );
				selected.Add( var );
				MarkSelectionChanged();
			}
		}

		public void Clear()
		{
			if ( selected.Count != 0 )
			{
				selected.Clear();
				MarkSelectionChanged();
			}
		}

		public int Count
		{
			get { return selected.Count; }
		}

		public void SelectListAdd( List<IVisual> visuals )
		{
			foreach ( IVisual vis in visuals )
				SelectAdd( vis );
		}
		public void SelectList( List<IVisual> visuals )
		{
			Clear();
			SelectListAdd( visuals );
		}

		/// <summary>
		/// Unlike SelectAdd, toggling adds or removes only this visual, never its group mates.
		/// </summary>
		public void SelectToggle( IVisual var )
		{
			if ( selected.Contains( var ) )
				selected.Remove( var );
			else
				selected.Add( var );

			MarkSelectionChanged();
		}

		public void Remove( IVisual var )
		{
			// A change is flagged even when the visual was not selected.
			selected.Remove( var );
			MarkSelectionChanged();
		}

		public bool IsSelected( IVisual var )
		{
			foreach ( IVisual v in selected )
				if ( ( var ) == ( v ) )
					return true;

			return false;
		}

		public List<IVisual> GetSelection()
		{
			// Returns a copy, so callers may modify it without touching the selection.
			return new List<IVisual>( selected );
		}

		public IVisual GetCurrent()
		{
			if ( selected.Count == 0 )
				return null;

			return selected[selected.Count - 1];
		}

		public void SelectionChangedInvoke()
		{
			MarkSelectionChanged();
		}
	}
}
