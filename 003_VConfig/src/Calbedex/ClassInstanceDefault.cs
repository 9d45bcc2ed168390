using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;

namespace Calbedex
{
	/// <summary>
	/// Base of class instances that are visuals of the scene (placed, hit, moved, rotated, scaled, snapped).
	/// Its class gives it the variables "Visible", "Level" and "Locked"; placement and geometry come from the
	/// derived classes (see ClassInstanceDefaultTransformed).
	/// </summary>
	public abstract class ClassInstanceDefault : ClassInstance, IVisual
	{
		protected List<Calbedex.Graphics3D.ISnapItem> snap_items = new List<Calbedex.Graphics3D.ISnapItem>();
		private VarInstanceBoolean _Visible = new VarInstanceBoolean(true);
		private VarInstanceBoolean _Locked = new VarInstanceBoolean(false);
		private VarInstanceFloat _Level = new VarInstanceFloat();
		private ItemGroup _ParentGroup;
		protected object sub_hit;
		protected bool deleted;

		public ClassInstanceDefault() : base() { }
		public ClassInstanceDefault(ItemClass item_class) : base(item_class) { }

		public override void LinkVariables()
		{
			base.LinkVariables();
			VarInstanceBoolean visible = Tools.FindVarInstance(Variables, "Visible") as VarInstanceBoolean;
			VarInstanceBoolean locked = Tools.FindVarInstance(Variables, "Locked") as VarInstanceBoolean;
			VarInstanceFloat level = Tools.FindVarInstance(Variables, "Level") as VarInstanceFloat;
			if (visible != null) _Visible = visible;
			if (locked != null) _Locked = locked;
			if (level != null) _Level = level;
		}

		/// <summary>
		/// A value of the instance changed: the scene it is placed in is rebuilt by its listeners.
		/// </summary>
		protected virtual void ValuesChanged(object sender, EventArgs ea)
		{
			ItemClass owner = ParentContainer as ItemClass;
			if (owner != null && owner.scene != null)
				owner.scene.MarkSceneStructureChanged();
		}

		[Browsable(false)]
		public VarInstanceBoolean Visible { get { return _Visible; } set { _Visible = value; } }
		[Browsable(false)]
		public VarInstanceBoolean Locked { get { return _Locked; } set { _Locked = value; } }
		[Browsable(false)]
		public VarInstanceFloat Level { get { return _Level; } set { _Level = value; } }

		[Browsable(false)]
		public ItemGroup ParentGroup
		{
			get { return _ParentGroup; }
			set
			{
				_ParentGroup = value;
				if (value != null)
					value.Register(this);
			}
		}

		public virtual bool Renderable()
		{
			return !deleted && Visible.Value && IsPlaced.Value;
		}

		public virtual void MouseUp(IVisualMouseUpEvent e)
		{
			if (e.scene != null && e.Button == System.Windows.Forms.MouseButtons.Left)
				e.scene.selection.Select(this);
		}

		public virtual void MouseDoubleClick(IVisualMouseUpEvent e)
		{
			if (e.scene != null)
				e.scene.selection.SelectList(Scene.SelectModule(e.scene, this));
		}

		public abstract bool MoveOnDrag { get; }

		public virtual string GroupingName
		{
			get { return item_class == null ? Name : item_class.Name; }
		}

		public virtual int VisualID
		{
			get { return item_class == null ? 0 : item_class.ImageID; }
		}

		public abstract void GetSelectPoints(ref List<Vector3> points);
		public abstract void InitMove(Vector3 ref_point);
		public abstract void MoveTo(Vector3 point, GridSnap gridsnap);
		public abstract void RotateInit();
		public abstract void Rotate(Quaternion rot_quat, Vector3 rotate_center);
		public abstract float GetRotationInPlane();
		public abstract void SetRotationInPlane(float angle);
		public abstract ScalingOptions ScalingAxes();
		public abstract ScalingOptions ScalingLock();
		public abstract Vector3 Scale { get; set; }
		public abstract Vector3 GetPosition();
		public abstract Vector3 GetRawPosition();
		public abstract Vector3 GetWCenter();
		public abstract float GetWRadius();
		public abstract AABBox GetLocalAABBox();
		public abstract bool TestHit(ref float dist, Vector3 RayDir, Vector3 RayOrig, bool MousePick, bool IgnoreTransparents);
		public abstract void RelinkAfterCopy(IVisual copy_of, Hashtable link_visuals);

		public virtual bool GetRotateStep(bool shift_pressed, out Vector3 rotate)
		{
			rotate = shift_pressed ? new Vector3(1, 1, 1) : new Vector3(15, 15, 15);
			return true;
		}

		public virtual bool SubTestHit(ref float dist, Vector3 RayDir, Vector3 RayOrig, int mouse_x, int mouse_y, out object sub_hit)
		{
			sub_hit = null;
			return TestHit(ref dist, RayDir, RayOrig, true, false);
		}

		public virtual void SetSubHit(object sub_hit)
		{
			this.sub_hit = sub_hit;
		}

		/// <summary>
		/// Drags the instance in the horizontal plane it stands on.
		/// </summary>
		public virtual void MouseDrag(Vector3 RayDir, Vector3 RayOrig, GridSnap gridsnap)
		{
			float y = GetPosition().Y;
			if (Math.Abs(RayDir.Y) < 1e-6f)
				return;
			float t = (y - RayOrig.Y) / RayDir.Y;
			if (t >= 0)
				MoveTo(RayOrig + RayDir * t, gridsnap);
		}

		/// <summary>
		/// The geometry of the visuals inside this instance.
		/// </summary>
		public virtual void ExtractGeometry(ref List<KeyValuePair<InstanceBase, Matrix>> list)
		{
			List<IVisual> inner = new List<IVisual>();
			foreach (VarInstance v in Variables)
				Tools.FindIVisualsAdd(v, ref inner);
			foreach (IVisual v in inner)
				if (v.Renderable())
					v.ExtractGeometry(ref list);
		}

		public virtual VConfigData.Graphics2D.Geometry2DNode GetGeometry2D()
		{
			return null; // no plan geometry of its own
		}

		public virtual void GetDependentVisuals(ref List<IVisual> dependent)
		{
			foreach (VarInstance v in Variables)
				Tools.FindIVisualsAdd(v, ref dependent);
		}

		public virtual GridSnap GetGridSnapOverride()
		{
			return null; // the scene's grid applies
		}

		public virtual void Delete()
		{
			deleted = true;
		}

		public virtual void Undelete()
		{
			deleted = false;
		}

		public virtual void GetSnapItems(List<Calbedex.Graphics3D.ISnapItem> items)
		{
			if (!Renderable())
				return;
			foreach (Calbedex.Graphics3D.ISnapItem item in snap_items)
				if (item != null)
					items.Add(item);
		}
	}
}
