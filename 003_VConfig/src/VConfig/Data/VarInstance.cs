using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Reflection;

namespace VConfig.Data
{
    /// <summary>
    /// Carries the name as it was before the change. The new name can be read from the sender.
    /// </summary>
    public class NameChangeEventArgs : EventArgs
    {
        private String _OldName;

        public String OldName { get { return _OldName; } }

        public NameChangeEventArgs(String oldname)
        {
            _OldName = oldname;
        }
    }

    /// <summary>
    /// This is the base class for all variables
    /// </summary>
    public abstract class  VarInstance : IParentClonable, IVarContainer
    {
        private String _GUIName = "";
        private String _Name = "";  // The name can only be changed when ParentContainer = null
        private String _Description = "";
        private Guid _guid;  // The id can only be changed when ParentContainer = null

        public Object Tag;                       // User assigned data
        public Boolean hide_in_treeview = false; // Do not show this instance in treeview
        protected VarInstance _clone_master = null; // The variable was cloned from this master (If it's null then the instance has not been cloned)
        
        private IVarContainer _ParentContainer;  // Parent ItemClass/VarInstance
        private Boolean _IsSystemVariable;       // Variable should not be changed
        private int NameCount = 0;
    
        
        /// <summary>
        /// GUID of the variable. A clone uses the guid of its clone master.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public Guid guid
        {
            // A clone has no id of its own. Reads and writes go to the master, so setting guid on
            // a clone changes the master's guid.
            get { if (is_clone) return clone_master.guid; else return _guid; }
            set { if (!is_clone) _guid = value; else clone_master.guid = value; }
        }

        /// <summary>
        /// Returns true if this variable is a clone and not the original variable
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public virtual Boolean is_clone { get { if (clone_master == this) return false; else return true; } }

        [System.ComponentModel.Browsable(false)]
        /// <summary>
        /// A clone will return the clone master. Otherwise it will return itself
        /// </summary>
        public VarInstance clone_master
        { 
            // A null _clone_master means the instance is its own master, so is_clone is false.
            get { if (_clone_master != null) return _clone_master; else return this; }
            set { _clone_master = value; }
        }

        [System.ComponentModel.Browsable(false)]
        public virtual IVarContainer ParentContainer 
        {
            get { return _ParentContainer; }
            set
            {
                //  ParentContainer cannot be assigned duplicates!
                if (_ParentContainer == value)
                    return;

                // A clone is only attached to the new container. Its name comes from the master,
                // so it is not checked here.
                if (is_clone)
                {
                    _ParentContainer = value;    // Parent container can be null
                    if (_ParentContainer != null)
                        _ParentContainer.AddVariable(this);
                }
                else
                {
                    // A master is detached from its old container first. Its name is then checked
                    // against the new container and renamed if it clashes.
                    if (_ParentContainer != null)
                        _ParentContainer.RemoveVariable(this);

                    _ParentContainer = value;

                    if (_ParentContainer != null)
                    {
                        String name_tmp = Name;
                        if (name_tmp != "")
                        {
                            if (!ValidateVariableName(name_tmp))
                            {
                                // Clearing _Name gets past the Name setter's early return for an
                                // equal value, so the setter runs the uniqueness search. Example:
                                // "speed" can become "speed1".
                                _Name = "";
                                Name = name_tmp;
                            }
                        }
                        _ParentContainer.AddVariable(this);
                    }
                }

                // Do not link variables. Another function can handle that (if needed)
            }
        }

        /// <summary>
        /// Returns false if the name equals the container's name, or if any other variable in the
        /// container uses it. It also returns false if any variable in a container holding a clone
        /// of this one uses it. Requires ParentContainer to be non-null.
        /// </summary>
        private bool ValidateVariableName(string VarName)
        {
            if (ParentContainer.Name == VarName)
                return false;

            foreach (VarInstance item in ParentContainer.Variables)
            {
                if (item != this)
                {
                    if (item.Name == VarName)
                        return false;
                }
            }

            List<VarInstance> clones = GetClones();
            foreach(VarInstance clone in clones)
            {
                foreach (VarInstance item in clone.ParentContainer.Variables)
                {
                    if (item != this && item != clone)
                        if (item.Name == VarName)
                            return false;
                }
                    
            }
            
            return true;
        }

