using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Calbedex.Shared.Xml
{
    /// <summary>
    /// Turns objects into XML elements and back: simple values as invariant text, byte arrays as base64,
    /// lists as one "Item" element per entry, other objects as one element per public field or property.
    /// A null value is an element with nil="true".
    /// </summary>
    public class Serializer
    {
        public const string ItemName = "Item";

        /// <summary>The default value for GetValue that means "there is none": the value must be in the XML.</summary>
        public static object GetDBNull()
        {
            return DBNull.Value;
        }

        public static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid);
        }

        public XElement Serialize(object value, string name)
        {
            var element = new XElement(name);
            if (value == null)
                element.SetAttributeValue("nil", "true");
            else if (IsSimple(value.GetType()))
                element.Value = ToText(value);
            else if (value is byte[] bytes)
                element.Value = Convert.ToBase64String(bytes);
            else if (value is IEnumerable list)
                foreach (var item in list)
                    element.Add(Serialize(item, ItemName));
            else
                foreach (var member in Members(value.GetType()))
                    element.Add(Serialize(member.Get(value), member.Name));
            return element;
        }

        public object Deserialize(Type type, XElement element)
        {
            if ((string)element.Attribute("nil") == "true")
                return null;
            var plain = Nullable.GetUnderlyingType(type) ?? type;
            if (IsSimple(plain))
                return FromText(plain, element.Value);
            if (type == typeof(byte[]))
                return Convert.FromBase64String(element.Value);
            if (typeof(IList).IsAssignableFrom(type))
            {
                var itemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type.IsArray ? typeof(List<>).MakeGenericType(itemType) : type);
                foreach (var item in element.Elements(ItemName))
                    list.Add(Deserialize(itemType, item));
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(itemType, list.Count);
                    list.CopyTo(array, 0);
                    return array;
                }
                return list;
            }
            var value = Activator.CreateInstance(type);
            foreach (var member in Members(type))
            {
                var child = element.Element(member.Name);
                if (child != null)
                    member.Set(value, Deserialize(member.Type, child));
            }
            return value;
        }

        /// <summary>Reads the element parentName/name below root as the given type.</summary>
        public object GetValue(Type type, string name, object defaultValue, XElement root, string parentName)
        {
            var element = root.Element(parentName)?.Element(name);
            if (element != null)
                return Deserialize(type, element);
            if (defaultValue is DBNull)
                throw new FormatException("The XML holds no " + parentName + "/" + name + ".");
            return defaultValue;
        }

        static string ToText(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case DateTime d: return d.ToString("o", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        static object FromText(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(Guid)) return new Guid(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        class Member
        {
            public string Name;
            public Type Type;
            public Func<object, object> Get;
            public Action<object, object> Set;
        }

        static IEnumerable<Member> Members(Type type)
        {
            foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                yield return new Member { Name = f.Name, Type = f.FieldType, Get = f.GetValue, Set = f.SetValue };
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
                yield return new Member { Name = p.Name, Type = p.PropertyType, Get = p.GetValue, Set = p.SetValue };
        }
    }
}
