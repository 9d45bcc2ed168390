/*
 * Holds a string variable limited by a StringDomain, with undo-aware assignment and XML
 * persistence. Each write is checked against the domain and skipped when unchanged. Otherwise it
 * is either given to an undo command or stored with ValueChanged raised. When the domain changes,
 * an invalid value is replaced by the first discrete value, if the domain lists any. The base
 * class then forwards the change to the clones, which share their clone_master's domain.
 */
using System;
using System.ComponentModel;
using System.Xml;
using SlimDX;
using VConfig.Data.TypeConverters;

namespace VConfig.Data {
	[TypeConverter(typeof(ValueConverter))]
	public class VarInstanceString : VarInstanceValueType 
	{

		override public string SimpleTypeName { get { return "String"; } }

        /// <summary>
        /// Null until a constructor assigns a StringDomain; every constructor does so before any
        /// Value assignment.
        /// </summary>
        private StringDomain _Domain;

        public override IDomain Domain
        {
            get
            {
                if (!is_clone)
                    return _Domain;
                else return ((VarInstanceValueType)clone_master).Domain;
            }
            set
            {
                if (_Domain != null) _Domain.DomainChanged -= OnDomainChanged;
                _Domain = (StringDomain)value;
                if (_Domain != null) _Domain.DomainChanged += OnDomainChanged;
            }
        }
        public override void OnDomainChanged(object sender, EventArgs e)
        {
            // An invalid value with no discrete list is left unchanged and produces no warning.
            if (!((StringDomain)Domain).ValidValue(Value))
            {
                if (((StringDomain)Domain).DiscreetValues.Length > 0)
                {
                    // Falls back to the first listed value rather than searching for a closest
                    // match.
                    Value = ((StringDomain)Domain).DiscreetValues[0];
                    if (ParentContainer != null) Tools.CallError("Domain change caused a change in the value of variable \"" + Name + "\" in \"" + ParentContainer.Name + "\"", 70, ErrorLevel.Warning);
                }
            }
            base.OnDomainChanged(sender, e);
        }

        protected string _Value = "";

		/// <summary>
		/// Converts a string into a String value.
		/// </summary>
		/// <param name="str">String to be parsed into String</param>
		/// <returns>Resulting String</returns>
		public static string Parse(string val) {
			return val;
		}

		public VarInstanceString() {
            // Must run before any Value assignment, because the Value setter queries Domain.
            Domain = new StringDomain();
		}

		public VarInstanceString(string val) : this() {
			Value = val;
		}

		public VarInstanceString(string name, string val)
            : this(val)
        {
			Name = name;
			// Repeats the assignment made in this(val); when that one took effect, the equality
			// check makes this one return at once.
			Value = val;
        }

		[TypeConverter(typeof(ValueConverter))]
		public string Value {
			get {
                return _Value;
			}
            set {
                if (!Domain.ValidValue(value))
                {
                    // Spells out null so the message can be built for a null value.
                    Tools.CallError("VarInstanceString: Value \"" + (value == null ? "null" : value.ToString()) + "\" for variable " + Name + " is outside of the valid domain: " + Domain.ToString(), 98, ErrorLevel.Error);
                    return;
                }
                if (value == _Value) return;
                if (UndoRedo.LogVarInstances && _Value != value)
                {
                    UndoRedo.AddAndExecuteCommand(new VarInstanceValueTypeCommand(this, _Value, value));
                    return;
                }
                _Value = value;
                OnValueChanged();
			}
		}

		override public string ValueString {
			get { return Value; }
			set { Value = value; }
		}

		override public void Load(XmlNode node) {
			// Legacy nodes without a Value attribute carry the string as element text.
			if (node.Attributes["Value"] == null) Value = node.InnerText;
			else Value = ToolsIO.GetStringValue(node, "Value");
			base.Load(node);

            if (!is_clone)
            {
				// The domain is applied after the value, so during load Value is validated against
				// the StringDomain created by the constructor.
				Domain.FromString(node.Attributes["Domain"].Value);
			}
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
			VarInstanceString temp = new VarInstanceString();
			// Value is copied before CloneValues, so it is checked against the new instance's own
			// StringDomain rather than the source's domain.
			temp.Value = Value;
			CloneValues(temp);
			return temp;
		}

		public override int GetHashCode() {
			return _Value.GetHashCode();
		}

        public override void SetValue(object val)
        {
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
	}
}
