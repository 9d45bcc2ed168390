using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using SlimDX;
using VConfig.Data;
using VConfigData.Graphics3D;
using VConfigData.Render;

namespace VConfig.Graphics3D
{
	/// <summary>
	/// Node of an editable scene graph: a transformation, lights and child nodes.
	/// InstanceNode adds geometry and a material.
	/// </summary>
	public class InstanceBase : VarInstanceComplexType
	{
		public enum TransparencySelect
		{
			All, OpaqueOnly, TransparentOnly
		}

		[Browsable(false)]
		public List<InstanceBase> Children = new List<InstanceBase>();
		[Browsable(false)]
		public InstanceBase parent;
		[Browsable(false)]
		public ElementInstance ParentElementInstance;
		[Browsable(false)]
		public List<LightSource> LightSources = new List<LightSource>();

		public Matrix transform = Matrix.Identity;
		/// <summary>
		/// World transformation of the node as it was last drawn
		/// </summary>
		public Matrix world_transformation = Matrix.Identity;
		public int render_id;

		private VarInstanceBoolean _Visible = new VarInstanceBoolean("Visible", true);
		public VarInstanceBoolean Visible
		{
			get { return _Visible; }
			set { _Visible.Value = value.Value; }
		}

		public InstanceBase()
		{
		}

		public InstanceBase(InstanceBase parent, ElementInstance parent_element_instance)
		{
			this.parent = parent;
			ParentElementInstance = parent_element_instance;
		}

		/// <summary>
		/// Bounding box of the node and its children in the parent's coordinates
		/// </summary>
		public virtual AABBox GetBoundingBox()
		{
			AABBox bbox = new AABBox();
			foreach (InstanceBase child in Children)
			{
				AABBox cbox = child.GetBoundingBox();
				if (cbox.IsValid())
					bbox.ExpandTransformed(cbox, transform);
			}
			return bbox;
		}

		public virtual void Intersect(Matrix trans, Vector3 RayDir, Vector3 RayOrig, bool IgnoreTransparents, ref float dist, ref Vector3 world_hit, ref bool is_hit)
		{
			trans = transform * trans;
			foreach (InstanceBase child in Children)
				child.Intersect(trans, RayDir, RayOrig, IgnoreTransparents, ref dist, ref world_hit, ref is_hit);
		}

		public virtual void Draw(Matrix parent, bool in_IsSelected, TransparencySelect trans, ItemMaterial materialoverride)
		{
			if (!Visible.Value)
				return;
			Matrix mat = transform * parent;
			foreach (InstanceBase child in Children)
				child.Draw(mat, in_IsSelected, trans, materialoverride);
		}

		/// <summary>
		/// Copies the node with its children; geometry is shared
		/// </summary>
		public InstanceBase Copy()
		{
			return (InstanceBase)Clone();
		}

		public override object Clone()
		{
			InstanceBase ret = (InstanceBase)base.Clone();
			ret.transform = transform;
			ret.ParentElementInstance = ParentElementInstance;
			ret._Visible = new VarInstanceBoolean("Visible", Visible.Value);
			ret.LightSources = new List<LightSource>();
			foreach (LightSource l in LightSources)
				ret.LightSources.Add((LightSource)l.Clone());
			ret.Children = new List<InstanceBase>();
			foreach (InstanceBase child in Children)
			{
				InstanceBase c = (InstanceBase)child.Clone();
				c.parent = ret;
				ret.Children.Add(c);
			}
			return ret;
		}

		public override void Load(XmlNode node)
		{
			base.Load(node);
			Visible.Value = node.Attributes["Visible"] == null || ToolsIO.GetBoolValue(node, "Visible");
			string t = ToolsIO.GetStringValue(node, "Transform");
			if (t != "")
			{
				float[] v = SceneGraphLoaderUtil.ParseFloatList(t);
				transform = new Matrix() { M11 = v[0], M12 = v[1], M13 = v[2], M14 = v[3], M21 = v[4], M22 = v[5], M23 = v[6], M24 = v[7],
					M31 = v[8], M32 = v[9], M33 = v[10], M34 = v[11], M41 = v[12], M42 = v[13], M43 = v[14], M44 = v[15] };
			}
			LightSources.Clear();
			foreach (XmlNode l in node.SelectNodes("Light"))
			{
				var light = new LightSource();
				light.Load(l);
				LightSources.Add(light);
			}
			Children.Clear();
			foreach (XmlNode c in node.SelectNodes("Child"))
			{
				InstanceBase child = (InstanceBase)VarInstance.LoadVar(c);
				child.parent = this;
				Children.Add(child);
			}
		}

		public override void Save(XmlWriter writer)
		{
			writer.WriteAttributeString("Visible", Visible.Value.ToString());
			Matrix m = transform;
			float[] v = { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 };
			writer.WriteAttributeString("Transform", string.Join(" ", System.Array.ConvertAll(v, f => f.ToString("R", CultureInfo.InvariantCulture))));
			base.Save(writer);
			foreach (LightSource l in LightSources)
				l.Save(writer);
			foreach (InstanceBase child in Children)
			{
				writer.WriteStartElement("Child");
				child.Save(writer);
				writer.WriteEndElement();
			}
		}
	}

	/// <summary>
	/// Scene graph root that also holds the compiled compact render nodes of the file it was loaded from
	/// </summary>
	public class InstanceBaseWithRenderNode : InstanceBase
	{
		public RenderNode RenderNode;
	}
}
