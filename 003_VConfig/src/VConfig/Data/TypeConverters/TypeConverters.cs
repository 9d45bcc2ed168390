using System;
using System.ComponentModel;
using System.Globalization;
using SlimDX;

namespace VConfig.Data.TypeConverters
{
	/// <summary>
	/// Shows a value variable in the property grid by its ValueString and sets it from text.
	/// </summary>
	public class ValueConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is VarInstanceValueType)
				return ((VarInstanceValueType)value).ValueString;
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is string && context != null && context.PropertyDescriptor != null)
			{
				VarInstanceValueType current = context.PropertyDescriptor.GetValue(context.Instance) as VarInstanceValueType;
				if (current != null)
				{
					current.ValueString = (string)value;
					return current;
				}
			}
			return base.ConvertFrom(context, culture, value);
		}

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			VarInstanceValueType v = Current(context);
			return v != null && v.Domain.GetDiscreetValues().Length > 0;
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			VarInstanceValueType v = Current(context);
			return new StandardValuesCollection(v == null ? new object[] { } : v.Domain.GetDiscreetValues());
		}

		private static VarInstanceValueType Current(ITypeDescriptorContext context)
		{
			if (context == null) return null;
			if (context.Instance is VarInstanceValueType) return (VarInstanceValueType)context.Instance;
			if (context.PropertyDescriptor != null && context.Instance != null)
				return context.PropertyDescriptor.GetValue(context.Instance) as VarInstanceValueType;
			return null;
		}
	}

	/// <summary>
	/// Vector3 as "x; y; z" with expandable X, Y and Z.
	/// </summary>
	public class Vector3Converter : ExpandableObjectConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is Vector3)
			{
				Vector3 v = (Vector3)value;
				return v.X.ToString(DB.nfi) + "; " + v.Y.ToString(DB.nfi) + "; " + v.Z.ToString(DB.nfi);
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is string)
			{
				string[] p = ((string)value).Split(';');
				if (p.Length != 3)
					throw new ArgumentException("Expected three values separated by ';'");
				return new Vector3(float.Parse(p[0].Trim(), DB.nfi), float.Parse(p[1].Trim(), DB.nfi), float.Parse(p[2].Trim(), DB.nfi));
			}
			return base.ConvertFrom(context, culture, value);
		}

		public override bool GetCreateInstanceSupported(ITypeDescriptorContext context) { return true; }

		public override object CreateInstance(ITypeDescriptorContext context, System.Collections.IDictionary propertyValues)
		{
			return new Vector3((float)propertyValues["X"], (float)propertyValues["Y"], (float)propertyValues["Z"]);
		}
	}

	/// <summary>
	/// A name picked from a list of the model's names.
	/// </summary>
	public abstract class NameListConverter : StringConverter
	{
		protected abstract string[] GetNames();

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context) { return true; }

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) { return true; }

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			string[] names = DB.model == null ? new string[] { } : GetNames();
			Array.Sort(names);
			string[] with_none = new string[names.Length + 1];
			with_none[0] = "";
			names.CopyTo(with_none, 1);
			return new StandardValuesCollection(with_none);
		}
	}

	/// <summary>
	/// The model's material names.
	/// </summary>
	public class MaterialConv : NameListConverter
	{
		protected override string[] GetNames() { return DB.model.GetMaterialNames(); }
	}

	/// <summary>
	/// The model's element names.
	/// </summary>
	public class ElementConv : NameListConverter
	{
		protected override string[] GetNames() { return DB.model.GetElementNames(); }
	}

	/// <summary>
	/// A domain shown and edited as its text form (see IDomain.ToString/FromString).
	/// </summary>
	public class DomainConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is IDomain)
				return value.ToString();
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is string && context != null && context.Instance is VarInstanceValueType)
			{
				IDomain domain = ((VarInstanceValueType)context.Instance).Domain;
				domain.FromString((string)value);
				return domain;
			}
			return base.ConvertFrom(context, culture, value);
		}
	}
}

namespace VConfig.Data
{
	/// <summary>
	/// Vec2 as "x; y" with expandable X and Y.
	/// </summary>
	public class Vec2Converter : ExpandableObjectConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is Vec2)
			{
				Vec2 v = (Vec2)value;
				return v.X.ToString(DB.nfi) + "; " + v.Y.ToString(DB.nfi);
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is string)
			{
				string[] p = ((string)value).Split(';');
				if (p.Length != 2)
					throw new ArgumentException("Expected two values separated by ';'");
				Vec2 v = null;
				if (context != null && context.PropertyDescriptor != null && context.Instance != null)
					v = context.PropertyDescriptor.GetValue(context.Instance) as Vec2;
				if (v == null) v = new Vec2();
				v.SetValue(float.Parse(p[0].Trim(), DB.nfi), float.Parse(p[1].Trim(), DB.nfi));
				return v;
			}
			return base.ConvertFrom(context, culture, value);
		}
	}

}
