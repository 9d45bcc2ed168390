/*
 * Exposes one Direct3D 11 effect variable as a PropertyDescriptor so a property grid can show and
 * edit a shader parameter. GetValue reads the variable straight from the effect and ignores the
 * component argument. It returns vectors as Vector4, or as System.Drawing.Color when tagged as a
 * color widget, and int, float or bool scalars as those types. SetValue writes back by matching
 * the runtime type of the incoming value. The reported property and component types come from the
 * current value, so they stay in step with what GetValue returns.
 */
using System;
using System.Text;

using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using System.ComponentModel;

namespace VConfig.Data
{
    internal class EffectPropertyDescriptor : PropertyDescriptor
    {

        private EffectVariable variable;
        private string description = "";

        public EffectPropertyDescriptor(EffectVariable p, String name) : base(name, null)
        {
            
            variable = p;

            // set the description

            EffectVariable sv = p.GetAnnotationByName("UIName");

            // Only a valid "UIName" annotation that has a string form supplies the description
            // text; otherwise it stays empty.
            if (sv != null && sv.IsValid && sv.AsString() != null)
            {
                description = sv.AsString().GetString();
            }
        
        }


        public override AttributeCollection Attributes
        {
            get { return new AttributeCollection(null); }
        }


        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override Type ComponentType
        {
            get
            {
                // The type is found by reading the value, so an invalid or unsupported variable
                // reports string, because GetValue then returns "none".
                return (GetValue(null).GetType());
            }
        }

        public override string DisplayName
        {
            get
            {
                // The shown name comes from the effect variable itself, not from the UIName
                // annotation or the name given to the constructor.
                return variable.Description.Name;
            }
        }

        public override string Description
        {
            get
            {
                return description;
            }
        }

        public override object GetValue(object component)
        {
            if (!variable.IsValid)
            {
                return "none";
            } 

            EffectVariable annot = variable.GetAnnotationByName("UIWidget");


            EffectVectorVariable vector = variable.AsVector();

            if (vector != null && vector.IsValid)
            {

                Vector4 val = vector.GetVector();

                if (annot != null && annot.IsValid)
                {

                    // A "Color" widget annotation turns the vector into a color, scaling each 0..1
                    // component by 255 with truncation, so 0.5 becomes 127.
                    if (annot.AsString() != null && annot.AsString().GetString() == "Color")
                    {
                        int alpha = 255;

                        // Three-component colors get full alpha 255; only a four-column vector
                        // supplies its own W as alpha.
                        if (vector.GetVariableType().Description.Columns == 4)
                        {
                            alpha = (int)(val.W * 255);
                        }

                        return System.Drawing.Color.FromArgb(alpha,
                                        (int)(val.X * 255),
                                        (int)(val.Y * 255),
                                        (int)(val.Z * 255));
                    }
                }

                // Vectors without a color widget come back as raw Vector4 values.
                return val;

            }

            EffectScalarVariable scalar = variable.AsScalar();

            if (scalar != null && scalar.IsValid)
            {
                // Scalar types other than int, float or bool fall through to the "none" result
                // below.
                switch (scalar.GetVariableType().Description.Type)
                {
                    case SlimDX.D3DCompiler.ShaderVariableType.Int:
                        return scalar.GetInt();

                    case SlimDX.D3DCompiler.ShaderVariableType.Float:
                        return scalar.GetFloat();

                    case SlimDX.D3DCompiler.ShaderVariableType.Bool:
                        return scalar.GetBool();
                }

            }
           
            return "none";
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override string Name
        {
            get { return variable.Description.Name; }
        }

        public override Type PropertyType
        {
            get
            {
                // Derived from the live value in the same way as ComponentType, so it reports
                // string whenever GetValue yields "none".
                return (GetValue(null).GetType());
            }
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
            EffectVectorVariable vector = variable.AsVector();
            EffectScalarVariable scalar = variable.AsScalar();

            // A Color is converted to Color4 before writing, the reverse of the 255 scaling in
            // GetValue.
            if (value is System.Drawing.Color && vector != null)
            {
                System.Drawing.Color c = (System.Drawing.Color) value;
                vector.Set(new Color4(c));
            }

            if (value is Vector4 && vector != null)
            {
                vector.Set((Vector4)value);
            }

            // Values of any other type, such as the "none" string, are not written.
            if (scalar != null)
            {
                if (value is int)
                {
                    scalar.Set((int)value);
                }

                if (value is bool)
                {
                    scalar.Set((bool)value);
                }

                if (value is float)
                {
                    scalar.Set((float)value);
                }
            }

        }

    }


}
