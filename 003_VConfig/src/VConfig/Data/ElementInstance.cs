using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using SlimDX;
using VConfig.Graphics3D;
using Calbedex.Graphics3D;

namespace VConfig.Data
{
	/// <summary>
	/// An element (imported 3D file) placed in a class or scene: its own copy of the element's scene graph,
	/// placed by its Transform; Level is the height it stands on.
	/// </summary>
	public class ElementInstance : VarInstanceComplexType, IVisual
	{
		private ItemElement item_element;
		public InstanceBase scene_instance_root;
		public int render_id;
		public Matrix world_transformation = Matrix.Identity;
		public bool show_bounding_box;

		private VarInstanceBoolean _IsPlaced, _Visible, _Locked;
		private VarInstanceFloat _Level;
		private Transform _transform;
		private ItemGroup _ParentGroup;
		private object sub_hit;
		private bool deleted;
		private Vector3 offset, raw_position;
		private Matrix matrix_init = Matrix.Identity;
		private float plane_angle;

		public ElementInstance() { }

		public ElementInstance(ItemElement item_element)
		{
			this.item_element = item_element;
			OnSceneGraphChanged(item_element, new EventArgs());
		}

		public override string SimpleTypeName
		{
			get { return "Element"; }
		}

		[Browsable(false)]
		public ItemElement Item_Element
		{
			get { return item_element; }
		}

		[Browsable(false)]
		public VarInstanceBoolean IsPlaced { get { return _IsPlaced; } set { _IsPlaced = value; } }
		public VarInstanceBoolean Visible { get { return _Visible; } set { _Visible = value; } }
		public VarInstanceBoolean Locked { get { return _Locked; } set { _Locked = value; } }
		public VarInstanceFloat Level
		{
			get { return _Level; }
			set
			{
				if (_Level != null)
					_Level.ValueChanged -= Level_ValueChanged;
				_Level = value;
				if (_Level != null)
					_Level.ValueChanged += Level_ValueChanged;
			}
		}

		[Browsable(false)]
		public Transform transform { get { return _transform; } set { _transform = value; } }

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

		void Level_ValueChanged(object sender, EventArgs e)
		{
			if (_transform != null)
				_transform.Translate.Y = (float)_Level.Value;
		}

		public override void LinkVariables()
		{
			base.LinkVariables();
			IsPlaced = Tools.FindVarInstance(Variables, "is_placed") as VarInstanceBoolean;
			Visible = Tools.FindVarInstance(Variables, "visible") as VarInstanceBoolean;
			Locked = Tools.FindVarInstance(Variables, "locked") as VarInstanceBoolean;
			Level = Tools.FindVarInstance(Variables, "level") as VarInstanceFloat;
			transform = Tools.FindVarInstance(Variables, "Transform") as Transform;
		}

		/// <summary>
		/// The element's scene graph changed (loaded, reloaded): take a new copy of it.
		/// </summary>
		public void OnSceneGraphChanged(object sender, EventArgs e)
		{
			scene_instance_root = (item_element == null || item_element.scene_root == null) ? null : (InstanceBase)item_element.scene_root.Clone();
			SetParent(scene_instance_root);
		}

		private void SetParent(InstanceBase ib)
		{
			if (ib == null)
				return;
			ib.ParentElementInstance = this;
			foreach (InstanceBase child in ib.Children)
				SetParent(child);
		}

		public override object Clone()
		{
			ElementInstance ei = (ElementInstance)base.Clone();
			ei.item_element = item_element;
			if (item_element != null)
				item_element.SceneGraphChanged += new EventHandler(ei.OnSceneGraphChanged);
			ei.OnSceneGraphChanged(item_element, new EventArgs());
			return ei;
		}

		public override void Dispose()
		{
			if (item_element != null)
				item_element.SceneGraphChanged -= new EventHandler(OnSceneGraphChanged);
			base.Dispose();
			scene_instance_root = null;
		}

		public override void Save(XmlWriter writer)
		{
			WriteBasicAttributes(writer);
			writer.WriteAttributeString("item_element", item_element == null ? "" : item_element.Name);
			writer.WriteAttributeString("item_element_element_id", item_element == null ? "" : item_element.element_id.ToString());
			foreach (VarInstance vi in Variables)
				SaveSingleVarInstance(vi, writer);
		}

