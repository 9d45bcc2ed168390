/*
 * Keeps a static registry of named item interfaces and gives each one a name-keyed table of
 * placeholders that is saved to and loaded from XML. RegisterInterface rejects a second interface
 * with an existing name, so FindInterface can look an interface up by name. Subclasses supply
 * AddToClass and RemoveFromClass, and may add GUI tabs.
 */
namespace VConfig.Data
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Xml;
    using System.Windows.Forms;


    public abstract class OldItemInterface
    {
        private string _Name = "";
        private Hashtable _PlaceHolders = new Hashtable();

        /// <summary>
        /// Shared by all subclasses; it only grows, and each name in it is unique because
        /// RegisterInterface checks before adding.
        /// </summary>
        private static List<OldItemInterface> _AllInterfaces = new List<OldItemInterface>();

        public OldItemInterface(string Name)
        {
            _Name = Name;
        }

        public abstract void AddToClass(ItemClass item_class);
        public abstract void RemoveFromClass(ItemClass item_class);

        public static void RegisterInterface(OldItemInterface item_interface)
        {
            foreach (OldItemInterface i in _AllInterfaces)
            {
                // Names are compared with string equality, which is case-sensitive.
                if (i.Name == item_interface.Name)
                {
                    throw (new System.ApplicationException("An interface with the name: '" + i.Name + "' has aready been registered."));
                }
            }
            _AllInterfaces.Add(item_interface);

        }
        public static List<OldItemInterface> AllInterfaces { get { return _AllInterfaces; } }
        public static OldItemInterface FindInterface(string Name)
        {
            foreach (OldItemInterface i in _AllInterfaces)
            {
                if (i.Name == Name)
                {
                    return i;
                }
            }
            return null;
        }
        
        public string Name { get { return _Name; } }
        public virtual void AddToGUITab(ItemClass item_class, TabControl tabControl)
		{
		}
        
        public void AddPlaceHolder(InterfacePlaceHolder iph)
        {
            // Hashtable.Add throws if a placeholder with the same name is already present.
            _PlaceHolders.Add(iph.Name, iph);
        }

        public Hashtable PlaceHolders { get { return _PlaceHolders; } }

        public virtual void Save(XmlWriter writer)
        {
            // Writes an attribute, so the caller must already have opened the element for this
            // interface.
            writer.WriteAttributeString("Name", Name);
            writer.WriteStartElement("Placeholders");
            foreach (object o in PlaceHolders.Values)
            {
                writer.WriteStartElement("Placeholder");

                InterfacePlaceHolder iph = o as InterfacePlaceHolder;
                iph.Save(writer);

                writer.WriteEndElement();
            }
            writer.WriteEndElement();

        }

        public virtual void Load(XmlNode node, ItemClass parent)
        {
            // The name is not read back here; it stays as given to the constructor, and only the
            // placeholders are rebuilt.
            _PlaceHolders.Clear();
            // This relative path matches the Placeholders/Placeholder nesting that Save writes.
            XmlNodeList placeholder_nodes = node.SelectNodes("Placeholders/Placeholder");
            foreach (XmlNode pnode in placeholder_nodes)
            {
                InterfacePlaceHolder placeholder = new InterfacePlaceHolder();
                placeholder.Load(pnode, parent);
                AddPlaceHolder(placeholder);
            }
        }


    }
}
