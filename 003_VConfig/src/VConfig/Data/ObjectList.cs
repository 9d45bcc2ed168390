using System;
using System.Xml;

namespace VConfig.Data
{
	/// <summary>
	/// A variable holding a list of instances of one class (ClassType).
	/// </summary>
	public class ObjectList : VarInstanceComplexType
	{
		public ItemClass ClassType;

		public ObjectList() { }

		public int Count
		{
			get { return Variables.Count; }
		}

		public override object Clone()
		{
			ObjectList ol = (ObjectList)base.Clone();
			ol.ClassType = ClassType;
			return ol;
		}

		public override void Save(XmlWriter writer)
		{
			base.Save(writer);
			writer.WriteAttributeString("ClassType_class_id", ClassType == null ? "" : ClassType.class_id.ToString());
			writer.WriteStartElement("Variables");
			foreach (VarInstance vi in Variables)
			{
				writer.WriteStartElement("Variable");
				vi.Save(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		public override void Load(XmlNode node)
		{
			base.Load(node);
			string id = ToolsIO.GetStringValue(node, "ClassType_class_id");
			ClassType = id == "" ? null : DB.model.GetClass(new Guid(id));
			if (ClassType == null)
				return;
			foreach (XmlNode n in node.SelectNodes("Variables/Variable"))
			{
				ClassInstance ci = ClassType.CreateInstance();
				ci.Load(n);
				ci.ParentContainer = this;
			}
		}
	}

	/// <summary>
	/// A variable grouping child variables of any kind.
	/// </summary>
	public class ChildList : VarInstanceComplexType
	{
	}
}
