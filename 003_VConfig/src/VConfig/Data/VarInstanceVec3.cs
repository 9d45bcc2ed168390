/*
 * Holds a SlimDX Vector3 variable with no domain limit, and converts it to and from text through
 * ToolsIO for both the property grid and XML. Writes skip equal vectors. When undo logging is on,
 * they go through an undo command instead of being stored here.
 */
using System;
using System.ComponentModel;
using System.Xml;
using SlimDX;
using VConfig.Data.TypeConverters;

namespace VConfig.Data {
	public class VarInstanceVec3 : VarInstanceValueType 
	{
		override public string SimpleTypeName { get { return "Vec3"; } }

		protected Vector3 _Value;

		/// <summary>
		/// Parses a Vector from its string representation.
		/// </summary>
		/// <param name="val">Representation of Vector.</param>
		/// <returns>A Vector value.</returns>
		public static Vector3 Parse(string val) {
			return ToolsIO.ParseVector3(val);
		}

		[TypeConverter(typeof(Vector3Converter))]
		public Vector3 Value {
			get {
				return _Value;
			}
			set {
				// Uses exact component equality, so any change, however small, is logged for undo,
				// with no rounding as the float variable uses.
				if (value == _Value)
					return;
				if (UndoRedo.LogVarInstances) {
					UndoRedo.AddAndExecuteCommand(new VarInstanceValueTypeCommand(this, _Value, value));
					return;
				}
				_Value = value;
				OnValueChanged();
			}
		}

		override public string ValueString {
			get { return ToolsIO.Vector3ToString(Value); }
			set { Value = Parse(value); }
		}

		public VarInstanceVec3() {
		}

		public VarInstanceVec3(Vector3 in_vec)
            : this()
        {
            Value = in_vec;
		}
		public VarInstanceVec3(string in_name, Vector3 in_vec)
            : this(in_vec)
        {
			Name = in_name;
		}

		override public void Load(XmlNode node) {
			// Reads either the legacy element-text format or the Value attribute, and parses both
			// through ValueString.
			if (node.Attributes["Value"] == null)
				ValueString = node.InnerText;
			else
				ValueString = node.Attributes["Value"].Value;
			base.Load(node);
		}

		override public void Save(XmlWriter writer) {
			base.Save(writer);
			// Saves the vector in the ToolsIO text form that Load parses back.
			writer.WriteAttributeString("Value", ValueString);
		}

		public override int GetHashCode() {
			return _Value.GetHashCode();
		}

		override public object Clone() {
			VarInstanceVec3 temp = new VarInstanceVec3();
			temp.Value = Value;
			CloneValues(temp);
			return temp;
		}

		public override void SetValue(object val) {
			try {
				// Unboxing anything but a Vector3 raises InvalidCastException, which is rethrown
				// with the expected type named.
				Value = (Vector3)val;
			} catch (InvalidCastException ice) {
				throw new ApplicationException("Parameter val must be of type: SlimDX.Vector3",ice);
			}
		}

        public override object GetValue()
        {
			return Value;
		}
	}
}