		public override void Load(XmlNode node)
		{
			LoadBasicAttributes(node);
			foreach (VarInstance vi in Variables)
			{
				XmlNode n = node.SelectSingleNode(vi.Name);
				if (n != null)
					vi.Load(n);
			}
		}

		#region IVisual

		public bool Renderable()
		{
			return !deleted && scene_instance_root != null && (_Visible == null || _Visible.Value) && (_IsPlaced == null || _IsPlaced.Value);
		}

		public void MouseUp(IVisualMouseUpEvent e)
		{
			if (e.scene != null && e.Button == System.Windows.Forms.MouseButtons.Left)
				e.scene.selection.Select(this);
		}

		public void MouseDoubleClick(IVisualMouseUpEvent e)
		{
			if (e.scene != null)
				e.scene.selection.SelectList(Scene.SelectModule(e.scene, this));
		}

		public bool MoveOnDrag { get { return true; } }
		public string GroupingName { get { return item_element == null ? Name : item_element.Name; } }
		public int VisualID { get { return 2; } }

		public void GetSelectPoints(ref List<Vector3> points)
		{
			if (!Renderable()) return;
			AABBox box = GetLocalAABBox();
			Matrix m = transform.GetMatrix();
			points.Add(Vector3.TransformCoordinate(new Vector3(box.min.X, box.min.Y, box.min.Z), m));
			points.Add(Vector3.TransformCoordinate(new Vector3(box.min.X, box.min.Y, box.max.Z), m));
			points.Add(Vector3.TransformCoordinate(new Vector3(box.max.X, box.min.Y, box.min.Z), m));
			points.Add(Vector3.TransformCoordinate(new Vector3(box.max.X, box.min.Y, box.max.Z), m));
		}

		public void InitMove(Vector3 ref_point)
		{
			offset = transform.Translate.Vec - ref_point;
		}

		public void MoveTo(Vector3 point, GridSnap gridsnap)
		{
			raw_position = point + offset;
			transform.Translate.Vec = gridsnap.DoSnapXZ(raw_position, false);
			if (_Level != null)
				_Level.Value = transform.Translate.Y;
		}

		public void RotateInit()
		{
			matrix_init = transform.GetMatrix();
			plane_angle = transform.Rotate.Axis.Y > 0.95 ? (float)transform.Rotate.Angle : transform.Rotate.Axis.Y < -0.95 ? -(float)transform.Rotate.Angle : 0;
		}

		public void Rotate(Quaternion rot_quat, Vector3 rotate_center)
		{
			Matrix m = matrix_init * Matrix.Translation(-rotate_center) * Matrix.RotationQuaternion(rot_quat) * Matrix.Translation(rotate_center);
			transform.SetTransform(m, true);
			Vector3 dir = new Vector3(1, 0, 0);
			Vector3 normal = Vector3.Normalize(Vector3.TransformNormal(dir, m));
			float angle = (float)Math.Acos(Math.Max(-1f, Math.Min(1f, Vector3.Dot(dir, normal))));
			plane_angle = Vector3.Dot(Vector3.Cross(dir, normal), new Vector3(0, 1, 0)) > 0 ? angle : -angle;
		}

		public bool GetRotateStep(bool shift_pressed, out Vector3 rotate)
		{
			rotate = shift_pressed ? new Vector3(1, 1, 1) : new Vector3(15, 15, 15);
			return true;
		}

		public float GetRotationInPlane() { return plane_angle; }

		public void SetRotationInPlane(float angle)
		{
			plane_angle = angle;
			transform.Rotate.Axis.Vec = new Vector3(0, 1, 0);
			transform.Rotate.Angle = angle;
		}

		public ScalingOptions ScalingAxes() { return ScalingOptions.XYZ; }
		public ScalingOptions ScalingLock() { return ScalingOptions.None; }

		public Vector3 Scale
		{
			get { return transform.Scale.Vec; }
			set { transform.Scale.Vec = value; }
		}

		public Vector3 GetPosition() { return transform.Translate.Vec; }
		public Vector3 GetRawPosition() { return raw_position; }

