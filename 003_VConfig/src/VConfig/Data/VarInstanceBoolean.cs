/*
 * Boolean variable whose text form uses configurable strings for true and false. The Value setter
 * checks the Domain, ignores a value that has not changed, and sends real changes through an
 * undo/redo command when logging is on; otherwise it assigns the value and raises the change
 * event. The Domain and the true/false strings are loaded and saved only on the clone master, and
 * clones read the strings from their master. ValueString converts between those strings and the
 * bool.
 */
using System;
using VConfig.Data.TypeConverters;
using System.Xml;

namespace VConfig.Data
{
    [System.ComponentModel.TypeConverter(typeof(ValueConverter))]
    public class VarInstanceBoolean : VarInstanceValueType
    {
        protected bool _Value = false;
        private string _TrueValue = "True"; //"True/False are standard values"
        private string _FalseValue = "False";

        public static bool Parse(string val)
        {
            return bool.Parse(val);
        }

        public override String SimpleTypeName { get { return "Bool"; } }

        public bool Value
        {
            get { return _Value; }
            set
            {
                // A value outside the Domain is reported with error code 98 and the stored value
                // is left as it was.
                if (Domain.ValidValue(value))
                {
                    if (value == _Value)  // Do not change value - setting same value may occur after cloning
                    {
                        return;
                    }
                    else if (UndoRedo.LogVarInstances && _Value != value)
                    {
                        // When undo logging is on, this branch only hands the old and new values
                        // to a command and does not assign _Value itself.
                        UndoRedo.AddAndExecuteCommand(new VarInstanceValueTypeCommand(this, _Value, value));
                    }
                    else
                    {
                        _Value = value;
                        OnValueChanged();
                    }
                }
                else
                {
                    Tools.CallError("VarInstanceBoolean: Value " + value.ToString() + " for variable \"" + Name + "\" is outside of the valid domain: " + Domain.ToString(), 98, ErrorLevel.Error);
                }
            }
        }

        public override string ToString()
        {
            if (!Value)
                return FalseValue;
            else
                return TrueValue;
        }

        /// <summary>
        /// A clone always reads the string from its clone master, so a value assigned on the clone
        /// is not what its getter returns.
        /// </summary>
        public string TrueValue { get { if (!is_clone) return _TrueValue; else return (clone_master as VarInstanceBoolean).TrueValue; } set { _TrueValue = value; } }
        public string FalseValue { get { if (!is_clone) return _FalseValue; else return (clone_master as VarInstanceBoolean).FalseValue; } set { _FalseValue = value; } }

        public override String ValueString
        {
            get
            {
                if (!Value)
                    return FalseValue;
                else
                    return TrueValue;
            }
            set
            {
                // Comparison is exact and case-sensitive, and any other text means false. With
                // TrueValue "Yes", the input "yes" sets false.
                Value = value == TrueValue;
            }
        }

        public override void Load(XmlNode node)
        {
            // The Domain is read before base.Load and the Value assignment, so the value is
            // checked against the domain from the file.
            if (!is_clone)
            {
                Domain.FromString(node.Attributes["Domain"].Value);
                TrueValue = ToolsIO.GetStringValue(node, "TrueValue");
                FalseValue = ToolsIO.GetStringValue(node, "FalseValue");
            }

            base.Load(node);
            Value = ToolsIO.GetBoolValue(node, "Value");
        }

        public override void Save(XmlWriter writer)
        {
            if (!is_clone)
            {
                writer.WriteAttributeString("Domain", Domain.ToString());
                writer.WriteAttributeString("TrueValue", TrueValue);
                writer.WriteAttributeString("FalseValue", FalseValue);
            }
            base.Save(writer);
            writer.WriteAttributeString("Value", Value.ToString());
        }

        /// <summary>
        /// Builds the copy directly instead of taking the reflection-based base Clone path. The
        /// value goes through the validating setter before CloneValues runs.
        /// </summary>
        public override object Clone()
        {
            VarInstanceBoolean vivb = new VarInstanceBoolean();
            vivb.Value = Value;
            CloneValues(vivb);
            
            return vivb;
        }
        public override int GetHashCode()
        {
            return _Value.GetHashCode();
        }

        #region Constructors
        public VarInstanceBoolean()
        {
        }
        /// <summary>
        /// Sets the field directly, bypassing the domain check, undo logging and the change event.
        /// </summary>
        public VarInstanceBoolean(bool val)
        {
            _Value = val;
        }
        /// <summary>
        /// Unlike the single-argument constructor, this goes through the Name and Value setters, so
        /// naming and domain rules apply.
        /// </summary>
        public VarInstanceBoolean(string name, bool val)
        {
            Name = name;
            Value = val;
        }
        #endregion

        #region VarInstanceValueType members

        /// <summary>
        /// Only a boxed bool is accepted. Any other type turns the InvalidCastException into an
        /// ApplicationException.
        /// </summary>
        public override void SetValue(object val)
        {
            try
            {
                this.Value = (bool)val;
            }
            catch (InvalidCastException e)
            {
                throw new ApplicationException("Parameter val must be of type: bool", e);
            }
        }

        public override object GetValue()
        {
            return Value;
        }

        #endregion
    }
}
