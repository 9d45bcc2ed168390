/*
 * Describes one function entry of an ItemClass, linked by PluginId to a class plugin that is
 * handed this entry's FunctionId when copying and saving. Setting Name keeps names unique among
 * the owning item class's functions by appending a counter, then raises OnNameChanged. Copy, Save
 * and Load each look the plugin up by name and pass it the function ids or the XML, so the
 * plugin's data follows the entry. Placeholder entries ignore renames and carry no plugin details.
 */
using System;
using System.Xml;
using System.ComponentModel;

namespace VConfig.Data
{
    public class FuncSpec
    {

        private bool _IsParentPlaceHolder = false;
        private String _Description;
        private String _Name;
        /// <summary>
        /// Every new entry starts with a fresh id; Load replaces it with the stored one.
        /// </summary>
        private System.Guid _FunctionId = System.Guid.NewGuid();
        private String _PluginId;
        private ItemClass _Item_Class;

        [Browsable(false)]
        public Guid FunctionId
        {
            get
            {
                return _FunctionId;
            }
            set
            {
                _FunctionId = value;
            }
        }

        public event EventHandler OnNameChanged;

        


        public String Description
        {
            get
            {
                return _Description;
            }
            set
            {
                _Description = value;
            }
        }


        [Browsable(false)]
        public bool IsParentPlaceHolder
        {
            get
            {
                return _IsParentPlaceHolder;
            }
            set
            {
                _IsParentPlaceHolder = value;
            }
        }


        public FuncSpec Copy()
        {
            // MemberwiseClone keeps the same Item_Class, name, description and OnNameChanged
            // subscribers; only the id is renewed so the plugin can hold separate data for the
            // clone.
            FuncSpec ret = (FuncSpec)MemberwiseClone();

            ret._FunctionId = Guid.NewGuid();
            PluginClass plug = GetPlugin();
            if (plug != null)
            {
                // The plugin is asked to duplicate what it keeps under the old id into the new id.
                plug.Copy(_FunctionId, ret._FunctionId);
            }
            
            return ret;
        }



        protected void _OnNameChanged(object sender, EventArgs e)
        {

            if (OnNameChanged != null)
            {
                // The event is raised with this entry as sender, whatever sender was passed in.
                OnNameChanged(this, e);
            }

        }


        public String Name
        {
            get
            {
                return _Name;
            }
            set
            {
                // Placeholders ignore renames entirely, and no event is raised for them.
                if (!IsParentPlaceHolder)
                {
                    _Name = value;

                    if (Item_Class != null)
                    {
                        bool pass = false;
                        int index = 1;
                        // Example: setting "Blur" when another function is already "Blur" gives
                        // "Blur1"; if "Blur1" is also taken the next pass tries "Blur2", each
                        // attempt built from the requested value rather than the previous attempt.
                        while (!pass)
                        {
                            pass = true;

                            foreach (FuncSpec o in Item_Class.Functions)
                            {
                                // The entry itself is skipped, so reassigning its current name
                                // adds no suffix.
                                if (o != this && (o.Name == _Name))
                                {
                                    pass = false;

                                }

                            }

                            if (!pass)
                            {
                                _Name = value + index;
                            }
                            index++;



                        }

                    }

                   

                    _OnNameChanged(this, new EventArgs());

                }

            }

        }


        [Browsable(false)]
        public String PluginId
        {
            get
            {
                return _PluginId;
            }
        }


        [Browsable(false)]
        public ItemClass Item_Class
        {
            get
            {
                return _Item_Class;
            }
        }






        public PluginClass
        GetPlugin()
        {
            // Matched by GetName against PluginId; null comes back when no loaded plugin matches,
            // and the callers then skip the plugin step.
            foreach (PluginClass o in DB.plugin_manager.class_plugins)
            {
                if (o.GetName() == PluginId)
                {
                    return o;
                }
            }

            return null;
        }




        public FuncSpec(String PluginId, ItemClass item_class)
        {
            _Item_Class = item_class;
            // Name is assigned through the property so the plugin id passes through the uniqueness
            // check; IsParentPlaceHolder is still false here, so the assignment takes effect.
            Name = PluginId;
            _PluginId = PluginId;
        }


        public void
        Save(XmlWriter writer)
        {
            // Only attributes are written here, so the caller must already have opened the element
            // that holds them.
            writer.WriteAttributeString("Name", this.Name);
            writer.WriteAttributeString("PluginId", PluginId);
            writer.WriteAttributeString("FunctionId", FunctionId.ToString());
            writer.WriteAttributeString("IsParentPlaceHolder", this.IsParentPlaceHolder.ToString());
            writer.WriteAttributeString("Description", this.Description);


            if (!IsParentPlaceHolder)
            {
                // Non-placeholder entries always get a PluginDetails element, left empty when the
                // plugin cannot be found.
                writer.WriteStartElement("PluginDetails");

                PluginClass plugin = GetPlugin();
                
                if (plugin != null)
                {
                    plugin.Save(writer, Item_Class, FunctionId);
                }

                writer.WriteEndElement();
            }

        }

        public static FuncSpec
        Load(XmlNode node, ItemClass item_class)
        {
            FuncSpec spec = new FuncSpec(node.Attributes["PluginId"].Value, item_class);
            // The stored name is set before IsParentPlaceHolder is read back, since a placeholder
            // would ignore the assignment; it still runs through the uniqueness check.
            spec.Name = node.Attributes["Name"].Value;
            // Overwrites the random id from the constructor so the entry keeps the id it was saved
            // with.
            spec.FunctionId = new System.Guid(node.Attributes["FunctionId"].Value);
            spec.IsParentPlaceHolder = Boolean.Parse(node.Attributes["IsParentPlaceHolder"].Value);
            spec.Description = ToolsIO.GetStringValue(node, "Description");


            if (!spec.IsParentPlaceHolder)
            {
                PluginClass plugin = spec.GetPlugin();

                if (plugin != null)
                {
                    // The plugin reads its settings from the PluginDetails child that Save wrote.
                    plugin.Load(node.SelectSingleNode("PluginDetails"), item_class);
                }
            }



            return spec;
        }

    }

}
