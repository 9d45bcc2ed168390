/*
 * Holds an integer variable limited by an IntDomain, using the same pattern as the float variable:
 * writes are checked against the domain, logged as undo commands, and corrected when the domain
 * changes. A clone uses its clone_master's domain, and base.OnDomainChanged passes domain changes
 * on to the clones. Load and Save persist the value, and only non-clones also persist the domain.
 */
using System;
using System.Xml;
using System.ComponentModel;
using SlimDX;
using VConfig.Data.TypeConverters;
using VConfig.Graphics3D;

namespace VConfig.Data
{
	[TypeConverter(typeof(ValueConverter))]
	public class VarInstanceInt : VarInstanceValueType
	{
        private IntDomain _Domain = new IntDomain();

        public VarInstanceInt() { Domain = new IntDomain();  }
        public VarInstanceInt(int val) : this() { Value = val; }
        public VarInstanceInt(string name, int val) : this() { Value = val; Name = name; }

		public override string SimpleTypeName { get { return "Int"; } }

        public override IDomain Domain
        {
            get
            {
                // Clones defer to clone_master, so one domain governs the master and its copies.
                if (!is_clone)
                    return _Domain;
                else return ((VarInstanceValueType)clone_master).Domain;
            }
            set
            {
                // Unhooks the handler from the previous domain before hooking the new one, so a
                // replaced domain no longer fires OnDomainChanged here.
                if (_Domain != null) _Domain.DomainChanged -= OnDomainChanged;
                _Domain = (IntDomain)value;
                if (_Domain != null) _Domain.DomainChanged += OnDomainChanged;
            }
        }
        public override void OnDomainChanged(object sender, EventArgs e)
        {
            IntDomain ID = (IntDomain)Domain;
            if (!ID.ValidValue(Value))
            {
                if (ID.DiscreetValues.Length > 0)
                {
                    // Picks the discrete value closest to Value: 7 against {2, 5, 9} gives
                    // distances 5, 2 and 2 and keeps 5, because an equal distance does not replace
                    // an earlier match.
                    int diff = int.MaxValue;
                    int newval = Value;
                    for (int i = 0; i < ID.DiscreetValues.Length; i++)
                    {
                        if (diff > Math.Abs(Value - ID.DiscreetValues[i]))
                        {
                            diff = Math.Abs(Value - ID.DiscreetValues[i]);
                            newval = ID.DiscreetValues[i];
                        }
                    }
                    Value = newval;
                }
                else if (Value < ID.Min)
                    Value = ID.Min;
                else Value = ID.Max;
                // No warning is issued when there is no ParentContainer.
                if (ParentContainer != null) Tools.CallError("Domain change caused a change in the value of variable \"" + Name + "\" in \"" + ParentContainer.Name + "\"", 70, ErrorLevel.Warning);
            }
            base.OnDomainChanged(sender, e);
        }

        public static int Parse(string str)
        {
			// Uses the current culture and throws FormatException or OverflowException on bad
			// text; the ValueString setter passes these on to its caller.
			return int.Parse(str);
		}

		protected int _Value = 0;

		public int Value	{
			get { return _Value; } 
			set {
				// A rejected value is reported as error 98 and leaves _Value as it was.
				if (!Domain.ValidValue(value)) {
					Tools.CallError("VarInstancenInt: Value " + value.ToString() + " for variable \"" + Name + "\" is outside of the valid domain: " + Domain.ToString(), 98, ErrorLevel.Error);
					return;
				}
				// Returning on an equal value keeps ValueChanged events and undo entries to real
				// changes only.
				if ((value == _Value)) return;
				if (UndoRedo.LogVarInstances && _Value != value) {
					// With undo logging on, the change is given to the command, and this setter
					// returns without storing it or raising ValueChanged itself.
					UndoRedo.AddAndExecuteCommand(new VarInstanceValueTypeCommand(this, _Value, value));
					return;
				}
				_Value = value;
				OnValueChanged();
			}
		}

		override public string ValueString {
			get { return Value.ToString(); }
			set { Value = Parse(value); }
		}

		override public void Load(XmlNode node) {
			// Accepts the older format, where the number is the element's text rather than a Value
			// attribute.
			if (node.Attributes["Value"] == null)
				Value = int.Parse(node.InnerText);
			else
				Value = ToolsIO.GetIntValue(node, "Value");
			base.Load(node);

            if (!is_clone)
            {
				// Only masters read the Domain attribute; a node without that attribute makes
				// .Value throw NullReferenceException.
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
			VarInstanceInt temp = new VarInstanceInt();
			// Value is set before CloneValues, so it is checked against the default IntDomain from
			// the constructor, not against the copied domain.
			temp.Value = Value;
			CloneValues(temp);
			return temp;
		}

		public override int GetHashCode() {
			return _Value.GetHashCode();
		}
		
		public override void SetValue(object val) {
			try {
				Value = (int)val;
			} catch (InvalidCastException ice) {
				throw new ApplicationException("Parameter val must be of type: int",ice);
			}
		}

        public override object GetValue()
        {
			return Value;
		}
	}
}
