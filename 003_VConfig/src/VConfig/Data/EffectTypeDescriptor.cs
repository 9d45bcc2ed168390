/*
 * Presents the global variables of a Direct3D11 effect as properties, for any consumer that reads
 * objects through ICustomTypeDescriptor, such as a property grid. Everything except the property
 * list is answered by TypeDescriptor's default reflection over this wrapper. GetProperties builds
 * one EffectPropertyDescriptor per qualifying effect variable, with this object as owner.
 */
using System;
using System.ComponentModel;
using SlimDX.Direct3D11;

namespace VConfig.Data
{
    public class EffectTypeDescriptor : ICustomTypeDescriptor
    {
        Effect effect;

        public EffectTypeDescriptor(Effect effect)
        {
            this.effect = effect;
        }

        public string GetClassName()
        {
            // Passing true makes TypeDescriptor skip this custom descriptor and use plain
            // reflection, which avoids calling back into these methods.
            return TypeDescriptor.GetClassName(this, true);
        }

        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        public string GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            // The attribute filter is ignored, so filtered and unfiltered requests return the same
            // set.
            return GetProperties();
        }

        public PropertyDescriptorCollection GetProperties()
        {
            // A new collection is built on each call from the effect's current description.
            PropertyDescriptorCollection properties = new PropertyDescriptorCollection(null);
            EffectDescription description = effect.Description;
            for (int i = 0; i < description.GlobalVariableCount; i++)
            {
                EffectVariable variable = effect.GetVariableByIndex(i);
                // Variables whose semantic is anything other than the empty string are skipped. Of
                // the rest, only those for which AsScalar or AsVector returns non-null are listed,
                // under the variable's own name.
                if (variable.Description.Semantic == "")
                {
                    EffectScalarVariable scalar = variable.AsScalar();
                    EffectVectorVariable vector = variable.AsVector();
                    if (scalar != null || vector != null)
                    {
                        properties.Add(new EffectPropertyDescriptor(variable, variable.Description.Name));
                    }
                }
            }
            return properties;
        }
    }
}