        /// <summary>
        /// True if the variable holds a single value
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public virtual Boolean IsValueType
        {
            get { return false; }
        }

        [System.ComponentModel.Browsable(false)]
        public Boolean IsSystemVariable
        {
            get { return _IsSystemVariable; }
            set { _IsSystemVariable = value; }
        }

        [System.ComponentModel.Browsable(false)]
        public String GUIName
        {
            get {return _GUIName != "" ? _GUIName : Name;}
            set {_GUIName = value; }
        }
        

        /// <summary>
        /// Name of variable
        /// Note: Only available on master objects. 
        /// </summary>
        public virtual String Name
        {
            get { if (is_clone) return clone_master.Name; else return _Name; }

            set
            {
                if (Name == value)
                    return;
                else if (is_clone && Name != value)
                {
                    // Renaming a clone is refused with error 99. Only the master's name can
                    // change.
                    Tools.CallError("Cannot change the name of this variable. You can only change variable names directly on the base class", 99, ErrorLevel.Error);
                    return;
                }

                if (ParentContainer != null)
                {
                    // Tries value, then value1, value2 and so on until the name is valid. With no
                    // ParentContainer, the name is taken as given. NameCount is reset at the end,
                    // so the next rename starts from the bare name again.
                    string new_name = NameCount == 0 ? value : value + NameCount;
                    while (!ValidateVariableName(new_name))
                        new_name = value + ++NameCount;
                }
                
                String oldname = _Name;
                _Name = value + (NameCount == 0 ? "" : NameCount.ToString());

                NameChangeEventArgs ea = new NameChangeEventArgs(oldname);
                if (onNameChanged != null)
                    onNameChanged(this, ea);

                // Execute NameChanged for all clones
                // This is just done to update the display names in the GM3 treeview. 
                // The GUI does not handle child-cloning very well.
                if (!is_clone)
                {
                    // Clones receive the event with the master as sender, not the clone itself.
                    List<VarInstance> clones = GetClones();
                    foreach (VarInstance item in clones)
                    {
                        if (item.onNameChanged != null)
                            item.onNameChanged(this, ea);
                    }
                }

                NameCount = 0;
            }

        }

        /// <summary>
        /// Returns an empty list unless DB.model is set and the parent is an ItemClass. It searches
        /// the parent's dependency classes and subclasses for variables whose clone_master is this
        /// one.
        /// </summary>
        protected List<VarInstance> GetClones()
        {
            List<VarInstance> clones = new List<VarInstance>();

            if (DB.model != null && ParentContainer is ItemClass)
            {
                List<ItemClass> parent_class_dependencies = ToolsClasses.GetClassDependencies(ParentContainer as ItemClass);
                parent_class_dependencies.AddRange(ToolsClasses.GetSubClasses(ParentContainer as ItemClass));

                foreach (ItemClass item_class in parent_class_dependencies)
                {
                    List<IVarContainer> vars = Tools.GetVarsRecursive(item_class);
                    foreach (IVarContainer item in vars)
                    {
                        VarInstance ovi = item as VarInstance;
                        if (ovi != null)
                        {
                            if (ovi != this && ovi.clone_master == this)    // Only add the clone if it is not this
                            {                                               // and it is a clone of this variable
                                clones.Add(ovi);
                                clones.AddRange(ovi.GetClones());
                            }
                        }
                    }
                }
            }

            return clones;
        }
        