		public bool TestHit(ref float dist, Vector3 RayDir, Vector3 RayOrig, bool MousePick, bool IgnoreTransparents)
		{
			if (!Renderable())
				return false;
			Vector3 normal = new Vector3(0, 0, 0);
			bool hit = false;
			scene_instance_root.Intersect(transform.GetMatrix(), RayDir, RayOrig, IgnoreTransparents, ref dist, ref normal, ref hit);
			return hit;
		}

		public bool SubTestHit(ref float dist, Vector3 RayDir, Vector3 RayOrig, int mouse_x, int mouse_y, out object sub_hit)
		{
			sub_hit = null;
			return TestHit(ref dist, RayDir, RayOrig, true, false);
		}

		public void SetSubHit(object sub_hit)
		{
			this.sub_hit = sub_hit;
		}

		/// <summary>
		/// Drags the element in the horizontal plane it stands on.
		/// </summary>
		public void MouseDrag(Vector3 RayDir, Vector3 RayOrig, GridSnap gridsnap)
		{
			float y = transform.Translate.Vec.Y;
			if (Math.Abs(RayDir.Y) < 1e-6f)
				return;
			float t = (y - RayOrig.Y) / RayDir.Y;
			if (t < 0)
				return;
			MoveTo(RayOrig + RayDir * t, gridsnap);
		}

		public AABBox GetLocalAABBox()
		{
			return scene_instance_root == null ? new AABBox() : scene_instance_root.GetBoundingBox();
		}

		public Vector3 GetWCenter()
		{
			return Vector3.TransformCoordinate(GetLocalAABBox().GetCenter(), transform.GetMatrix());
		}

		public float GetWRadius()
		{
			AABBox box = GetLocalAABBox();
			Vector3 r = box.GetCenter() - box.min;
			Vector3 s = transform.Scale.Vec;
			return new Vector3(r.X * s.X, r.Y * s.Y, r.Z * s.Z).Length();
		}

		public void ExtractGeometry(ref List<KeyValuePair<InstanceBase, Matrix>> list)
		{
			if (Renderable())
				list.Add(new KeyValuePair<InstanceBase, Matrix>(scene_instance_root, transform.GetMatrix()));
		}

		public VConfigData.Graphics2D.Geometry2DNode GetGeometry2D()
		{
			return null; // elements are 3D only
		}

		public void GetDependentVisuals(ref List<IVisual> dependent)
		{
			foreach (VarInstance v in Variables)
				Tools.FindIVisualsAdd(v, ref dependent);
		}

		public GridSnap GetGridSnapOverride()
		{
			return null; // the scene's grid applies
		}

		public void Delete()
		{
			deleted = true;
		}

		public void Undelete()
		{
			deleted = false;
			if (scene_instance_root == null)
				OnSceneGraphChanged(item_element, new EventArgs());
		}

		/// <summary>
		/// Snap lines along the four sides of the element's footprint, at its level.
		/// </summary>
		public void GetSnapItems(List<ISnapItem> snap_items)
		{
			if (!Renderable())
				return;
			AABBox box = GetLocalAABBox();
			Matrix m = transform.GetMatrix();
			float y = box.min.Y;
			Vector3[] c = new Vector3[] {
				Vector3.TransformCoordinate(new Vector3(box.min.X, y, box.min.Z), m),
				Vector3.TransformCoordinate(new Vector3(box.max.X, y, box.min.Z), m),
				Vector3.TransformCoordinate(new Vector3(box.max.X, y, box.max.Z), m),
				Vector3.TransformCoordinate(new Vector3(box.min.X, y, box.max.Z), m) };
			for (int i = 0; i < 4; i++)
			{
				LineSnapItem item = new LineSnapItem(this, i);
				item.start_point = c[i];
				item.end_point = c[(i + 1) & 3];
				snap_items.Add(item);
			}
		}

		/// <summary>
		/// The copy shows the same element as the one it was copied from.
		/// </summary>
		public void RelinkAfterCopy(IVisual copy_of, Hashtable link_visuals)
		{
			ElementInstance source = copy_of as ElementInstance;
			if (source == null || source.item_element == item_element)
				return;
			if (item_element != null)
				item_element.SceneGraphChanged -= new EventHandler(OnSceneGraphChanged);
			item_element = source.item_element;
			if (item_element != null)
				item_element.SceneGraphChanged += new EventHandler(OnSceneGraphChanged);
			OnSceneGraphChanged(item_element, new EventArgs());
		}

		#endregion
	}
}
