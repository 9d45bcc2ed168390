/*
 * Abstract base for plugins that keep per-class data on item classes, keyed by a function Guid,
 * and persist it as XML at both a global and a per-class level. Subclasses must implement every
 * member except the class-cache pair.
 */
using System;

namespace VConfig.Data
{
    public abstract class PluginClass 
    {
        public abstract bool VariablesUpdated(ClassInstance object_instance, ItemClass item_class, Guid FunctionID, Scene scene);


        public abstract void PreparePlugin();


        /// <summary>
        /// Public field starting at 1; nothing in this class reads it.
        /// </summary>
        public int version = 1;
        public abstract void Copy(System.Guid FunctionID, System.Guid NewFunctionID);

        public abstract void Clear();

        public abstract bool AddToControl(System.Windows.Forms.Control control, System.Guid FunctionID);

        public abstract void SetFormItemClass(ItemClass item_class, System.Guid FunctionID);

        public abstract string GetName();

        public abstract string TagClass();
        public abstract string TagClassGlobal();


        public abstract void LoadGlobal(System.Xml.XmlNode node);
        public abstract void Load(System.Xml.XmlNode node, ItemClass item_class);

        public abstract void SaveGlobal(System.Xml.XmlWriter sw);
        public abstract void Save(System.Xml.XmlWriter sw, ItemClass item_class, Guid FunctionID);

        /// <summary>
        /// Empty by default, so a plugin that does not override this pair writes and reads no cache
        /// data.
        /// </summary>
        public virtual void SaveClassCache(System.Xml.XmlWriter writer, ItemClass ic)
        {
        }

        public virtual void LoadClassCache(System.Xml.XmlNode node, ItemClassProxy ic)
        {

        }



    }
}
