/*
 * Input contracts for a 3D view. The basic listener takes six-degree-of-freedom input as rotation
 * and translation vectors and holds a view size. It can reset the view, jump to an ItemViewPoint,
 * or move to one smoothly over a transition time. The Forms listener adds handlers with the
 * Windows Forms signatures for mouse, drag-and-drop and focus events.
 */
using System;
using SlimDX;
using System.Windows.Forms;

namespace Calbedex.Interfaces
{
	public interface IBasicControl3DListener
	{
		void On6DOFInput(object sender, Vector3 rotation, Vector3 translation);
		System.Drawing.Size Size { get; set; }
		void ResetView();
		void SetCurrentFromViewPoint(VConfig.Data.ItemViewPoint vp);
		void SetCurrentFromViewPointSmooth(VConfig.Data.ItemViewPoint vp, float transitiontime);
		/// <summary>
		/// Takes an ItemViewPoint supplied by the caller instead of returning one.
		/// </summary>
		void GetCurrentViewPoint(VConfig.Data.ItemViewPoint vp);
	}
	
	public interface IFormsControl3DListener : IBasicControl3DListener
	{
		void VOnMouseClick(object sender, MouseEventArgs e);
		void VOnDoubleClick(object sender, EventArgs e);
		void VOnMouseEnter(object sender, EventArgs e);
		void VOnMouseMove(object sender, MouseEventArgs e);
		void VOnMouseDown(object sender, MouseEventArgs e);
		void VOnMouseUp(object sender, MouseEventArgs e);
		void VOnMouseWheel(object sender, MouseEventArgs e);
		void VOnDragDrop(object sender, DragEventArgs e);
		void VOnDragEnter(object sender, DragEventArgs e);
		void VOnDragOver(object sender, DragEventArgs e);
		void VOnEnter(object sender, EventArgs e);
		void VOnLeave(object sender, EventArgs e);
	}
} // namespace Calbedex.Interfaces
