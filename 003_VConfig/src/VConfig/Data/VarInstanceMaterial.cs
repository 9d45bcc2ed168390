/*
 * Stores a variable whose value is a material name, and resolves that name to an ItemMaterial of
 * DB.model when a model is loaded. Reading Value gives the resolved material's name, or an empty
 * string when none is attached. The domain is a new DefaultDomain on every get and ignores
 * assignments, so no domain state is kept. Load and Save use this order: the Domain attribute for
 * non-clones, then the base attributes, then Value.
 */
using System;
using System.ComponentModel;
using System.Xml;
using SlimDX;
using VConfig.Data.TypeConverters;
using VConfig.Graphics3D;

namespace VConfig.Data {
    [TypeConverter(typeof(ValueConverter))]
	public class VarInstanceMaterial : VarInstanceValueType 
	{

		override public string SimpleTypeName { get { return "Material"; } }

		protected ItemMaterial _item_material;
		public ItemMaterial item_material
		{
			get	{ return _item_material; }
			set { _item_material = value; }
		}

        [TypeConverter(typeof(MaterialConv))]
		public string Value	{
			get {
				if (item_material == null) return "";
				return item_material.Name; 
			}
			set {
				// A logged change is given to an undo command and returns here, so this call does
				// no lookup and raises no ValueChanged.
				if (UndoRedo.LogVarInstances && _Value != value) {
					UndoRedo.AddAndExecuteCommand(new VarInstanceValueTypeCommand(this, _Value, value));
					return;
				}
				_Value = value;
				// With no model loaded, the name is kept in _Value, but item_material keeps its
				// previous object.
				if (DB.model != null) item_material = DB.model.GetMaterial(value);
				OnValueChanged();
			}
		}

		override public string ValueString {
			get { return Value; }
			set { Value = value; }
		}

		/// <summary>
		/// Returns the material name given as a string.
		/// </summary>
		/// <param name="str">String holding the material name</param>
		/// <returns>The material name</returns>
		public static string Parse(string str) {
			return str;
		}

        public override IDomain Domain
        {
            get { return new DefaultDomain(); }
            set
            { }
        }

		public VarInstanceMaterial() {
			Name = "";
		}

		public VarInstanceMaterial(string name) {
			Name = name;
		}
		
		public override void SetValue(object val) {
			try {
				Value = (string)val;
			} catch (InvalidCastException ice) {
				throw new ApplicationException("Parameter val must be of type: string",ice);
			}
		}

        public override object GetValue()
        {
			return Value;
		}

		override public void Load(XmlNode node) {
            if (!is_clone)
            {
                Domain.FromString(node.Attributes["Domain"].Value);
            }
            base.Load(node);

            Value = ToolsIO.GetStringValue(node, "Value");
		}

		override public void Save(XmlWriter writer) {
            if (!is_clone)
            {
                writer.WriteAttributeString("Domain", Domain.ToString());
            }
            base.Save(writer);

			writer.WriteAttributeString("Value", this.Value.ToString());
		}

		override public object Clone() {
			VarInstanceMaterial temp = (VarInstanceMaterial)base.Clone();
			// Setting Value on the copy resolves the material again through DB.model.
			temp.Value = Value;
			CloneValues(temp);
			return temp;
		}

		public override int GetHashCode() {
			return _Value.GetHashCode();
		}

		/// <summary>
		/// Only stored and exposed through AllIdentical; nothing in this class reads it.
		/// </summary>
		bool _AllIdentical = false;
		public bool AllIdentical
		{
			get { return _AllIdentical; }
			set { _AllIdentical = value; }
		}

		string _Value = "";
	}
}
