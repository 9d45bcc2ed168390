using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;
using VConfigData;
using VConfigData.DXUtils;
using Calbedex.Interfaces;

namespace Calbedex
{
	/// <summary>
	/// The editor's 3D view of the current scene: draws it through ViewerCommon, selects by hit tests,
	/// orbits, pans and zooms its viewpoint, and places the classes and elements dropped from the tree.
	/// </summary>
	public class SceneView3D : RendererBase, IFormsControl3DListener, ISceneRenderer
	{
		public ItemViewPoint current = ItemViewPoint.VP_Reset(null);
		public GridSnap gridsnap = new GridSnap();
		public Vector3 hit_point;
		Control control;
		Point mouse_down_pos;
		MouseButtons mouse_down_button = MouseButtons.None;
		bool dragged;

		public SceneView3D(Control control)
		{
			this.control = control;
		}

		public override string Name { get; set; } = "Scene";
		public override Size Size { get; set; }

		float Aspect { get { return Size.Height > 0 ? (float)Size.Width / Size.Height : 1.0f; } }

		static IEnumerable<IRender> Renders
		{
			get
			{
				foreach (PluginRender r in DB.plugin_manager.plugin_renders)
					if (r is IRender)
						yield return (IRender)r;
			}
		}

		public static List<IVisual> GetVisuals(Scene scene)
		{
			List<IVisual> visuals = new List<IVisual>();
			if (scene != null)
				Tools.FindIVisuals(scene.GetVarInstances(), ref visuals);
			return visuals;
		}

		#region IRenderer

		public override void GetMatrices(out Matrix matview, out Matrix matproj)
		{
			matview = current.GetViewMatrix();
			matproj = current.GetProjectionMatrix(Aspect);
		}

		public override void PreRender()
		{
			DeviceHelper.ClearRenderTargets(new Color4(DB.OverrideClearColor ?? DB.ClearColor));
			current.view_frustum.SetView(current.EyePos.ToDouble3(), current.InterestPoint.ToDouble3(), current.WorldUp.ToDouble3());
			foreach (IRender r in Renders)
				r.PreRender(current.view_frustum, current.EyePos, false);
		}

		public override void PostRender()
		{
			foreach (IRender r in Renders)
				r.PostRender();
		}

		protected override void RenderImplementation(matrixpair mp)
		{
			Matrix view, proj;
			GetMatrices(out view, out proj);
			ViewFrustum vf = mp == null ? current.view_frustum : null;
			DB.SceneRenderer.View = mp == null ? view : mp.matview;
			DB.SceneRenderer.Projection = mp == null ? proj : mp.matproj;
			ViewerCommon.Instance.PrepareDraw();
			Scene scene = DB.CurrentScene;
			foreach (IVisual v in GetVisuals(scene))
			{
				ElementInstance ei = v as ElementInstance;
				if (ei == null || !ei.Renderable())
					continue;
				DB.SceneRenderer.World = Matrix.Identity;
				ViewerCommon.Instance.DrawElementInstance(ei, vf, DBGUI.highlight_selection && scene.selection.IsSelected(ei));
			}
			DB.SceneRenderer.World = Matrix.Identity;
			foreach (IRender r in Renders)
				r.Render(vf, current.EyePos, 0, 0, false);
		}

		#endregion

		#region ISceneRenderer

		public Selection selection
		{
			get { return DB.CurrentScene == null ? null : DB.CurrentScene.selection; }
		}

		public Mode mode
		{
			get { return DB.mode; }
			set { DB.mode = value; }
		}

		public List<IVisual> PlaceVisuals(VarInstance var, Vector3 point)
		{
			return PlaceVisuals(new List<VarInstance> { var }, point);
		}

		/// <summary>
		/// Moves the visuals of the instances to the point, keeping their places to each other.
		/// </summary>
		public List<IVisual> PlaceVisuals(List<VarInstance> vars, Vector3 hit_point_snap)
		{
			List<IVisual> visuals = new List<IVisual>();
			Tools.FindIVisuals(vars, ref visuals);
			if (visuals.Count == 0)
				return visuals;
			Vector3 reference = visuals[0].GetPosition();
			foreach (IVisual v in visuals)
			{
				v.InitMove(reference);
				v.MoveTo(hit_point_snap, gridsnap);
			}
			return visuals;
		}

		#endregion

		#region Picking

		void GetRay(int x, int y, out Vector3 dir, out Vector3 orig)
		{
			Matrix view, proj;
			GetMatrices(out view, out proj);
			ViewerCommon.GetPickRay(x, y, Math.Max(1, Size.Width), Math.Max(1, Size.Height), proj, view, Matrix.Identity, out dir, out orig);
		}

		/// <summary>
		/// The nearest visual of the current scene under the point, and the point hit (on the visual, else on the work level).
		/// </summary>
		public IVisual Pick(int x, int y, out Vector3 point)
		{
			Vector3 dir, orig;
			GetRay(x, y, out dir, out orig);
			IVisual hit = null;
			float best = DB.BIG;
			foreach (IVisual v in GetVisuals(DB.CurrentScene))
			{
				float dist = DB.BIG;
				if (v.TestHit(ref dist, dir, orig, true, false) && dist < best)
				{
					best = dist;
					hit = v;
				}
			}
			float level = DB.CurrentScene == null ? 0 : DB.CurrentScene.work_level;
			if (hit == null && Math.Abs(dir.Y) > 1e-6f && (level - orig.Y) / dir.Y > 0)
				best = (level - orig.Y) / dir.Y;
			point = orig + dir * (hit == null && best >= DB.BIG ? 0 : best);
			return hit;
		}

