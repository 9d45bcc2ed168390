using System;
using System.Xml;

namespace VConfig.Data
{
	/// <summary>
	/// A placeholder of an (old style) interface: its name and the class variable that fills it.
	/// </summary>
	public class InterfacePlaceHolder
	{
		public string Name = "";
		public Type VarType;
		public VarInstance Value;

		public InterfacePlaceHolder() { }

		public InterfacePlaceHolder(string name, Type var_type)
		{
			Name = name;
			VarType = var_type;
		}

		public void Save(XmlWriter writer)
		{
			writer.WriteAttributeString("Name", Name);
			writer.WriteAttributeString("Type", VarType == null ? "" : VarType.FullName);
			writer.WriteAttributeString("Variable", Value == null ? "" : Value.Name);
		}

		public void Load(XmlNode node, ItemClass parent)
		{
			Name = ToolsIO.GetStringValue(node, "Name");
			string type = ToolsIO.GetStringValue(node, "Type");
			VarType = type == "" ? null : typeof(VarInstance).Assembly.GetType(type);
			string var_name = ToolsIO.GetStringValue(node, "Variable");
			Value = var_name == "" ? null : parent.FindVariable(var_name);
		}
	}

	/// <summary>
	/// An interface as implemented by one class instance: placeholders resolve to the instance's own variables.
	/// </summary>
	public class InterfaceInstance
	{
		private OldItemInterface item_interface;
		private ClassInstance class_instance;

		public InterfaceInstance(OldItemInterface item_interface, ClassInstance class_instance)
		{
			this.item_interface = item_interface;
			this.class_instance = class_instance;
		}

		public string Name
		{
			get { return item_interface.Name; }
		}

		public VarInstance GetPlaceholderValue(string placeholder_name)
		{
			InterfacePlaceHolder iph = item_interface.PlaceHolders[placeholder_name] as InterfacePlaceHolder;
			if (iph == null || iph.Value == null)
				return null;
			return class_instance.FindVariable(iph.Value.Name);
		}
	}
}
