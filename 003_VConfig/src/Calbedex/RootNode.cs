/*
 * A tree node holding text, an image, a context menu, toolbar buttons and a default scene view
 * control, raising events when children are added or removed and when its text or highlight
 * changes. Selection is coordinated across all nodes through the static ClearSelection event: each
 * node that becomes selected subscribes its handler, and raising the event deselects every
 * subscriber, so selecting one node deselects the rest. GetSelectedNode and GetSelectedNodes
 * search the children recursively.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;

using Calbedex.Shared;

namespace Calbedex
{
    public class RootNode
    {
        public event RootNodeEventHandler ChildAdded;
        public event RootNodeEventHandler ChildRemoved;
        public event RootNodeEventHandler TextChanged;
        public event RootNodeEventHandler HighlightedChanged;
        
        private bool _Highlighted = false;

		Bitmap _Image = null;
		
        public int ImageIndex;
        public VConfig.Data.BaseSceneViewControl DefaultControl = null;
        
        public ContextMenu Right_Click_Menu = null;

		public delegate void RenameDelegate(RootNode node);
        public event RenameDelegate Rename;

        public void RequestRename()
        {
            // Does no renaming itself; it only raises Rename with this node, so subscribers carry
            // out the rename.
            Rename?.Invoke(this);
        }

        ArrayList _Children = new ArrayList();
        string _Text = "";
        public RootNode(string Text, int image_index, VConfig.Data.BaseSceneViewControl DefaultControl, ContextMenu Right_Click_Menu)
		{
			this.DefaultControl = DefaultControl;
			this.Text = Text;            

            this.Right_Click_Menu = Right_Click_Menu;
            this.ImageIndex = image_index;
        }

        public bool Highlighted
        {
            get { return this._Highlighted; }
            // Raises HighlightedChanged on every assignment, even when the value is unchanged, and
            // passes null event args.
            set
            {
                this._Highlighted = value;
                this.OnHighlightedChanged();
            }
        }

        protected void OnHighlightedChanged()
        {
            HighlightedChanged?.Invoke(this, null);
        }

        public ArrayList ToolBarButtons = new ArrayList();
        public ImageList ToolBarImageList = new ImageList();
        public event System.Windows.Forms.ToolBarButtonClickEventHandler ToolBarButtonClicked;
        
        public void OnToolBarButtonClicked(object sender, ToolBarButtonClickEventArgs e)
        {
            ToolBarButtonClicked?.Invoke(sender, e);
        }

        /// <summary>
        /// Compares direct children first, then recurses into each child in order, so a direct
        /// child with this text wins over a deeper match; this node's own text is never compared.
        /// </summary>
        public RootNode FindChildNode(string Text)
        {
            foreach (RootNode rn in this._Children)
            {
                if (rn.Text == Text)
                    return rn;
            }
            foreach (RootNode rn in this._Children)
            {
                RootNode rn2 = rn.FindChildNode(Text);
                if (rn2 != null)
                    return rn2;
            }
            // fail: return null
            return null;
        }

        public void AddChildNode(RootNode child)
        {         
            this._Children.Add(child);
            ChildAdded?.Invoke(this, new RootNodeEventArgs(child));
        }

        public void RemoveChildNode(RootNode child)
        {
            // Removes only the first occurrence, and ChildRemoved is raised even when the child
            // was not in the list.
            _Children.Remove(child);
            ChildRemoved?.Invoke(this, new RootNodeEventArgs(child));
        }

        public RootNode[] GetChildren()
        {
            return ((RootNode[])_Children.ToArray(typeof(RootNode)));
        }

        public Bitmap Image
        {
            get { return _Image; }
            set { _Image = value; }
        }

        public string Text
        {
            get { return this._Text; }
            set
            {
                this._Text = value;
                this.OnTextChanged();
            }
        }

        protected void OnTextChanged()
        {
            if (TextChanged != null)
                TextChanged(this, new RootNodeEventArgs(this));
        }

        /// <summary>
        /// Static, so one invocation list is shared by every RootNode; each selected node stays
        /// subscribed until it is deselected.
        /// </summary>
        protected static event EventHandler ClearSelection;
        public event EventHandler SelectedChanged;

        public bool Selected
        {
            get { return _Selected; }
            set
            {
				// Selecting clears every node first, this one included, so setting true on an
				// already selected node deselects it and then selects it again, raising
				// SelectedChanged twice. Setting false deselects only this node.
				if (value)
					OnClearSelection();
				if (_Selected != value)
				{
					this._Selected = value;
					if (value)
						ClearSelection += RootNode_ClearSelection;
					else
						ClearSelection -= RootNode_ClearSelection;
					OnSelectedChanged();
				}
            }
        }

        protected void OnSelectedChanged()
        {
            if (SelectedChanged != null)
                SelectedChanged(this, new EventArgs());
        }

		protected static void OnClearSelection()
		{
			if (ClearSelection != null)
				ClearSelection(null, new EventArgs());
		}

        public static void SetSelection(RootNode[] nodes_to_select)
        {
            // Clears all nodes once, then selects each listed node; a node listed twice is skipped
            // the second time because it is already selected, so it subscribes once, and an empty
            // array just clears the selection.
            OnClearSelection();
			foreach (RootNode node in nodes_to_select)
            {
				if (!node._Selected)
				{
					node._Selected = true;
					ClearSelection += node.RootNode_ClearSelection;
					node.OnSelectedChanged();
				}
            }
        }

		/// <summary>
		/// Unsubscribing while ClearSelection is being raised is allowed, because the running
		/// invocation uses the subscriber list as it was when raised.
		/// </summary>
		private void RootNode_ClearSelection(object sender, EventArgs e)
		{
			if (_Selected)
			{
				this._Selected = false;
				ClearSelection -= RootNode_ClearSelection;
				OnSelectedChanged();
			}
		}

		private bool _Selected = false;

		/// <summary>
		/// As in FindChildNode, direct children are checked before recursing and this node itself
		/// is not checked; the first selected node found is returned, or null.
		/// </summary>
		public RootNode GetSelectedNode()
		{
			RootNode[] children = GetChildren();
			foreach (RootNode child in children) 
			{
				if (child.Selected)
					return child;
			}
			foreach (RootNode child in children) 
			{
				var n = child.GetSelectedNode();
				if (n != null)
					return n;
			}

			return null;
		}

		/// <summary>
		/// Collects the root and its descendants in depth-first pre-order, parent before children.
		/// </summary>
		public static System.Collections.Generic.List<RootNode> GetSelectedNodes(RootNode root)
		{
			System.Collections.Generic.List<RootNode> nodes = new System.Collections.Generic.List<RootNode>();
			if (root.Selected)
				nodes.Add(root);

			var children = root.GetChildren();
			foreach (var child in children)
			{
				nodes.AddRange(GetSelectedNodes(child));
			}

			return nodes;
		}

		public static System.Collections.Generic.List<RootNode> GetSelectedNodes(System.Collections.Generic.List<RootNode> nodes_to_search)
		{
			System.Collections.Generic.List<RootNode> nodes = new System.Collections.Generic.List<RootNode>();

			foreach (var root_node in nodes_to_search)
				nodes.AddRange(GetSelectedNodes(root_node));

			return nodes;
		}
    }
}
