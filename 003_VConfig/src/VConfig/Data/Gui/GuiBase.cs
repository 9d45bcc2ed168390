using System.Xml;

namespace VConfig.Data.Gui
{
	/// <summary>
	/// An element of a class's own panel, placed at X,Y and linked to one of the class's variables.
	/// Made by reflection with the (int x, int y) constructor when a class is loaded.
	/// </summary>
	public abstract class GuiBase
	{
		public int X;
		public int Y;
		public VarInstance link_variable;

		public virtual object Clone()
		{
			GuiBase clone = (GuiBase)MemberwiseClone();
			return clone;
		}

		public virtual void Save(XmlWriter writer)
		{
			writer.WriteAttributeString("GuiType", GetType().FullName);
			writer.WriteAttributeString("X", X.ToString());
			writer.WriteAttributeString("Y", Y.ToString());
			writer.WriteAttributeString("LinkVariable", link_variable == null ? "" : link_variable.Name);
		}

		/// <summary>
		/// Reads what Save wrote; the linked variable is looked up in the class being loaded (Tools.item_class).
		/// </summary>
		public virtual void Load(XmlNode node)
		{
			X = ToolsIO.GetIntValue(node, "X");
			Y = ToolsIO.GetIntValue(node, "Y");
			string link = ToolsIO.GetStringValue(node, "LinkVariable");
			link_variable = (link == "" || Tools.item_class == null) ? null : Tools.item_class.FindVariable(link);
		}
	}
}
