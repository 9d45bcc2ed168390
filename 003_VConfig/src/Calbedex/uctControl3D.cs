/*
 * A control that hands rendering and input to an attached listener. BeginRender and EndRender wrap
 * the base calls with the listener's PreRender and PostRender when the listener also implements
 * IRenderer, and Render runs the render script first, falling back to the listener's own Render.
 * Mouse and drag events reach the listener only while Renderable is true and a listener is set,
 * while resize and parent changes keep the listener's Size in step with this control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Calbedex;
using Calbedex.Interfaces;


namespace Calbedex
{
	public class uctControl3D : RenderableControlBase
	{
		protected IFormsControl3DListener m_listener3d;
        /// <summary>
        /// Returns or sets the formscontrol3dlistener.
        /// </summary>
		public IFormsControl3DListener listener3d
		{
			get { return this.m_listener3d; }
			set 
			{
				// Copies the parent's size only when a parent exists; otherwise the size arrives
				// later from the resize or parent-change handlers.
				this.m_listener3d = value;
				if (value != null && this.Parent != null)
					this.m_listener3d.Size = Parent.Size;
			}
		}

		/// <summary>
        /// The render script run when rendering.
		/// </summary>        
        protected VConfigData.Render.RenderScript _renderscript = null;
        public VConfigData.Render.RenderScript RenderScript
        {
            get { return _renderscript; }
            set 
            { 
                _renderscript = value;
                // Assigning a script resets its Parameters to an empty string, so parameters must
                // be set after assignment.
                if (_renderscript!=null) _renderscript.Parameters = "";//default parameters
            }
        }

        /// Constructors ///

		public uctControl3D()
		{
			InitializeComponent();
            this.DragDrop += new DragEventHandler(uctControl3D_DragDrop);
			this.DragEnter += new DragEventHandler(uctControl3D_DragEnter);
			this.DragOver += new DragEventHandler(uctControl3D_DragOver);
			this.Resize += new EventHandler(uctControl3D_Resize);
			this.AllowDrop = true;
			this.ParentChanged += new EventHandler(uctControl3D_ParentChanged);
		}

        private void InitializeComponent()
        {
            this.AllowDrop = true;
            this.Name = "uctControl3D";
        }

		public void SetCallBackControl(IFormsControl3DListener in_listener3d)
		{
			// The setter may copy the parent's size, which the next line overwrites with this
			// control's size; a null argument throws there.
			listener3d = in_listener3d;
			listener3d.Size = this.Size;
		}

		public override void BeginRender()
		{
			// Base first, then PreRender; EndRender reverses this, so the listener's work nests
			// inside the base pair.
			base.BeginRender();
			var device_impl = listener3d as VConfig.Data.IRenderer;
			if (device_impl != null) device_impl.PreRender();
		}
		
		public override void EndRender()
		{
			var device_impl = listener3d as VConfig.Data.IRenderer;
			if (device_impl != null) device_impl.PostRender();
			base.EndRender();
		}
	
		public override void Render()
		{
            var device_impl = listener3d as VConfig.Data.IRenderer;
            if (device_impl != null)
            {
                // Without a script, or when Run returns false, the listener's Render draws; a
                // script returning true replaces it.
                if (RenderScript == null || !RenderScript.Run(device_impl))
                {
                    device_impl.Render();
                }
                
            }
		}
	
		#region Events
	    private void uctControl3D_DragOver (object sender, DragEventArgs e)
		{  
			if (Renderable && listener3d != null) 
			{
				listener3d.VOnDragOver(sender, e);
			}
		} 

		private void uctControl3D_DragEnter (object sender, DragEventArgs e)
		{
			if (Renderable && listener3d != null) 
			{
				listener3d.VOnDragEnter(sender, e);
			}
		}
        
		private void uctControl3D_DragDrop (object sender, DragEventArgs e)
		{
			if (Renderable && listener3d != null) 
			{
				listener3d.VOnDragDrop(sender, e);
			}
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			// The base method is not called, so this control's own MouseEnter event is not raised;
			// the mouse overrides below do the same.
			if (Renderable && listener3d != null) 
			{
				listener3d.VOnMouseEnter(this, e);
			}
		}

        public void VOnMouseWheel(MouseEventArgs mva)
        {
            // Lets outside code push a wheel event through the same Renderable and listener check.
            this.OnMouseWheel(mva);
        }
        
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			if (Renderable && listener3d != null) 
			{
			    listener3d.VOnMouseWheel(this, e);
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (Renderable && listener3d != null) 
			{
				listener3d.VOnMouseMove(this, e);
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (Renderable && listener3d != null) 
			{
				listener3d.VOnMouseDown(this, e);
			}	
		}

		protected override void OnDoubleClick(EventArgs e)
		{
			if (Renderable && listener3d != null) 
			{
				listener3d.VOnDoubleClick(this, e);
			}		
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (Renderable && listener3d != null) 
			{
				listener3d.VOnMouseUp(this, e);
			}
		}

		private void uctControl3D_Resize(object sender, EventArgs e)
		{
			if (listener3d != null) 
			{
				listener3d.Size = this.Size;
			}
		}
		private void uctControl3D_ParentChanged(object sender, EventArgs e)
		{
			if (this.Parent != null) 
			{
				// Setting Size may raise Resize, which updates the listener too; the next step
				// sets the same parent size on it again.
				this.Size = this.Parent.Size;
			}
			if (listener3d != null && this.Parent != null) 
			{
				listener3d.Size = this.Parent.Size;
			}
		}
		#endregion
	}
}
