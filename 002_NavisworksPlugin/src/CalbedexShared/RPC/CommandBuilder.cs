using Calbedex.Shared.Xml;
using System;
using System.Xml.Linq;

namespace CalbedexShared.RPC
{
    public partial class BaseClient
    {
        /// <summary>
        /// Builds one command of the XML protocol: &lt;Command name="..." version="..."&gt; with one element per argument.
        /// </summary>
        public class CommandBuilder
        {
            readonly Serializer serializer = new Serializer();

            public XElement Xml { get; }

            public CommandBuilder(string name, int version)
            {
                Xml = new XElement("Command", new XAttribute("name", name), new XAttribute("version", version));
            }

            /// <summary>Adds a string, number, flag or enum value.</summary>
            public CommandBuilder AddArgumentSimple(string name, object value)
            {
                if (value != null && !Serializer.IsSimple(value.GetType()))
                    throw new ArgumentException("Argument " + name + " is not a simple value.", name);
                return AddArgument(name, value);
            }

            /// <summary>Adds any value the serializer writes: objects, lists, byte arrays, nullable values.</summary>
            public CommandBuilder AddArgument(string name, object value)
            {
                Xml.Add(serializer.Serialize(value, name));
                return this;
            }
        }
    }
}
