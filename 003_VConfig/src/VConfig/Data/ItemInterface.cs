using System.Collections.Generic;
using System.Xml;

namespace VConfig.Data
{
	/// <summary>
	/// A named set of variables (name and type); a class implements it when it has all of them.
	/// </summary>
	public class ItemInterface
	{
		public string Name = "";
		public List<KeyValuePair<string, string>> Variables = new List<KeyValuePair<string, string>>();

		public ItemInterface() { }

		public bool Implements(ItemClass item_class)
		{
			foreach (KeyValuePair<string, string> v in Variables)
			{
				VarInstance vi = item_class.FindVariable(v.Key);
				if (vi == null || (v.Value != "" && vi.GetType().FullName != v.Value))
					return false;
			}
			return true;
		}

		public void Save(XmlWriter writer)
		{
			writer.WriteStartElement("Interface");
			writer.WriteAttributeString("Name", Name);
			foreach (KeyValuePair<string, string> v in Variables)
			{
				writer.WriteStartElement("Variable");
				writer.WriteAttributeString("Name", v.Key);
				writer.WriteAttributeString("Type", v.Value);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		public void Load(XmlNode node)
		{
			Name = ToolsIO.GetStringValue(node, "Name");
			Variables.Clear();
			foreach (XmlNode n in node.SelectNodes("Variable"))
				Variables.Add(new KeyValuePair<string, string>(ToolsIO.GetStringValue(n, "Name"), ToolsIO.GetStringValue(n, "Type")));
		}
	}

	/// <summary>
	/// An option of the whole model, saved in the model file under its Title.
	/// </summary>
	public interface IGlobalOption : ISceneOption
	{
	}
}