		#endregion

		#region IBasicControl3DListener

		public void On6DOFInput(object sender, Vector3 rotation, Vector3 translation)
		{
			current.Angle += rotation.Y;
			current.ViewAngle = Math.Max(-1.55f, Math.Min(1.55f, current.ViewAngle + rotation.X));
			current.InterestPoint += translation;
		}

		public void ResetView()
		{
			current.Assign(ItemViewPoint.VP_Reset(null));
		}

		public void SetCurrentFromViewPoint(ItemViewPoint vp)
		{
			current.Assign(vp);
		}

		public void SetCurrentFromViewPointSmooth(ItemViewPoint vp, float transitiontime)
		{
			current.Assign(vp);
		}

		public void GetCurrentViewPoint(ItemViewPoint vp)
		{
			vp.Assign(current);
		}

		#endregion

		#region IFormsControl3DListener

		public void VOnMouseClick(object sender, MouseEventArgs e)
		{
			Scene scene = DB.CurrentScene;
			if (scene == null || e.Button != MouseButtons.Left)
				return;
			IVisual hit = Pick(e.X, e.Y, out hit_point);
			if (hit == null)
				scene.selection.Clear();
			else
			{
				scene.selection.Select(hit);
				hit.MouseUp(new IVisualMouseUpEvent(control, e.Button, e.X, e.Y, hit, null, scene));
			}
			scene.selection.LazyCallWaitingEvents();
		}

		public void VOnDoubleClick(object sender, EventArgs e)
		{
			current.ZoomAll(GetVisuals(DB.CurrentScene), Aspect);
		}

		public void VOnMouseEnter(object sender, EventArgs e)
		{
			control.Focus();
		}

		public void VOnMouseDown(object sender, MouseEventArgs e)
		{
			mouse_down_pos = e.Location;
			mouse_down_button = e.Button;
			dragged = false;
		}

		/// <summary>
		/// Left drag orbits around the interest point, right or middle drag pans.
		/// </summary>
		public void VOnMouseMove(object sender, MouseEventArgs e)
		{
			if (mouse_down_button == MouseButtons.None)
				return;
			int dx = e.X - mouse_down_pos.X, dy = e.Y - mouse_down_pos.Y;
			if (!dragged && Math.Abs(dx) + Math.Abs(dy) < 4)
				return;
			dragged = true;
			if (mouse_down_button == MouseButtons.Left)
				On6DOFInput(this, new Vector3(dy * 0.01f, -dx * 0.01f, 0), Vector3.Zero);
			else
			{
				float k = current.Distance * 0.002f;
				On6DOFInput(this, Vector3.Zero, current.GetRealRight() * (-dx * k) + current.GetRealUp() * (dy * k));
			}
			mouse_down_pos = e.Location;
			DB.LastViewPointChange = DateTime.Now.Ticks;
		}

		public void VOnMouseUp(object sender, MouseEventArgs e)
		{
			if (!dragged)
				VOnMouseClick(sender, e);
			mouse_down_button = MouseButtons.None;
			dragged = false;
		}

		public void VOnMouseWheel(object sender, MouseEventArgs e)
		{
			current.Distance = Math.Max(current.GetMinDistance(), current.Distance * (e.Delta > 0 ? 0.9f : 1.1f));
		}

		static object DraggedItem(DragEventArgs e)
		{
			TreeNode tn = e.Data.GetData(typeof(TreeNode)) as TreeNode;
			if (tn != null && (tn.Tag is ItemClassProxy || tn.Tag is ItemElement))
				return tn.Tag;
			return null;
		}

		/// <summary>
		/// A class or element dropped from the tree is created at the point under the mouse.
		/// </summary>
		public void VOnDragDrop(object sender, DragEventArgs e)
		{
			object item = DraggedItem(e);
			Scene scene = DB.CurrentScene;
			if (item == null || scene == null)
				return;
			Point p = control.PointToClient(new Point(e.X, e.Y));
			Pick(p.X, p.Y, out hit_point);
			Create(item, hit_point);
			control.Focus();
		}

		public void Create(object item, Vector3 point)
		{
			Scene scene = DB.CurrentScene;
			if (item is ItemClassProxy)
				UndoRedo.AddAndExecuteCommand(new CreateClass(scene, this, new ItemClassInitializer((ItemClassProxy)item, "", ""), scene.item_class, point));
			else
			{
				ItemElement element = (ItemElement)item;
				ClassInstance ci = DB.model.GetClass("RootClass").CreateInstance();
				ci.Name = element.Name;
				element.CreateInstance(ci);
				UndoRedo.AddAndExecuteCommand(new CreateClass(scene, this, ci, scene.item_class, point));
			}
			scene.selection.LazyCallWaitingEvents();
		}

		public void VOnDragEnter(object sender, DragEventArgs e)
		{
			e.Effect = DraggedItem(e) != null && DB.CurrentScene != null ? DragDropEffects.Copy : DragDropEffects.None;
		}

		public void VOnDragOver(object sender, DragEventArgs e)
		{
			VOnDragEnter(sender, e);
		}

		public void VOnEnter(object sender, EventArgs e)
		{
			DB.CurrentSceneRender = this;
			DB.Current3dListener = this;
		}

		public void VOnLeave(object sender, EventArgs e)
		{
			mouse_down_button = MouseButtons.None;
		}

		#endregion
	}
}
