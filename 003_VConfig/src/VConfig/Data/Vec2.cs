/*
 * Wraps a SlimDX Vector2 as a complex variable whose X and Y are exposed as doubles, and every
 * setter can route the change through a Vec2Command for undo. The components are stored as floats
 * even though the properties take doubles. Save writes X and Y as attributes. Load reads that
 * layout and also an older one with X and Y child nodes.
 */
using System;
using System.ComponentModel;
using System.Xml;
using SlimDX;

namespace VConfig.Data
{
    [TypeConverter(typeof(Vec2Converter))]
    public class Vec2 : VarInstanceComplexType
    {
        private SlimDX.Vector2 _Vec = new SlimDX.Vector2(0, 0);

        [IsVarInstance(typeof(VarInstanceFloat))]
        public double X
        {
            get { return _Vec.X; }
            set
            {
                // Undo only sees changes that show at four decimals: going from 1.00001 to 1.00004
                // rounds to 1.0 on both sides and is stored directly. A logged change keeps the
                // other component as it is and returns without storing.
                if (UndoRedo.LogVarInstances && Math.Round((double)_Vec.X, 4) != Math.Round(value, 4))
                {
                    UndoRedo.AddAndExecuteCommand(new Vec2Command(this, _Vec.X, _Vec.Y, value, _Vec.Y));
                    return;
                }
                // The double is narrowed to float, so precision beyond single precision is lost.
                _Vec.X = (float)value;
            }
        }

        [IsVarInstance(typeof(VarInstanceFloat))]
        public double Y
        {
            get { return _Vec.Y; }
            set
            {
                if (UndoRedo.LogVarInstances && Math.Round((double)_Vec.Y, 4) != Math.Round(value, 4))
                {
                    UndoRedo.AddAndExecuteCommand(new Vec2Command(this, _Vec.X, _Vec.Y, _Vec.X, value));
                    return;
                }
                _Vec.Y = (float)value;
            }
        }

        [Browsable(false)]
        public Vector2 Vec
        {
            get { return _Vec; }
            set
            {
                if (UndoRedo.LogVarInstances)
                {
                    // Logged only if either component differs at four decimals; otherwise both
                    // components are copied directly.
                    if (Math.Round((double)_Vec.X, 4) != Math.Round((double)value.X, 4) || Math.Round((double)_Vec.Y, 4) != Math.Round((double)value.Y, 4))
                    {
                        UndoRedo.AddAndExecuteCommand(new Vec2Command(this, _Vec.X, _Vec.Y, value.X, value.Y));
                        return;
                    }
                }
                _Vec.X = value.X;
                _Vec.Y = value.Y;
            }
        }

        public void SetValue(float x, float y)
        {
            if (UndoRedo.LogVarInstances)
            {
                if (Math.Round((double)_Vec.X, 4) != Math.Round((double)x, 4) || Math.Round((double)_Vec.Y, 4) != Math.Round((double)y, 4))
                {
                    UndoRedo.AddAndExecuteCommand(new Vec2Command(this, _Vec.X, _Vec.Y, x, y));
                    return;
                }
            }
            _Vec.X = (float)x;
            _Vec.Y = (float)y;
        }

        /// <summary>
        /// Same check as SetValue(float, float), reading the source's X and Y properties.
        /// </summary>
        public void SetValue(Vec2 val)
        {
            if (UndoRedo.LogVarInstances)
            {
                if (Math.Round((double)_Vec.X, 4) != Math.Round(val.X, 4) || Math.Round((double)_Vec.Y, 4) != Math.Round(val.Y, 4)) 
                {
                    UndoRedo.AddAndExecuteCommand(new Vec2Command(this, _Vec.X, _Vec.Y, val.X, val.Y));
                    return;
                }
            }
            _Vec.X = (float)val.X;
            _Vec.Y = (float)val.Y;
        }

        /// <summary>
        /// Goes through X and Y, but both start at 0, so no undo command results.
        /// </summary>
        public Vec2() : this(0, 0) { }

        private void SetNames()
        {
            // Each constructor ends with this call, so every new Vec2 starts named Vector.
            Name = "Vector";
        }

        public Vec2(float x, float y)
        {
            // Assigned through the properties, so with undo logging on, a nonzero start value
            // creates an undo command.
            X = x;
            Y = y;
            SetNames();
        }

        public Vec2(double x, double y)
        {
            X = x;
            Y = y;
            SetNames();
        }

        [Browsable(false)]
        public override string Name
        {
            get { return base.Name; }
            set { base.Name = value; }
        }

        public Vec2(SlimDX.Vector2 vec)
        {
            Vec = vec;
            SetNames();
        }

        public override string ToString()
        {
            // Formats with the current culture, whereas Save uses DB.nfi.
            return "(" + X + ","+Y+")";
        }

        public Point2D ToPoint2D()
        {
            return new Point2D((float)X, (float)Y);
        }

        public float Length()
        {
            // Euclidean length; for example, (3, 4) gives 5.
            return (float)Math.Sqrt(X * X + Y * Y);
        }

        public override object Clone()
        {
            Vec2 temp = (Vec2)base.Clone();
            // Gives the copy its own vector built from this instance's components.
            temp._Vec = new Vector2((float)X,(float)Y);
            return temp;
        }

        public override void Save(XmlWriter writer)
        {
            // The components are written with DB.nfi before the base attributes, so Load can parse
            // them with the same format.
            writer.WriteAttributeString("X", _Vec.X.ToString(DB.nfi));
            writer.WriteAttributeString("Y", _Vec.Y.ToString(DB.nfi));
            base.Save(writer);
        }

        public override void Load(XmlNode node)
        {
            base.Load(node);
            // An X attribute selects the current layout, and the Y attribute is then assumed to be
            // present.
            if (node.Attributes["X"] != null)
            {
                // Writes the fields directly, so loading this layout never creates undo commands.
                _Vec.X = float.Parse(node.Attributes["X"].Value, DB.nfi);
                _Vec.Y = float.Parse(node.Attributes["Y"].Value, DB.nfi);
            }
            else
            {
                // Older layout: X and Y are child elements with a Value attribute, and they are
                // assigned through the properties, which apply the undo check.
                X = float.Parse(node.SelectSingleNode("X").Attributes["Value"].Value, DB.nfi);
                Y = float.Parse(node.SelectSingleNode("Y").Attributes["Value"].Value, DB.nfi);
            }
        }
    }
}