        [System.ComponentModel.Browsable(false)]
        public String FullName
        {
            get
            {
                // Builds a dotted path up through parent variables and stops at the first
                // container that is not a VarInstance. Example: "transform.translate".
                if (this.ParentContainer is VarInstance)
                    return (this.ParentContainer as VarInstance).FullName + "." + this.Name;
                else
                    return this.Name;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public virtual String SimpleTypeName
        {
            get { return "Unknown"; }
        }

        public String Description
        {
            get { return _Description; }
            set { _Description = value; }
        }

        private VarInstance MyClone()
        {
            // Requires a public parameterless constructor. The new instance points at the source's
            // master, so cloning a clone still refers to the original master.
            VarInstance vi = (VarInstance)this.GetType().GetConstructor(new Type[] { }).Invoke(new object[] { });
            vi.guid = guid;
            vi.Description = Description;
            vi.clone_master = clone_master;
            vi._Name = _Name;
            return vi;
        }

        private void LinkAll(VarInstance vi)
        {
            // Links each variable before recursing. Children are linked and then attached to vi,
            // depth first.
            vi.LinkVariables();
            foreach (VarInstance var in vi.Variables)
            {
                LinkAll(var);
                var.ParentContainer = vi;
            }
        }

        /// <summary>
        /// Binds all variables links to variables when the object is cloned
        /// </summary>
        public object Clone(IVarContainer parent_container)
        {
            VarInstance vi = (VarInstance)Clone();
            vi.ParentContainer = parent_container;
            
            LinkAll(vi);

            return vi;
        }

        /// <summary>
        /// Clones the object NOT setting any references (ie. ParentContainer is null)
        /// </summary>
        public virtual object Clone()
        {
            // The event handlers are cleared before children are added, so no VariableAdded events
            // fire during cloning. Variables is replaced because a constructor may already have
            // filled it, as Transform's does. Cloning each child with vi as parent adds it to vi.
            VarInstance vi = MyClone();

            vi.ClearVariableEvents();

            vi.Variables = new List<VarInstance>();
            foreach (VarInstance var in Variables)
            {
                var.Clone(vi);
            }

            vi.clone_master = clone_master;
            vi.LinkVariables();

            return vi;
        }

        protected void ClearVariableEvents()
        {
            VariableAdded = null;
            VariableRemoved = null;
        }

        /// <summary>
        /// Links variables. Should be called after a Load or Clone. 
        /// </summary>
        public virtual void LinkVariables() { return; }

        public virtual VarInstance Copy(IVarContainer parent_container)
        {
            // clone_master must be reset before guid is assigned. While vi is still a clone,
            // setting guid would overwrite the source master's id.
            VarInstance vi = (VarInstance)Clone();
            vi.clone_master = vi;
            vi.Name = Name;
            vi.guid = System.Guid.NewGuid();

            LinkAll(vi);
            vi.ParentContainer = parent_container;

            return vi;
        }
        

        /// <summary>
        /// Called whenever the name is changed on a VarInstance
        /// 
        /// If the name is already in use a number is appended to it.
        /// 
        /// The NameChangeEventArgs contains the name before the change.
        /// </summary>
        public event NameChangeEventHandler onNameChanged;

        public static VarInstance LoadVar(XmlNode node)
        {
            // The assembly name "Text" is loaded as "GUIBase". The named type must derive from
            // VarInstance and have a parameterless constructor. A missing Type or AssemblyName
            // attribute throws.
            String assemblyData = node.Attributes["AssemblyName"].Value;
            if (assemblyData == "Text")
                assemblyData= "GUIBase";

            Assembly info = Assembly.Load(assemblyData);
            String VarType = node.Attributes["Type"].Value;
            Type type = info.GetType(VarType);
            if (type == null || !typeof(VarInstance).IsAssignableFrom(type))
                throw new InvalidCastException("Type \"" + VarType + "\" in assembly \"" + assemblyData + "\" is not a VarInstance");
            VarInstance vi = (VarInstance)type.GetConstructor(new Type[] { }).Invoke(new object[] { });
            
            vi.Load(node);
            return vi;
        }

        public virtual void Load(XmlNode node)
        {
            LoadBasicAttributes(node);
        }

        protected virtual void LoadBasicAttributes(XmlNode node)
        {
            // Clones skip the name, description and flags because they read these from the master.
            // A guid attribute is still applied, and for a clone that write goes to the master.
            if (!is_clone)
            {
                _Name = node.Attributes["Name"].Value;
                _Description = ToolsIO.GetStringValue(node, "Description");
                IsSystemVariable = Boolean.Parse(node.Attributes["IsSystemVariable"].Value);
                guid = new Guid(node.Attributes["guid"].Value);
                GUIName = ToolsIO.GetStringValue(node, "GUIName");
            }
            
            if (node.Attributes["guid"] != null)
            {
                guid = new Guid(node.Attributes["guid"].Value);    // Allow overriding
            }
        }

        public virtual void Save(XmlWriter writer)
        {
            WriteBasicAttributes(writer);
        }

        protected virtual void WriteBasicAttributes(XmlWriter writer)
        {
            // Clones write only Name, Description and guid. Type and AssemblyName are written only
            // for masters, and LoadVar needs both. The is_clone attribute, when written, is always
            // "False".
            writer.WriteAttributeString("Name", Name);
            writer.WriteAttributeString("Description", Description);
            writer.WriteAttributeString("guid", guid.ToString());
            if (!is_clone)
            {
                writer.WriteAttributeString("is_clone", is_clone.ToString());
                writer.WriteAttributeString("IsSystemVariable", IsSystemVariable.ToString());
                writer.WriteAttributeString("Type", this.GetType().FullName);
                writer.WriteAttributeString("AssemblyName", this.GetType().Assembly.GetName().Name);
                writer.WriteAttributeString("GUIName", _GUIName);
            }
        }

        public VarInstance()
        {
            // Every instance starts with a fresh id. Clone and Copy then overwrite it.
            guid = Guid.NewGuid();
        }

        public virtual void Dispose()
        {
            // Detaches from the parent before disposing the children.
            if (ParentContainer != null)
            {
                ParentContainer.RemoveVariable(this);
                ParentContainer = null;
            }

            List<VarInstance> our_list = new List<VarInstance>();
            // The children are copied first because disposing a child removes it from this
            // Variables list.
            our_list.AddRange(this.Variables);  // otherwise "Collection was modified" exception

            foreach (VarInstance item in our_list)
            {
                item.Dispose();
            }
        }

        /// <summary>
        /// This function removes/Adds the variable to the parent container
        /// ONLY called when a variable is added-/removed from a container
        /// to avoid circular dependencies
        /// </summary>
        /// <param name="var"></param>
        /// <returns></returns>

        public abstract Boolean AddVariable(VarInstance var);
        public abstract Boolean RemoveVariable(VarInstance var);
        [System.ComponentModel.Browsable(false)]
        public abstract List<VarInstance> Variables { get; set; }
       
        /// <summary>
        /// The element is named after vi.Name. On load, a missing element makes SelectSingleNode
        /// return null, and that null is passed to Load.
        /// </summary>
        protected static void SaveSingleVarInstance(VarInstance vi, XmlWriter writer)
        {
            writer.WriteStartElement(vi.Name);
            vi.Save(writer);
            writer.WriteEndElement();
        }

        protected static void LoadSingleVarInstance(VarInstance vi, XmlNode node)
        {
            vi.Load(node.SelectSingleNode(vi.Name));
        }
        
        #region Event stuff
        public event VariableEventHandler VariableAdded;
        public event VariableEventHandler VariableRemoved;

        protected void OnVariableAdded(VarInstance variable_added)
        {
            if (VariableAdded != null)
                VariableAdded(this, new VariableEventArgs(variable_added));
        }

        protected void OnVariableRemoved(VarInstance variable_removed)
        {
            if (VariableRemoved != null)
                VariableRemoved(this, new VariableEventArgs(variable_removed));
        }
        #endregion

        /// <summary>
        /// Hashes by guid, so a clone and its master hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            return guid.GetHashCode();
        }

    }
}
