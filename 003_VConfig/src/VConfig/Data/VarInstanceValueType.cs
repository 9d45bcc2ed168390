/*
 * Abstract base for variables that hold a single value rather than child variables. It declares
 * the string and object accessors that subclasses implement, and the ValueChanged event they raise
 * through OnValueChanged. It also keeps property-grid metadata and domain handling that clones
 * share with their clone_master. Variables is always a new empty list, and Load and Save handle
 * the property-grid fields and the UserInput flag as XML attributes before delegating to the base
 * class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SlimDX;
using System.Xml;

namespace VConfig.Data {
    public abstract class VarInstanceValueType : VarInstance
    {
        protected string _PropertyGridCategory = "";
        protected string _PropertyGridName = "";
        protected bool _UserInput = true;

        [Browsable(false)]
        public abstract string ValueString { get; set; }
        public abstract void SetValue(object val);
        public abstract object GetValue();

        public event EventHandler ValueChanged;

        public override void Dispose()
        {
            // Assigning null lets subclasses unhook their DomainChanged handler before the base
            // cleanup runs.
            Domain = null;
            base.Dispose();
        }

        public string PropertyGridCategory
        {
            get { return _PropertyGridCategory; }
            set { _PropertyGridCategory = value; }
        }
        public string PropertyGridName
        {
            get { return _PropertyGridName; }
            set { _PropertyGridName = value; }
        }

        public bool UserInput
        {
            get { return _UserInput; }
            set { _UserInput = value; }
        }

        protected void CloneValues(VarInstanceValueType target)
        {
            // Copies this instance's clone_master, so a copy made from a clone points at the same
            // master.
            target.clone_master = this.clone_master;
            // Gives the target the same domain object; subclasses whose setter hooks DomainChanged
            // also subscribe the target to it.
            target.Domain = this.Domain;
            target.PropertyGridCategory = this.PropertyGridCategory;
            target.PropertyGridName = this.PropertyGridName;
            target.UserInput = this.UserInput;
            target.Description = Description;
        }

        protected virtual void OnValueChanged()
        {
            // Handlers run only when at least one is attached, and they receive this variable as
            // sender.
            if (ValueChanged != null) ValueChanged(this, new EventArgs());
        }

        public override bool AddVariable(VarInstance var)
        {
            throw new ArgumentNullException();
        }

        public override bool RemoveVariable(VarInstance var)
        {
            throw new ArgumentNullException();
        }



        public override bool IsValueType
        {
            get
            {
                return true;
            }
        }

        [TypeConverter(typeof(TypeConverters.DomainConverter))]
        public virtual IDomain Domain
        {
            // Default for types without a domain: a new DefaultDomain on each get, and assignments
            // are ignored.
            get { return new DefaultDomain(); }
            set { }
        }

        public virtual void OnDomainChanged(object sender, EventArgs ea)
        {
            // Forwards the domain change to each clone so it can correct its own value.
            List<VarInstance> list = this.GetClones();
            if (list != null)
            {
                foreach (VarInstance var in list)
                {
                    (var as VarInstanceValueType).OnDomainChanged(sender, ea);
                }
            }
        }


        public override List<VarInstance> Variables
        {
            // A new empty list on every get, and the setter discards its input, so value types
            // never hold child variables.
            get
            { return new List<VarInstance>(); }
            set
            { }
        }

        public override void Load(XmlNode node)
        {
            PropertyGridCategory = ToolsIO.GetStringValue(node, "PropertyGridCategory");
            PropertyGridName = ToolsIO.GetStringValue(node, "PropertyGridName");
            // UserInput defaults to true when the attribute is missing, matching the field's
            // initial value.
            UserInput = (node.Attributes["UserInput"] != null ? ToolsIO.GetBoolValue(node, "UserInput") : true);
            base.Load(node);
        }

        public override void Save(XmlWriter writer)
        {
            writer.WriteAttributeString("PropertyGridCategory", PropertyGridCategory);
            writer.WriteAttributeString("PropertyGridName", PropertyGridName);
            writer.WriteAttributeString("UserInput", this.UserInput.ToString());
            base.Save(writer);
        }
    }
}
