/*
 * Core contracts shared by the data model and the scene editor. IVarContainer is the base for
 * anything that holds variables and reports additions and removals through VariableEventHandler.
 * IVisual extends it together with IVisualGroupItem and ISceneItem, so every scene visual has a
 * variable list, a parent group and a placed flag, plus picking, moving, rotating, scaling,
 * geometry and delete operations. ISceneRenderer exposes the selection and the editor Mode and
 * places visuals at a point. ISceneViewControl adds naming and activation on top of
 * ISceneObserver.
 */
using Calbedex;
using System;
using System.Collections.Generic;
using SlimDX;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace VConfig.Data
{
	public interface IFolder
	{
		ItemFolder ParentFolder { get;set; }
		string Name { get; }
		void Dispose();
	}

	public interface IHistoryItem
	{
		string Name { get;set; }
		string CreatedBy { get; set; }
		System.DateTime CreatedDate { get; }
		string LastChangedBy { get;}
		System.DateTime LastChangedDate { get;}
	}

	public interface IVarContainer
	{
		List<VarInstance> Variables { get; set; }
		string Name { get; }
		/// <summary>
		/// Add and remove return bool, so an implementation can report whether the change was made.
		/// </summary>
		bool AddVariable(VarInstance var);
		bool RemoveVariable(VarInstance var);
		event VariableEventHandler VariableAdded;
		event VariableEventHandler VariableRemoved;
	}

	public interface IOptionValue
	{
		void Load(XmlNode node);
		void Save(XmlWriter writer);
	}

	public interface IParentClonable
	{
		object Clone(IVarContainer parent_container);
	}

	public interface IRenderTarget
	{
		string Name { get; }
		void BeginRender();
		void Render();
		void EndRender();
		void Present();
		bool Renderable { get; set; }
	}

	public interface IRenderer
	{
		string Name { get; }
		System.Drawing.Size Size { get; set; }
		void PreRender();
		void PostRender();
		/// <summary>
		/// View and projection come back through out parameters; the Render overloads take either
		/// ready matrices or a view point plus an aspect ratio.
		/// </summary>
		void GetMatrices(out Matrix matview, out Matrix matproj);

		void Render();
		void Render(Matrix matview, Matrix matproj);
		void Render(ItemViewPoint in_ivp, float aspectratio);
	}

	public interface ISceneItem
	{
		VarInstanceBoolean IsPlaced { get; set; }
	} 

	public interface ISceneObserver
	{
		void SetScene(Scene in_scene);
		void onSceneChanged(Scene old_scene);
	}

	public interface ISceneOption
	{
		string Title { get; }
		int ImageIndex { get; }
		List<string> GetDependentFiles();
		void Load(XmlNode node);
		void Save(XmlWriter writer);
		void Dispose();
	}

	public interface ISceneRenderer
	{
		Selection selection { get; }
		Mode mode { get; set; }
		/// <summary>
		/// Both overloads return a list of visuals: one for a single variable at a point, one for
		/// several variables at a snapped hit point.
		/// </summary>
		List<IVisual> PlaceVisuals(VarInstance var, Vector3 point);
		List<IVisual> PlaceVisuals(List<VarInstance> var, Vector3 hit_point_snap);
	}

	public interface ISceneViewControl : ISceneObserver
	{
		string Name { get; set; }
		string UniqueID { get; set; }

		void Activate();
		void RefreshView();
	}

	public interface IVisual :IVisualGroupItem, ISceneItem, IVarContainer
	{
		VarInstanceBoolean Visible { get; set; }
		VarInstanceBoolean Locked {get;set;}
		VarInstanceFloat Level { get; set; }
		bool Renderable();
		/// <summary>
		/// Redeclares Name with a setter, because IVarContainer's Name is get-only; one public
		/// read-write Name on an implementing class satisfies both.
		/// </summary>
		string Name {get;set;}
		IVarContainer ParentContainer {get;set;}
		void MouseUp(IVisualMouseUpEvent e);
		void MouseDoubleClick(IVisualMouseUpEvent e);
		bool MoveOnDrag { get; }
		string GroupingName { get; }
		int VisualID { get; }
		/// <summary>
		/// The list is passed by ref, so an implementation may append to the caller's list or
		/// replace it; GetDependentVisuals and ExtractGeometry use the same pattern.
		/// </summary>
		void GetSelectPoints(ref List<Vector3> points);
		void InitMove(Vector3 ref_point);
		void MoveTo(Vector3 point, VConfig.Graphics3D.GridSnap gridsnap);
		void RotateInit();
		void Rotate(Quaternion rot_quat, Vector3 rotate_center);
		bool GetRotateStep(bool shift_pressed, out Vector3 rotate);
		float GetRotationInPlane();
		void SetRotationInPlane(float angle);
		/// <summary>
		/// ScalingOptions is a bit set with X=1, Y=2 and Z=4, so the axis pair XZ is 5.
		/// </summary>
		ScalingOptions ScalingAxes();
		ScalingOptions ScalingLock();
		Vector3 Scale { get; set; }

		Vector3 GetPosition();
		bool TestHit(ref float dist, Vector3 RayDir, Vector3 RayOrig, bool MousePick, bool IgnoreTransparents);
		/// <summary>
		/// SubTestHit hands out an untyped sub_hit object, and SetSubHit takes such an object back.
		/// </summary>
		bool SubTestHit(ref float dist, Vector3 RayDir, Vector3 RayOrig, int mouse_x, int mouse_y, out object sub_hit);
		void SetSubHit(object sub_hit);

		void MouseDrag(Vector3 RayDir, Vector3 RayOrig, VConfig.Graphics3D.GridSnap gridsnap);
		VConfig.Graphics3D.AABBox GetLocalAABBox();
		Vector3 GetRawPosition();
		Vector3 GetWCenter();
		float GetWRadius();
		void ExtractGeometry(ref List<KeyValuePair<VConfig.Graphics3D.InstanceBase, Matrix>> list);
		VConfigData.Graphics2D.Geometry2DNode GetGeometry2D();
		void GetDependentVisuals(ref List<IVisual> dependent);
		VConfig.Graphics3D.GridSnap GetGridSnapOverride();
		void Delete();
		void Undelete();
		void GetSnapItems(List<Calbedex.Graphics3D.ISnapItem> snap_items);
		void RelinkAfterCopy(IVisual copy_of, System.Collections.Hashtable link_visuals);
	}
	public interface IVisualGroupItem
	{
		ItemGroup ParentGroup { get; set; }
	}

	public delegate void SceneChange(object sender, System.EventArgs e);
	public delegate void NameChangeEventHandler(IVarContainer sender, NameChangeEventArgs e);
} // namespace VConfig.Data
