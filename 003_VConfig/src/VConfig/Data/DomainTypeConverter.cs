/*
 * Lets a property grid edit VarInstanceValueType values as text. When the domain lists discrete
 * values, it offers them as a drop-down list, taken from the first variable of the selected
 * descriptor. The descriptor in the context must be a VarInstancePropertyDescriptor, and its
 * varinstances[0] is the variable used both for the list and for the write. Edits go through
 * ConvertFrom, which writes to that variable and returns what it then holds.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace VConfig.Data
{
    public class DomainTypeConverter : StringConverter
    {
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // Assumes the context holds a VarInstancePropertyDescriptor with at least one
            // variable; only the first variable's domain feeds the list.
            VarInstanceValueType v = ((VarInstancePropertyDescriptor)context.PropertyDescriptor).varinstances[0];
            return new TypeConverter.StandardValuesCollection(v.Domain.GetDiscreetValues());
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // False lets the user type values that are not in the list; the variable's own domain
            // check decides whether they are kept.
            return false;
        }
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            VarInstanceValueType v = context != null && context.PropertyDescriptor is VarInstancePropertyDescriptor ? ((VarInstancePropertyDescriptor)context.PropertyDescriptor).varinstances[0] : null;
            if (v == null)
                return false;
            // A domain with no discrete values gets a plain text box instead of a drop-down.
            return v.Domain.GetDiscreetValues().Length > 0 ? true : false;
        }
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || sourceType == typeof(int) || sourceType == typeof(float);
        }
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(int) || destinationType == typeof(float) || destinationType == typeof(string);
        }
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            VarInstanceValueType v = context != null && context.PropertyDescriptor is VarInstancePropertyDescriptor ? ((VarInstancePropertyDescriptor)context.PropertyDescriptor).varinstances[0] : null;
            if (v == null)
                return null;
            try
            {
                // The flag is set only while the assignment runs and is cleared in finally, so a
                // parse or cast exception cannot leave it set.
                DB.UserInputTextChange = true;
                if (value is string) v.ValueString = (string)value;
                else v.SetValue(value);
            }
            finally
            {
                DB.UserInputTextChange = false;
            }
            // Returns what the variable holds now, which can still be the old value if the
            // variable rejected the input.
            return v.GetValue();
        }
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            return value.ToString();
        }
    }
}
