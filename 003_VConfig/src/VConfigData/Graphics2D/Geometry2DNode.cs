/*
 * Represents a node in a 2D scene tree: a scale, rotation and translation, an optional Geometry2D,
 * and child nodes, stored as XML. The three transform values are also registered in the inherited
 * Variables list under "scale", "translate" and "rotate". LinkVariables rebinds the private fields
 * to whatever instances that list holds under those names. Load reads attributes and recurses into
 * child elements; Save writes the same layout, and the caller opens and closes this node's own
 * element.
 */
using System.Collections.Generic;
using System.Xml.Xsl;
using System.Xml;
using VConfig.Data;
using SlimDX;
using System.ComponentModel;

namespace VConfigData.Graphics2D
{
	public class Geometry2DNode : VarInstanceComplexType
	{
		private VConfig.Data.Vec2 _Scale = new VConfig.Data.Vec2(1,1);
		[Browsable(false)]
		public string Name
		{
			get { return base.Name; }
			set { base.Name = value; }
		}
		[Browsable(false)]
		public string Description
		{
			get { return base.Description; }
			set { base.Description = value; }
		}

		public VConfig.Data.Vec2 Scale
		{
			get { return _Scale; }
			// Copies into the existing Vec2 instead of replacing the field, so the object
			// registered in Variables stays the same one.
			set { _Scale.SetValue(value); }
		}

		private VarInstanceFloat _Rotate = new VarInstanceFloat(0);
		public double Rotate
		{
			get { return _Rotate.Value; }
			set { _Rotate.Value = value; }
		}

		private VConfig.Data.Vec2 _Translate = new VConfig.Data.Vec2(0,0);
		public VConfig.Data.Vec2 Translate
		{
			get { return _Translate; }
			set { _Translate.SetValue(value); }
		}

		public Geometry2D Geometry;

		public List<Geometry2DNode> Children = new List<Geometry2DNode>();

		/// <summary>
		/// Both constructors call this; the names set here are the keys LinkVariables searches for.
		/// </summary>
		private void Init() 
		{
			Name = "Geometry2DNode";
			_Scale.Name = "scale";
			_Translate.Name = "translate";
			_Rotate.Name = "rotate";
			Variables.Add(_Scale);
			Variables.Add(_Translate);
			Variables.Add(_Rotate);

		}

		public Geometry2DNode() 
		{
			Init();
		}

		public Geometry2DNode(Geometry2D geo) 
		{
			Init();
			// A null geometry leaves the default name and no Geometry.
			if (geo == null)
				return;
			Name = geo.Name;
			Geometry = geo;
		}

		public override void LinkVariables() 
		{
			base.LinkVariables();
			// A cast throws InvalidCastException if the variable found under that name has another
			// type.
			_Scale = (Vec2)Tools.FindVarInstance(Variables, "scale");
			_Translate = (Vec2)Tools.FindVarInstance(Variables, "translate");
			_Rotate = (VarInstanceFloat)Tools.FindVarInstance(Variables, "rotate");
		}

		public override void Load(XmlNode node) 
		{
			Name = ToolsIO.GetStringValue(node, "Name");
			// Only the vector values are copied, so the registered Vec2 objects are kept.
			_Scale.Vec = ToolsIO.GetVec2(node, "Scale").Vec;
			_Translate.Vec = ToolsIO.GetVec2(node, "Translate").Vec;
			_Rotate.Value = ToolsIO.GetFloatValue(node, "Rotate");
			
			string gname = ToolsIO.GetStringValue(node, "Geometry");
			// An empty Geometry attribute leaves Geometry unchanged; any other value is looked up
			// by name in the asset manager.
			if (gname != "") 
			{
				Geometry = Calbedex.AssetManager.GetAsset2D(gname);
			}

			// Loaded children are appended to any existing ones, because Children is not cleared
			// first.
			foreach (XmlNode n in node.SelectNodes("Geometry2DNode"))
			{
				Geometry2DNode v = new Geometry2DNode();
				v.Load(n);
				Children.Add(v);
			}
		}

		public override void Save(XmlWriter writer)
		{
			writer.WriteAttributeString("Name", Name);
			ToolsIO.WriteVector2(writer, "Scale", _Scale.Vec);
			ToolsIO.WriteVector2(writer, "Translate", _Translate.Vec);
			writer.WriteAttributeString("Rotate", _Rotate.ValueString);
			if (Geometry != null)
				writer.WriteAttributeString("Geometry", Geometry.Name);

			foreach(Geometry2DNode child in Children)
			{
				// Each child is wrapped in a Geometry2DNode element, the same element name Load
				// selects.
				writer.WriteStartElement("Geometry2DNode");
				child.Save(writer);
				writer.WriteEndElement();
			}
		}


	}
}
