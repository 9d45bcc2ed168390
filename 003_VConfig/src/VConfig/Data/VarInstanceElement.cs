/*
 * Stores a variable whose value is the name of an element in DB.model. Assigning a name looks up
 * the matching ItemElement, and reading returns that element's name. Its Domain is a new
 * DefaultDomain on every get and ignores sets, so the Domain attribute it loads and saves keeps no
 * state on the instance. Save writes the Domain attribute (non-clones only), then the base
 * attributes, then Value, and Load reads them in the same order.
 */
using System;
using System.ComponentModel;
using System.Xml;
using SlimDX;
using VConfig.Data.TypeConverters;
using VConfig.Graphics3D;

namespace VConfig.Data
{
	[TypeConverter(typeof(ValueConverter))]
	public class VarInstanceElement : VarInstanceValueType
	{
		public ItemElement item_element;
		override public string SimpleTypeName { get { return "Element"; } }

        [TypeConverter(typeof(ElementConv))]
		public string Value	{
			get {
				if (item_element == null) return "";
				return item_element.Name;
			}
			set {
				// With undo logging on and a different name, the change is given to an undo
				// command; the lookup and ValueChanged below still run in both branches.
				if (UndoRedo.LogVarInstances && _Value != value) {
					UndoRedo.AddAndExecuteCommand(new VarInstanceValueTypeCommand(this, _Value, value));
				} else {
					_Value = value;
				}
				// The getter reads item_element, not _Value, so if this lookup yields null, Value
				// reads back as an empty string.
				item_element = DB.model.GetElement(value);
				OnValueChanged();
			}
		}

		override public string ValueString {
			get { return Value; }
			set { Value = value; }
		}

		public override int GetHashCode() {
			// Hashes the name last stored in _Value, which is not necessarily the name the getter
			// returns.
			return _Value.GetHashCode();
		}

		string _Value = "";

		/// <summary>
		/// Returns the element name given as a string.
		/// </summary>
		/// <param name="str">String holding the element name</param>
		/// <returns>The element name</returns>
		public static string Parse(string str) {

			return str;
		}
		
		public VarInstanceElement() {
			Name = "";
		}

		public VarInstanceElement(string name) {
			Name = name;
		}

        public override IDomain Domain
        {
            get
            { return  new DefaultDomain(); }
            set
            { }
        }

		public override void SetValue(object val) {
			try {
				// A non-string argument raises InvalidCastException, which is rethrown with the
				// expected type named; a null casts to a null name.
				Value = (string)val;
			} catch (InvalidCastException ice) {
				throw new ApplicationException("Parameter val must be of type: string",ice);
			}
		}
		public override object GetValue() {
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
			VarInstanceElement temp = (VarInstanceElement)base.Clone();
			temp.Value = Value;
            temp.Domain = this.Domain;
			return temp;
		}
	}
}
