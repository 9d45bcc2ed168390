/*
 * Holds a double variable limited by a FloatDomain, with undo support and XML persistence. Every
 * write to Value is checked against the domain first, and values outside it are reported and
 * dropped. When the domain changes, OnDomainChanged moves a value that is now invalid to the
 * nearest discrete value, or to a bound, and issues a warning. The base class then forwards the
 * change to the clones. Clones read their clone_master's domain instead of their own.
 */
using System;
using System.Xml;
using SlimDX;

namespace VConfig.Data {
    public class VarInstanceFloat : VarInstanceValueType 
    {
        private FloatDomain _Domain = new FloatDomain();
        protected double _Value;
        protected int _PropertyGridDecimals = 2;
        public override string SimpleTypeName { get { return "Float"; } }

        public override IDomain Domain
        {
            get
            {
                // A clone reads its clone_master's domain, so a domain edited on the master
                // governs the clones too.
                if (!is_clone) return _Domain;
                else return ((VarInstanceValueType)clone_master).Domain;
            }
            set
            {
                // Moves the DomainChanged subscription from the old domain object to the new one,
                // so only the current domain triggers OnDomainChanged; assigning null just
                // unsubscribes, which Dispose relies on.
                if (_Domain != null) _Domain.DomainChanged -= OnDomainChanged;
                _Domain = (FloatDomain)value;
                if (_Domain != null) _Domain.DomainChanged += OnDomainChanged;
            }
        }
        public override void OnDomainChanged(object sender, EventArgs e)
        {
            FloatDomain FD = (FloatDomain)Domain;
            if (!FD.ValidValue(Value))
            {
                // Without discrete values, the value is treated as lying past a bound: below Min
                // becomes Min, and anything else becomes Max.
                if (FD.DiscreetValues.Length > 0)
                {
                    // Nearest-value search: with Value 3.7 and discrete values {1, 4, 10}, the
                    // distances are 2.7, 0.3 and 6.3, so 4 is picked; on a tie the strict
                    // comparison keeps the earlier entry.
                    double diff = int.MaxValue;
                    double newval = Value;
                    for (int i = 0; i < FD.DiscreetValues.Length; i++)
                    {
                        if (diff > Math.Abs(Value - FD.DiscreetValues[i]))
                        {
                            diff = Math.Abs(Value - FD.DiscreetValues[i]);
                            newval = FD.DiscreetValues[i];
                        }
                    }
                    Value = newval;
                }
                else if (Value < FD.Min) Value = FD.Min;
                else Value = FD.Max;
                // Warning 70 is raised on each forced change; the message names the container, or
                // says a class is being built when there is none.
                if (ParentContainer != null) Tools.CallError("Domain change caused a change in the value of variable \"" + Name + "\" in class \"" + ParentContainer.Name + "\"", 70, ErrorLevel.Warning);
                else Tools.CallError("Domain change caused a change in the value of variable \"" + Name + "\" while constructing a class.", 70, ErrorLevel.Warning);
            }
            // Runs after the local correction, so the clones are notified only once this
            // instance's value fits the new domain.
            base.OnDomainChanged(sender, e);
        }

        public static double Parse(string val)
        {
            // Parses with DB.nfi rather than the current culture, matching the text form that
            // ValueString and Save produce.
            return double.Parse(val, DB.nfi);
        }

        public double Value	{
			get { return _Value; } 
			set {
				// The domain check comes first, so an invalid value is reported as error 98 and is
				// neither stored nor logged for undo.
				if (!Domain.ValidValue(value)) {
					Tools.CallError("VarInstanceFloat: Value " + value.ToString() + " for variable \"" + Name + "\" is outside of the valid domain: " + Domain.ToString(), 98, ErrorLevel.Error);
					return;
				}
				if((value == _Value)) return;
				// Undo only records changes that show at three decimals: going from 1.2341 to
				// 1.2344 rounds to 1.234 on both sides, so it is stored directly without a
				// command. A logged change returns here without touching _Value or raising
				// ValueChanged in this call.
				if (UndoRedo.LogVarInstances && Math.Round(_Value, 3) != Math.Round(value, 3)) {
					UndoRedo.AddAndExecuteCommand(new VarInstanceValueTypeCommand(this, _Value, value));
					return;
				}
				_Value = value;
				OnValueChanged();
			}
		}

        public int PropertyGridDecimals
        {
            get { return _PropertyGridDecimals; }
            set { _PropertyGridDecimals = value; }
        }


		override public string ValueString {
			get { return Value.ToString(DB.nfi); }
			// Text that fails to parse is swallowed, and the value stays unchanged.
			set { try { Value = Parse(value); } catch (Exception) { }  }
		}

        public VarInstanceFloat() { Domain = new FloatDomain();  }

        public VarInstanceFloat(double val)
            : this()
        {
            Value = val;
        }

        public VarInstanceFloat(string name, float val)
            : this((double)val)
        {
            this.Name = name;
        }
		
        public override void SetValue(object val)
        {
			try {
				Value = (double)val;
			} catch (InvalidCastException ice) {
				throw new ApplicationException("Parameter val must be of type: double",ice);
			}
		}

        public override object GetValue()
        {
			return Value;
		}

		override public void Load(XmlNode node) {
			// Older files keep the number as element text instead of a Value attribute; that path
			// parses it as a float.
			if (node.Attributes["Value"] == null)
				Value = float.Parse(node.InnerText, DB.nfi);
			else
				Value = ToolsIO.GetDoubleValue(node, "Value");
            if (node.Attributes["PropertyGridDecimals"] != null) _PropertyGridDecimals = ToolsIO.GetIntValue(node, "PropertyGridDecimals");
            base.Load(node);

            // The saved domain is applied after the value is set, so during load the value is
            // checked against the domain the instance already had.
            if (!is_clone)
            {
				Domain.FromString(node.Attributes["Domain"].Value);
                
			}
        }

		override public void Save(XmlWriter writer) {
            if (!is_clone)
            {
                writer.WriteAttributeString("Domain", Domain.ToString());
            }
            base.Save(writer);

			writer.WriteAttributeString("Value", this.Value.ToString(DB.nfi));
			writer.WriteAttributeString("PropertyGridDecimals", this._PropertyGridDecimals.ToString());
        }

		public override int GetHashCode() {
			return _Value.GetHashCode();
		}

		override public object Clone() {
			// Builds a new instance and sets the value, then CloneValues copies clone_master, the
			// domain and the property-grid settings.
			VarInstanceFloat temp = new VarInstanceFloat();
			temp.Value = Value;
            temp.PropertyGridDecimals = PropertyGridDecimals;
			CloneValues(temp);
			return temp;
		}

    }
}
