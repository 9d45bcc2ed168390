// Stand-in for the Navisworks property types: categories of named properties holding typed values.
using System;
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api
{
    public static class PropertyCategoryNames
    {
        public const string Item = "LcOaNode";
        public const string Geometry = "LcOaGeometryPrimitives";
    }

    public static class DataPropertyNames
    {
        public const string ItemHidden = "LcOaNodeHidden";
        public const string ItemGuid = "LcOaNodeGuid";
        public const string ItemLayer = "LcOaNodeLayer";
        public const string ItemType = "LcOaSceneBaseClassUserName";
    }

    public class PropertyCategory
    {
        readonly List<DataProperty> properties = new List<DataProperty>();

        public PropertyCategory(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public IEnumerable<DataProperty> Properties => properties;

        public PropertyCategory Add(string name, string displayName, VariantData value)
        {
            properties.Add(new DataProperty(name, displayName, value));
            return this;
        }
    }

    public class DataProperty
    {
        public DataProperty(string name, string displayName, VariantData value)
        {
            Name = name;
            DisplayName = displayName;
            Value = value;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public VariantData Value { get; }
    }

    public enum VariantDataType
    {
        None, Double, Int32, Boolean, DisplayString, DateTime, DoubleLength, DoubleAngle, NamedConstant, IdentifierString, DoubleArea, DoubleVolume, Point3D, Point2D
    }

    public class NamedConstant
    {
        public NamedConstant(int value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public int Value { get; }
        public string DisplayName { get; }
        public override string ToString() => DisplayName;
    }

    public class VariantData
    {
        readonly object value;

        VariantData(VariantDataType type, object value)
        {
            DataType = type;
            this.value = value;
        }

        public VariantDataType DataType { get; }

        public static VariantData FromBoolean(bool value) => new VariantData(VariantDataType.Boolean, value);
        public static VariantData FromDisplayString(string value) => new VariantData(VariantDataType.DisplayString, value);
        public static VariantData FromDoubleLength(double value) => new VariantData(VariantDataType.DoubleLength, value);

        T As<T>(params VariantDataType[] types)
        {
            if (Array.IndexOf(types, DataType) < 0)
                throw new InvalidOperationException("VariantData holds " + DataType);
            return (T)value;
        }

        public bool ToBoolean() => As<bool>(VariantDataType.Boolean);
        public string ToDisplayString() => As<string>(VariantDataType.DisplayString);
        public string ToIdentifierString() => As<string>(VariantDataType.IdentifierString);
        public int ToInt32() => As<int>(VariantDataType.Int32);
        public double ToDouble() => As<double>(VariantDataType.Double);
        public double ToDoubleLength() => As<double>(VariantDataType.DoubleLength);
        public double ToDoubleArea() => As<double>(VariantDataType.DoubleArea);
        public double ToDoubleVolume() => As<double>(VariantDataType.DoubleVolume);
        public double ToDoubleAngle() => As<double>(VariantDataType.DoubleAngle);
        public double ToAnyDouble() => As<double>(VariantDataType.Double, VariantDataType.DoubleLength, VariantDataType.DoubleArea, VariantDataType.DoubleVolume, VariantDataType.DoubleAngle);
        public DateTime ToDateTime() => As<DateTime>(VariantDataType.DateTime);
        public NamedConstant ToNamedConstant() => As<NamedConstant>(VariantDataType.NamedConstant);
        public Point3D ToPoint3D() => As<Point3D>(VariantDataType.Point3D);

        public bool IsEqualTo(VariantData other) => other != null && DataType == other.DataType && Equals(value, other.value);
    }
}
