/*
 * Presents one or more selected complex variables to a PropertyGrid as a single set of properties.
 * GetProperties walks each instance's variables recursively and groups value-type variables by
 * category and display name. A group becomes a property only if it has at least one member per
 * selected instance and all members agree on category, description, user-input flag, domain text
 * and value type. VarInstancePropertyDescriptor reads and writes every member of its group
 * together and shows "<several>" when the values differ. An editable Name property is added only
 * when exactly one instance is selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using VConfig.Data.TypeConverters;

namespace VConfig.Data
{
    public class VarInstanceComplexTypeDescriptor : ICustomTypeDescriptor
    {
        /// <summary>
        /// The selected instances whose shared properties are shown.
        /// </summary>
        List<VarInstanceComplexType> varinstances;
        public VarInstanceComplexTypeDescriptor(List<VarInstanceComplexType> l) { varinstances = l; }

        public string GetClassName() { return TypeDescriptor.GetClassName(this, true); }

        public AttributeCollection GetAttributes() { return TypeDescriptor.GetAttributes(this, true); }
        public string GetComponentName() { return TypeDescriptor.GetComponentName(this, true); }
        public TypeConverter GetConverter() { return TypeDescriptor.GetConverter(this, true); }
        public EventDescriptor GetDefaultEvent() { return TypeDescriptor.GetDefaultEvent(this, true); }
        public PropertyDescriptor GetDefaultProperty() { return TypeDescriptor.GetDefaultProperty(this, true); }
        public object GetEditor(Type editorBaseType) { return TypeDescriptor.GetEditor(this, editorBaseType, true); }
        public EventDescriptorCollection GetEvents(Attribute[] attributes) { return TypeDescriptor.GetEvents(this, attributes, true); }
        public EventDescriptorCollection GetEvents() { return TypeDescriptor.GetEvents(this, true); }
        /// <summary>
        /// The descriptor itself is the owner, because the property descriptors hold their own
        /// references to the variables.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor pd) { return this; }
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes) { return GetProperties(); }

        /// <summary>
        /// Keeps only value-type variables with a non-empty PropertyGridCategory, and recurses into
        /// nested complex variables. Example: two selected instances that each hold a variable
        /// named "Intensity" in category "Light" give one key ("Light", "Intensity") holding two
        /// entries.
        /// </summary>
        private void AddValueTypes(VarInstanceComplexType vc, Dictionary<KeyValuePair<string, string>, List<VarInstanceValueType>> list)
        {
            foreach (VarInstance item in vc.Variables)
            {
                VarInstanceValueType vivt = item as VarInstanceValueType;
                if (vivt != null && vivt.PropertyGridCategory != null && vivt.PropertyGridCategory != "")
                {    // The VariableInstanceValue must contain data for the property grid
                    // An empty PropertyGridName falls back to the variable's Name, so variables
                    // with matching names in different instances share a key.
                    string PropertyGridName = vivt.PropertyGridName == "" ? vivt.Name : vivt.PropertyGridName;
                    KeyValuePair<string, string> category_item = new KeyValuePair<string, string>(vivt.PropertyGridCategory, PropertyGridName);
                    if (!list.ContainsKey(category_item))
                        list.Add(category_item, new List<VarInstanceValueType>());

                    list[category_item].Add(vivt);
                }
                else if (item is VarInstanceComplexType)
                {
                    AddValueTypes(item as VarInstanceComplexType, list);
                }
            }
        }

        public PropertyDescriptorCollection GetProperties()
        {

            // Add all
            Dictionary<KeyValuePair<string, string>, List<VarInstanceValueType>> list = new Dictionary<KeyValuePair<string, string>, List<VarInstanceValueType>>();
            foreach (VarInstanceComplexType varinstance in varinstances)
            {
                AddValueTypes(varinstance, list);
            }

            PropertyDescriptorCollection pdc = new PropertyDescriptorCollection(null);

            // The name can only be edited with a single selection, since several instances cannot
            // share one name.
            if (varinstances.Count == 1)
                pdc.Add(new VarInstanceNamePropertyDescriptor(varinstances[0]));


            // Add the VarInstance
            foreach (List<VarInstanceValueType> item in list.Values)
            {
                // With two instances selected, a group of one means another instance lacks that
                // variable, so it is left out.
                if (item.Count >= varinstances.Count)
                {
                    object left_val = item[0].GetValue();
                    IDomain left_domain = item[0].Domain;
                    String left_category = item[0].PropertyGridCategory;
                    String left_description = item[0].Description;
                    Boolean left_user_input = item[0].UserInput;

                    Boolean uniform = true;
                    // Every member, the first included, is compared with the first member. A null
                    // Domain on any member makes the group non-uniform, and it is checked before
                    // left_domain is used.
                    foreach (VarInstanceValueType vivt in item)
                    {
                        // Check if all attributes are the same (I know - I should make this better)
                        if (vivt.PropertyGridCategory != left_category
                            || vivt.Description != left_description
                            || vivt.UserInput != left_user_input
                            || vivt.Domain == null || vivt.Domain.ToString() != left_domain.ToString()
                            || vivt.GetValue().GetType() != left_val.GetType())
                        {
                            uniform = false;
                        }
                    }

                    if (uniform)
                    {
                        pdc.Add(new VarInstancePropertyDescriptor(item));
                    }
                }
            }

            return pdc;
        }

    }

    /// <summary>
    /// Edits the instance name through the VarInstance.Name setter. That setter may add a number to
    /// avoid a clash, and on a clone it reports error 99 and keeps the old name.
    /// </summary>
    class VarInstanceNamePropertyDescriptor : PropertyDescriptor
    {
        public VarInstance varinstance;

        public VarInstanceNamePropertyDescriptor(VarInstance v)
            : base(v.Name, null)
        {
            varinstance = v;
        }
        public override bool CanResetValue(object component) { return false; }
        public override Type ComponentType
        {
            // The type is taken from the current value, which here is the name string.
            get { return GetValue(null).GetType(); }
        }
        public override string DisplayName
        {
            get { return "Name"; }
        }

        // Description of VarInstance
        public override string Description
        {
            get
            {
                return "Name of the class instance";
            }
        }
        public override object GetValue(object component)
        {
            return varinstance.Name;
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override string Name
        {
            get { return "Name"; }
        }

        public override Type PropertyType
        {
            get { return GetValue(null).GetType(); }
        }

        public override void ResetValue(object component)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            return true;
        }

        public override void SetValue(object component, object value)
        {
            varinstance.Name = (string)value;
        }
    }



    class VarInstancePropertyDescriptor : PropertyDescriptor
    {
        public List<VarInstanceValueType> varinstances;
        /// <summary>
        /// The base name comes from the first member's Name, while the Name override below prefers
        /// PropertyGridName.
        /// </summary>
        public VarInstancePropertyDescriptor(List<VarInstanceValueType> vi)
            : base(vi[0].Name, null)
        {
            varinstances = vi;
        }

        // Category of attribute
        public override AttributeCollection Attributes
        {
            // A domain with discrete values gets DomainTypeConverter so the grid offers a list.
            // Otherwise a Vec3 gets Vector3Converter. Every property gets its category.
            get
            {
                // Category of VarInstances set the category of the item in the GridView
                Attribute a = new CategoryAttribute(varinstances[0].PropertyGridCategory);

                // If the domain of the VarInstance contains a list of strings then there is an enumeration and the DomainTypeConverter must be used
                TypeConverterAttribute t = (varinstances[0].Domain.GetDiscreetValues().Length != 0) ? new TypeConverterAttribute(typeof(DomainTypeConverter)) : null;

                // If it is a Vector3 then use the Vector3Converter (the Vector3 converter should be rewritten because it is not flexible enough)
                if (t == null && varinstances[0] is VarInstanceVec3)
                    t = new TypeConverterAttribute(typeof(Vector3Converter));

                if (t != null)
                    return new AttributeCollection(new Attribute[] { a, t });
                else
                    return new AttributeCollection(new Attribute[] { a });
            }
        }

        public override bool CanResetValue(object component) { return false; }

        public override Type ComponentType
        {
            get { return GetValue(null).GetType(); }
        }

        public override string DisplayName
        {
            get { return Name; ; }
        }

        // Description of VarInstance
        public override string Description
        {
            get
            {
                return varinstances[0].Description;
            }
        }

        public override object GetValue(object component)
        {
            // Returns the shared value only when every member's value is equal; a single
            // difference gives the string "<several>".
            object val = varinstances[0].GetValue();

            // Make sure all are the same type before checking value
            foreach (VarInstanceValueType item in varinstances)
            {
                if (!item.GetValue().Equals(val))
                    return "<several>";
            }

            // Make floating point valus less confusing by setting fewer decimals (This is just a cosmetic thing)
            
            if (varinstances[0] is VarInstanceFloat)
            {
                // When a value is returned from PropertyGrid the new value is converted to a string
                // with a number of decimals. This causes 1.14678 to become 1.147 and when back again becomes 1.147
                int decimals = (varinstances[0] as VarInstanceFloat).PropertyGridDecimals;
                // The mask adds one zero per decimal, so PropertyGridDecimals 3 gives "0.000" and
                // 1.14678 is shown as "1.147".
                string mask = "0.";
                while (decimals-- > 0)
                    mask += "0";

                return ((double)val).ToString(mask);
            }

            return val;
        }

        public override bool IsReadOnly
        {
            // Read-only follows the first member only; the uniformity check guarantees every
            // member shares its UserInput flag.
            get { return !varinstances[0].UserInput; }
        }

        public override string Name
        {
            get { return varinstances[0].PropertyGridName != "" ? varinstances[0].PropertyGridName : varinstances[0].Name; }
        }

        public override Type PropertyType
        {
            // The type follows the current value, so it is String whenever "<several>" or a
            // formatted float is returned.
            get { return GetValue(null).GetType(); }
        }

        public override void ResetValue(object component)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            return true;
        }

        public override void SetValue(object component, object value)
        {
            // The shared flag is set for the duration of the writes and cleared once every member
            // has been updated.
            DB.UserInputTextChange = true;

            foreach (VarInstanceValueType item in varinstances)
            {
                if (value is String)
                    // The ValueString does not handle undo/redo or more advanced functionality such 
                    // as event calling when value changed - but it does not crash when error in input occures
                    item.ValueString = (String)value;
                else
                    item.SetValue(value);

            }

            DB.UserInputTextChange = false;
        }


    }
}
