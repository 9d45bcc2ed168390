/*
 * Models one class of the item model: it owns variables, rule functions, GUI elements, legacy
 * interfaces and a scene, and can be instantiated into ClassInstance objects. Setting Parent
 * clones the parent's variables into this class and subscribes to the parent's VariableAdded and
 * VariableRemoved events, so later changes flow down to the child. Instances subscribe the same
 * way and are tracked in a list that Dispose walks. Save and Load round-trip everything through
 * XML, and an MD5 hash of that XML, taken on load and refreshed on save, lets IsModified detect
 * changes. The class name itself holds a folder path, joined with "__", which Path and ShortName
 * split apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using System.Xml;
using System.Security.Cryptography;
using System.Text;
using VConfig.Data.Gui;
using VConfigData;

namespace VConfig.Data
{
	/// <summary>
	/// Variable lookups from the rest of the model go through the IVarContainer members, mainly the
	/// Variables list and the add and remove events.
	/// </summary>
	public class ItemClass : IVarContainer
	{
		/// <summary>
		/// Gets a fresh Guid per object, but Load and CreateBaseClass overwrite it. Save writes it
		/// as class_id, and child classes store it as their ParentClassId.
		/// </summary>
		public Guid class_id = Guid.NewGuid();
		/// <summary>
		/// Holds only this class's own GUI elements; GetAllGuiElements appends inherited ones.
		/// </summary>
		private List<GuiBase> gui_elements = new List<GuiBase>();

        /// <summary>
        /// Backing field for HolderProxy. GetValidName treats a name held by this proxy as our own,
        /// and Dispose sets it to null.
        /// </summary>
        protected ItemClassProxy m_holder_proxy;

        /// <summary>
        /// Maps the "Status" variable to an image offset: "green" gives 0, "yellow" gives 1 and
        /// "red" gives 2. A missing variable or any other value gives 0.
        /// </summary>
        protected int ImageOffset
        {
            get
            {
                VarInstance v = FindVariable("Status");

                if (v != null)
                {
                    switch ((v as VarInstanceString).Value)
                    {
                        case("green"):
                            return 0;
                        case("yellow"):
                            return 1;
                        case("red"):
                            return 2;
                    }
                }

                return 0;
            }
        }

        [Browsable(false)]
		public virtual int ImageID
		{
			// Worked example: Status "red" gives 21 + 2 = 23, and no Status variable gives 21.
			get { return 21 + ImageOffset; }
		}

        /// <summary>
        /// Only the ItemClass(bool) constructor creates a scene. Objects built with the
        /// parameterless constructor keep it null, which is why AddVariable, RemoveVariable,
        /// Dispose, Load and Save all check for null.
        /// </summary>
        public Scene scene;

        [Browsable(false)]
        public virtual string NameSpace
        {
            get { return "Classes"; }
        }

        // Parent Name
        [Browsable(false)]
		public string ParentName
		{
			get
			{
                // Returns an empty string, not null, for a class with no parent.
                if (Parent != null)
				    return Parent.Name;
                return "";
			}
		}

        [Browsable(false)]
        public string ClassTypeName 
        { 
            get 
            {
                // The runtime type name and assembly name are written to the ClassType and
                // AssemblyName attributes, so a derived class is recorded as its real type.
                return this.GetType().FullName;
            } 
        }

        [Browsable(false)]
        public string ClassAssemblyName
        {
            get { return this.GetType().Assembly.GetName().Name; }
        }

		/// <summary>
		/// This function return the GUI elements for this class.
		/// </summary>
		/// <returns></returns>
		public List<GuiBase> GetGuiElements()
		{
			// Returns the live list, so callers that add or remove elements change this class
			// directly.
			return gui_elements;
		}

		/// <summary>
		/// Builds a new list with own elements first, then the parent's. Because the call recurses,
		/// each ancestor's own InheritGUI decides whether the chain goes on. Example: A (InheritGUI
		/// true) under B (false) under C returns A's and B's elements but not C's.
		/// </summary>
		public List<GuiBase> GetAllGuiElements()
		{
			List<GuiBase> gui_el_list = new List<GuiBase>();
			gui_el_list.AddRange(gui_elements);

			if(InheritGUI && Parent != null)
			{
				// If we are supposed to inherit GUI elements from parent, we get the elements from the parent and add them to our own list.
				gui_el_list.AddRange(Parent.GetAllGuiElements());
			}
			return gui_el_list;
		}

        /// <summary>
        /// Load and Copy assign the backing field directly; the setter has no side effects either
        /// way.
        /// </summary>
        private bool _InheritGUI = false;
        public bool InheritGUI
        {
            [DebuggerStepThrough]
            get { return _InheritGUI; }
            [DebuggerStepThrough]
            set 
            {   
                _InheritGUI = value;
            }
        }

        /// <summary>
        /// Copy passes this object reference to the copy unchanged.
        /// </summary>
        public object Tag;

        /// <summary>
        /// CreateBaseClass sets this for the root class. For a system class GetXmlHash hashes an
        /// empty stream, and Save shows a message box.
        /// </summary>
        private bool _IsSystemClass = false;
        [Browsable(false)]
        public bool IsSystemClass 
        {
            [DebuggerStepThrough]
            get { return _IsSystemClass; }
            [DebuggerStepThrough]
            set { _IsSystemClass = value; }
        }


		/// <summary>
		/// Find or Generate a valid name (valid means that when we have created a Named Instance
		/// that names cannot be given to another instances)
		/// </summary>
		/// <param name="in_name"></param>
		/// <returns></returns>
		protected string GetValidName(string in_name)
		{
			// Tries in_name, then in_name1, in_name2 and so on until no other named class holds
			// the candidate. Example: if "NewClass" and "NewClass1" are taken by other classes,
			// the result is "NewClass2". namedInstances and objs are parallel lists read by the
			// same index.
			string valid_name = in_name;

			List<string> namedInstances;
			ArrayList objs;	

			DB.model.GetNamedClasses(out namedInstances, out objs);

			// Starting at -1 makes the first pass use iter 0, which tests the bare name without a
			// suffix.
			int iter = -1;
			bool match;
			do
			{
				iter++;

				if(iter != 0)
					valid_name = in_name + iter.ToString();
				else
					valid_name = in_name;

				match = false;
				for(int i = 0; i < namedInstances.Count; i++)
				{
					if(valid_name == namedInstances[i])
					{
						match = true;
						object compObj = objs[i];
						// A name held by this class or its own proxy is not a clash, so
						// reassigning a class its current name keeps it unchanged.
						if(compObj == this || compObj == this.HolderProxy)
							// just belongs to this
							match = false;
					}
				}
			}
			while(match);

			return valid_name;
		}

        /// <summary>
        /// The name lives in a VarInstanceString, not a plain string. The Parent setter swaps this
        /// field for the inherited "ClassName" variable, so from then on the name is stored in that
        /// variable.
        /// </summary>
        private VarInstanceString VarName = new VarInstanceString("ClassName", "UnKnown");
        [Browsable(false)]
		public string Name
		{
			get	{ return VarName.Value; }
			set	
            {
                // Assigning the current value skips the uniqueness check. Any other value goes
                // through GetValidName and may come back with a numeric suffix.
                if (value != VarName.Value)
                    VarName.Value = GetValidName(value); 
            }
		}

        [Browsable(false)]
        public string ShortName
        {
            // Returns the text after the last "__". Example: "Vehicles__Cars__Sedan" gives
            // "Sedan", and a name without "__" is returned whole.
            get { int end = VarName.Value.LastIndexOf("__"); if (end >= 0) return VarName.Value.Substring(end + 2); else return VarName.Value; }
            set
            {
                // Turning "__" into "_" keeps the short name from adding path levels. Example:
                // with Path "Vehicles/Cars/", setting "My__Car" gives Name
                // "Vehicles__Cars__My_Car".
                string the_name = value.Replace("__", "_");
                Name = Path.Replace("/", "__") + the_name;
            }
        }

        [Browsable(false)]
        public string Path
        {
            // Returns everything up to and including the last "__", with each "__" turned into
            // "/", so a non-empty path ends in "/". Example: "Vehicles__Cars__Sedan" gives
            // "Vehicles/Cars/", and a name without "__" gives "".
            get { int end = VarName.Value.LastIndexOf("__"); if (end >= 0) return VarName.Value.Substring(0, end + 2).Replace("__", "/"); else return ""; }
            set
            {
                // Forward and back slashes both become "__", and a trailing "__" is added when
                // missing. Example: Path "Trucks" with ShortName "Sedan" gives Name
                // "Trucks__Sedan". An empty path leaves just the short name.
                string the_name = value.Replace("/", "__").Replace("\\", "__");
                if (the_name.Length > 0 && !the_name.EndsWith("__"))
                    the_name += "__";
                Name = the_name + ShortName;
            }
        }

        internal string _GUIName = "";
        public string GUIName
        {
            // An empty _GUIName means "use ShortName". The setter stores empty when the value
            // equals ShortName, so the GUI name keeps following later renames.
            get { if (_GUIName == "") return ShortName; else return _GUIName; }
            set { if (value == ShortName) _GUIName = ""; else _GUIName = value; }
        }

        /// <summary>
        /// ExecuteFunctions sets this as the AssetManager namespace around each plugin call.
        /// </summary>
        public string Library = "";

        /// <summary>
        /// The list may hold a parent placeholder entry. FindFunctions, GetFunction and
        /// ExecuteFunctions expand it, at its position in the list, into the parent's functions.
        /// </summary>
        private List<FuncSpec> _Functions = new List<FuncSpec>();
        [Browsable(false)]
        public List<FuncSpec> Functions 
        {
            get { return _Functions; }
        }

        private bool _InheritParentRules = false;
        [Browsable(false)]
        public bool InheritParentRules
        {
            get { return _InheritParentRules; }
            set
            {
                // Only real transitions act. Going from true to false removes the last placeholder
                // found and raises OnRulesChanged with it. Going from false to true appends a new
                // placeholder named "Parent Rules" and raises the event. Setting the current value
                // does nothing. Load and Copy write the backing field and bypass this logic.
                bool prev = _InheritParentRules;
                _InheritParentRules = value;
                if (prev && !value)
                {
                    // Remove parent rules place holders
                    FuncSpec fs = null;
                    // The loop keeps going after a match, so the last placeholder in the list is
                    // the one removed.
                    foreach (FuncSpec fuspe in this.Functions)
                        if (fuspe.IsParentPlaceHolder)
                            fs = fuspe;
                    Functions.Remove(fs);
                    onRulesChanged(fs, new EventArgs());
                }
                else if (!prev)
                {
                    if (value)
                    {
                        // Add parent rules place holder
                        FuncSpec fs = new FuncSpec("Parent Rules", this);
                        fs.IsParentPlaceHolder = true;
                        Functions.Add(fs);
                        onRulesChanged(fs, new EventArgs());
                    }
                }
            }
        }
        /// <summary>
        /// Only the keys are used: Save writes them joined with "*", and Load adds them back with
        /// null values.
        /// </summary>
        public Dictionary<string, object> ExtraAssetDirs = new Dictionary<string, object>();

        public event EventHandler OnRulesChanged;
        /// <summary>
        /// Raised only by the InheritParentRules setter; AddFunction does not raise it.
        /// </summary>
        protected void onRulesChanged(object sender, EventArgs e)
        {
            if (OnRulesChanged != null)
                OnRulesChanged(sender, e);
        }

		public List<FuncSpec> FindFunctions(string PluginId)
		{
			// Defaults to including functions inherited through a parent placeholder.
			return FindFunctions(PluginId, true);
		}

        public List<FuncSpec> FindFunctions(string PluginId, bool include_inherited)
        {
            // Returns matches in list order. A placeholder is replaced, in place, by the parent's
            // matches; the parent call uses the one-argument overload, so it always includes the
            // parent's own inherited functions. The placeholder expects Parent to be set.
            List<FuncSpec> fl = new List<FuncSpec>();
            foreach (FuncSpec fs in _Functions)
            {
                if (fs.IsParentPlaceHolder)
                {
                    if(include_inherited)
                        fl.AddRange(fs.Item_Class.Parent.FindFunctions(PluginId));
                }
                else  if(fs.PluginId == PluginId)
                    fl.Add(fs);
            }
            return fl;
        }

        public FuncSpec AddFunction(string PluginId)
        {
            // Appends to the end of the list without raising OnRulesChanged and without checking
            // for duplicates.
            FuncSpec fs = new FuncSpec(PluginId, this);
            _Functions.Add(fs);
            return fs;
        }

        // Description and KeyWords
        private string _Description = "";
        private string _KeyWords = "";
        [Browsable(false)]
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        [Browsable(false)]
        public string KeyWords
        {
            get { return _KeyWords; }
            set { _KeyWords = value; }
        }

        /// <summary>
        /// Filled by BaseInitNewInstance. Dispose disposes every tracked instance, and
        /// DisposeInstance hands this list to the undo command.
        /// </summary>
        List<ClassInstance> instances = new List<ClassInstance>();

        #region db-access
        /// <summary>
        /// Base64 MD5 of the class XML as last loaded or saved. It starts empty, so a new class
        /// reports IsModified until its first save.
        /// </summary>
        string LastLoadXmlHash = "";

        #endregion

        #region Interfaces
        /// <summary>
        /// Keyed by interface name and holding only this class's own interfaces; the Interfaces
        /// property adds inherited ones.
        /// </summary>
        Hashtable _Interfaces = new Hashtable();
		#endregion

		#region Version Information
		/// <summary>
		/// Both default to the current Windows account name when the object is built, and Load
		/// overwrites them from the file.
		/// </summary>
		public string CreatedBy = WindowsIdentity.GetCurrent().Name;
		public string LastModifiedBy = WindowsIdentity.GetCurrent().Name;
		public DateTime LastSaved = System.DateTime.Now;
		public DateTime CreatedTime = System.DateTime.Now;
		#endregion

        #region Instance Management
        /// <summary>
        /// Builds a bare object with no scene and no model registration; its name stays "UnKnown".
        /// </summary>
        public ItemClass() { }
        /// <summary>
        /// The name is set before AddClass, so GetValidName gives "NewClass" a numeric suffix if
        /// another class already uses it. AddToModel false leaves the class out of DB.model.
        /// </summary>
        public ItemClass(bool AddToModel) : this()
        {
            Name = "NewClass";
            scene = new Scene(this);
            if (AddToModel)
            {
                DB.model.AddClass(this);
            }
        }

        public void DisposeInstance(ClassInstance class_instance)
        {
            // Runs through UndoRedo so the disposal can be undone; the command receives this
            // class's instance list.
            UndoRedo.AddAndExecuteCommand(new CommandDisposeInstance(this, instances, class_instance));
        }

        /// <summary>
        /// Order matters. Subclasses are disposed first (each recursing into its own subclasses),
        /// then this class leaves the model, and then variables, undo and redo history and
        /// instances are released. The variable and instance loops run over copies, so the source
        /// lists may change while each item is disposed. With no HolderProxy, the subclass walk and
        /// model removal are skipped.
        /// </summary>
        public void Dispose()
        {
            if (this.HolderProxy != null)
            {
                List<ItemClassProxy> sub_classes = ToolsClasses.GetSubClasses(this.HolderProxy);
                foreach (ItemClassProxy icp in sub_classes)
                    icp.GetClass().Dispose();

                DB.model.RemoveClass(this);
            }
            List<VarInstance> vars = new List<VarInstance>();
            vars.AddRange(Variables);
            foreach (VarInstance var in vars)
                var.Dispose();
            if (scene != null)
            {
                if (scene.obj_undo_commands != null)
                    scene.obj_undo_commands.Clear();
                if (scene.obj_redo_commands != null)
                    scene.obj_redo_commands.Clear();                
            }

            List<ClassInstance> instances_copy = new List<ClassInstance>();
            instances_copy.AddRange(instances);
            foreach (ClassInstance ci in instances_copy)
                ci.Dispose();
            this.HolderProxy = null;
        }
        #endregion

        #region Default Variables
        protected static void AddStatusVariable(ItemClass ic)
        {
            // Status defaults to "red", and its domain allows only the three values that
            // ImageOffset maps.
            VarInstanceString statusEnum = new VarInstanceString("Status", "red");
            statusEnum.Domain = new StringDomain();
            statusEnum.Domain.FromString("\"red\",\"yellow\",\"green\"");
            ic.Variables.Add(statusEnum);
        }
        /// <summary>
        /// Builds the root of the class tree. It has a fixed class_id, so saved children find it
        /// again through ParentClassId in every session. Its "ClassName" variable, valued
        /// "BaseClass", is what children clone and then use as their name holder.
        /// </summary>
        public static ItemClassProxy CreateBaseClass()
        {
            ItemClass root_class = new ItemClass(true);
            root_class.IsSystemClass = true;
            root_class.Name = "RootClass";
            VarInstance clssname = new VarInstanceString("ClassName", "BaseClass");
            root_class.Variables.Add(clssname);

            AddStatusVariable(root_class);

            root_class.class_id = new Guid("3f48fd6b-d993-4878-bd2e-1031fb81e614");
            // Adds the root's tree node "Item Class", using image index 1 for both the normal and
            // the selected state.
            ToolsUI.AddClassRootNode(new TreeNode("Item Class", 1, 1), root_class.HolderProxy);
            return root_class.HolderProxy;
        }
		#endregion

        public virtual ItemClassProxy CreateChild()
        {
            // The child is registered in the model under a unique "NewClass" name before Parent is
            // set; the Parent setter then clones the inherited variables and moves the name into
            // the inherited ClassName variable.
            ItemClass child_class = new ItemClass(true);
            child_class.Parent = this;
            return child_class.HolderProxy;
        }

        #region Variables

        #region Events
        /// Event for notifying anything listening, that a variable has been added to the class
        public event VariableEventHandler VariableAdded;

        /// Event for notifying anything listening, that a variable has been deleted from the class
        public event VariableEventHandler VariableRemoved;

		#endregion

		/// The internal storage for the variables... This contains a list of variables which is stored in the class for instanciating the class
		private List<VarInstance> _Variables = new List<VarInstance>();
        /// Access to the Variables stored in the class for instanciating the class.
        [Browsable(false)]
        public List<VarInstance> Variables
        {
            [DebuggerStepThrough]
			get	{ return _Variables; }
            // Replacing the whole list raises no VariableAdded or VariableRemoved events and does
            // not update instances or child classes.
            [DebuggerStepThrough]
			set	{ _Variables = value; }
		}

        // Notifier when parent of class changes
        private ItemClass _Parent = null;
        /// <summary>
        /// Unlinks from the old parent (events and inherited variables) before linking to the new
        /// one. Assigning null only unlinks.
        /// </summary>
        [Browsable(false)]
        public ItemClass Parent
        {
            get { return _Parent; }
            set
            {
                if (_Parent != null)			// If we already have a parent, unlink all variables from the parent
                {
                    // Stop linking these
                    _Parent.VariableAdded -= ParentVariableAdded;
                    _Parent.VariableRemoved -= ParentVariableRemoved;

                    // RemoveVariable is matched through Tools.FindVarInstance. Exceptions are
                    // swallowed so one failing variable does not stop the rest being unlinked.
                    foreach (VarInstance vi in _Parent.Variables)
                    {
                        try
                        {
                            RemoveVariable(vi);	// removes the variable from *this*, so variables 
                        }
                        catch { }
                    }
                }
                _Parent = value;

                if (_Parent != null)		// if the new parent is valid (we might have removed through the if above)
                {
                    // Subscribing before the clone loop means variables the parent adds later also
                    // reach this class through ParentVariableAdded.
                    _Parent.VariableAdded += ParentVariableAdded;
                    _Parent.VariableRemoved += ParentVariableRemoved;

                    // Update the variables from the current parent
                    foreach (VarInstance var in _Parent.Variables)
                        var.Clone(this);

                    // Setting this will cause the name of the item class to be updated
                    VarInstanceString className = FindVariable("ClassName") as VarInstanceString;
                    // After cloning, the local "ClassName" variable carries the parent's value.
                    // Saving prev_name, switching VarName to that variable, and assigning the name
                    // back keeps this class's own name while storing it in the inherited variable.
                    // Example: a child named "Car" under a parent whose ClassName is "BaseClass"
                    // ends up with VarName holding "Car".
                    if (className != null)
                    {
                        string prev_name = Name;
                        VarName = className;
                        Name = prev_name;
                    }
                    // Reads as ItemGlobal OR (neither creating nor loading). In that case every
                    // proxy whose ParentName equals this class's name is re-parented to this
                    // object, which re-clones the variables into those children. Outside the
                    // ItemGlobal case, HolderProxy must not be null here.
                    if (this is ItemGlobal || !HolderProxy.m_iscreating && !HolderProxy.m_isloading)
                    {
                        // Update any child proxies
                        foreach (ItemClassProxy icp in DB.model.GetAllProxies())
                        {
                            if (icp.ParentName == this.Name)    // this is a child
                            {
                                icp.GetClass().Parent = this;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives this class its own clone of a variable the parent just added.
        /// </summary>
        private void ParentVariableAdded(IVarContainer sender, VariableEventArgs e)
        {
            e.Var.Clone(this);
        }

        /// <summary>
        /// Raises VariableRemoved with the parent's variable first, then removes the local copy
        /// that RemoveVariable matches to it.
        /// </summary>
        private void ParentVariableRemoved(IVarContainer sender, VariableEventArgs e)
        {
            OnVariableRemoved(e.Var);
            RemoveVariable(e.Var);
        }

        /// <summary>
        /// Hook that Load calls as its last step; empty by default.
        /// </summary>
        public virtual void Init()
        {
        }

        /// <summary>
        /// Empty by default, so the base class adds no extra GUI tabs.
        /// </summary>
        public virtual void InitExtraGUI(TabControl tab_control)
        {
        }

        public virtual void TabActived(TabPage tab_page)
        {
        }

        /// <summary>
        /// The base class reports no asset dependencies, returned as an empty list.
        /// </summary>
        public virtual List<string> GetAssetDependencies()
        {
            return new List<string>();
        }

        public virtual List<string> GetReferencedFiles()
        {
            // Unlike GetAssetDependencies, the base returns null, not an empty list, so callers
            // must handle null.
            return null;
        }

        [Browsable(false)]
        public ItemClassProxy HolderProxy
        {
            get { return m_holder_proxy; }
            set { m_holder_proxy = value; }
        }

        /// <summary>
        /// Does not check for duplicates and always returns true. The event reaches subscribed
        /// instances and child classes, and the scene is notified afterwards.
        /// </summary>
        public virtual bool AddVariable(VarInstance var)
        {
            _Variables.Add(var);
            var.Name = var.Name;    // to unique name it in case that was required
            OnVariableAdded(var);

            if (scene != null)
                scene.OnElementAdded();

            return true;
        }

        /// <summary>
        /// Works when given the parent's variable because Tools.FindVarInstance finds the matching
        /// local copy. Returns false when there is no match. The scene is notified through
        /// OnElementAdded for removals as well.
        /// </summary>
        public bool RemoveVariable(VarInstance var)
        {
            VarInstance internal_var = Tools.FindVarInstance(_Variables, var);
            if (internal_var == null)
                return false;
            _Variables.Remove(internal_var);

            OnVariableRemoved(internal_var);

            if (scene != null)
                scene.OnElementAdded();

            return true;
        }

		
        /// <summary>
        /// Find a variable by name.
        /// </summary>
        /// <param name="var_name">Variable name to look for</param>
        /// <returns>The found Variable or null if variable does not exist</returns>
        public VarInstance FindVariable(string var_name)
        {
            // Delegates the name search to Tools.FindVarInstance, passing this container.
            return Tools.FindVarInstance(this, var_name);
        }

        public bool HasVariable(string var_name)
        {
            // True only when the found variable is itself an entry of Variables; an unknown name
            // gives Contains(null).
            return Variables.Contains(FindVariable(var_name));
        }

        public bool HasVariable(VarInstance vi)
        {
            return Variables.Contains(vi);
        }

        /// <summary>
        /// Compares variable names across every class that ToolsClasses.GetSubClasses returns for
        /// this class's proxy.
        /// </summary>
        public bool SubClassHasVariable(string var_name)
        {
            List<ItemClassProxy> subrs = ToolsClasses.GetSubClasses(this.HolderProxy);
            foreach (ItemClassProxy icp in subrs)
            {
                ItemClass ic = icp.GetClass();
                foreach (VarInstance vi in ic.Variables)
                {
                    if (vi.Name == var_name)
                        return true;
                }
            }
            return false;
        }

		/// <summary>
		/// Triggers the VariableAdded event
		/// </summary>
		/// <param name="var_added"></param>
		/// <returns></returns>
		protected virtual void OnVariableAdded(VarInstance var_added)
		{
			// Subscribers are the instances hooked up in BaseInitNewInstance and the child classes
			// hooked up in the Parent setter.
			if (VariableAdded != null)
			{
				VariableEventArgs va = new VariableEventArgs(var_added);
				VariableAdded(this, va);
			}
		}

		/// <summary>
		/// Triggers the onVariableDeleted event.
		/// </summary>
		/// <param name="varDeleted">The variable that was deleted.</param>
		protected virtual void OnVariableRemoved(VarInstance varDeleted)
		{
			if(VariableRemoved != null)
			{
				VariableEventArgs vArgs = new VariableEventArgs(varDeleted);
				VariableRemoved(this, vArgs);
			}
		}
		#endregion

        #region Class Instanciation
        /// <summary>
        /// Create an instance of the class. Which is an instance of the ClassInstance class. In the ClassInstance itself, variables are fetched 
        /// and cloned to the new ClassInstance. Afterwards variables are linked to the related gui elements using LinkVariables().
        /// </summary>
        /// <returns>The instance of the class</returns>
        public ClassInstance CreateInstance()
        {
            return CreateInstance(true);
        }

        /// <summary>
        /// Passing false creates an instance with no cloned variables, but it is still tracked and
        /// subscribed.
        /// </summary>
        public virtual ClassInstance CreateInstance(bool IncludeVariables)
        {
            ClassInstance child = new ClassInstance(this);
            BaseInitNewInstance(child, IncludeVariables);
            return child;
        }

        /// <summary>
        /// LinkVariables runs only after every variable is cloned, so links can reach all of them.
        /// The instance is tracked and subscribed to both variable events even when
        /// IncludeVariables is false; those handlers are not removed here.
        /// </summary>
        protected void BaseInitNewInstance(ClassInstance class_instance, bool IncludeVariables)
        {
            if (IncludeVariables)
            {
                foreach (VarInstance v in Variables)
                    v.Clone(class_instance);

                class_instance.LinkVariables();
            }

            instances.Add(class_instance);

            VariableAdded += new VariableEventHandler(class_instance.OnVariableAdded);
            VariableRemoved += new VariableEventHandler(class_instance.OnVariableRemoved);
        }

        #endregion

        /// <summary>
        /// Get a function by the shown name
        /// </summary>
        /// <param name="FunctionName">The name shown of the function</param>
        /// <returns>Functionspecification</returns>
        public FuncSpec GetFunction(string FunctionName)
        {
            // Searches in list order and returns the first match. A placeholder searches the
            // parent first, so a same-named local function listed after it is shadowed by the
            // parent's. If the parent has no match, the placeholder's own name is still compared.
            foreach (FuncSpec fn in Functions)
            {
                if (fn.IsParentPlaceHolder)
                {
                    FuncSpec fs = Parent.GetFunction(FunctionName);
                    if (fs != null)
                        return fs;
                }
                if (fn.Name == FunctionName)
                    return fn;
            }
            return null;
        }

        /// <summary>
        /// Does nothing while DB is loading, and otherwise runs only when the scene contains the
        /// instance or the instance's class is ItemGlobal. Functions run in list order; a
        /// placeholder runs the parent's functions recursively under the same checks.
        /// </summary>
        public void ExecuteFunctions(ClassInstance CI, Scene scene)
		{
            if (DB.isLoading)
                return;

            if (scene.ContainsVariable(CI) || CI.item_class is ItemGlobal)
            {
                foreach (FuncSpec p in Functions)
                {
                    if (p.IsParentPlaceHolder)
                        Parent.ExecuteFunctions(CI, scene);
                    else
                    {
                        PluginClass pl = p.GetPlugin();
                        // Each plugin call gets up to 10 attempts. AssetsNotReadyException waits,
                        // outside the thread lock, for the listed asset IDs and then retries. Any
                        // other exception is reported and ends the attempts. If all ten attempts
                        // hit unready assets, the loop ends without a report.
                        for (int exec_try = 0; exec_try < 10; exec_try++)
                        {
                            // Set before every attempt because the asset catch block resets the
                            // namespace to "".
                            Calbedex.AssetManager.SetNameSpace(Library);
                            try
                            {
                                pl.VariablesUpdated(CI, this, p.FunctionId, scene);
                                break;
                            }
                            catch (Calbedex.AssetManager.AssetsNotReadyException asset_info)
                            {
                                Calbedex.AssetManager.SetNameSpace("");
                                ServerThreading.RunThreadLockFree(delegate() { Calbedex.AssetManager.WaitLoading(asset_info.IDs); });
                            }
                            catch (Exception ex)
                            {
                                string error_details = "";
                                // The stack reverses the chain so the innermost message comes
                                // first. Example: outer "A", inner "B", innermost "C" gives
                                // "C\n\nB\n\nA\n\n".
                                Stack<string> stack = new Stack<string>();
                                stack.Push(ex.Message);
                                for (Exception inner_ex = ex.InnerException; inner_ex != null; inner_ex = inner_ex.InnerException)
                                    stack.Push(inner_ex.Message);
                                while (stack.Count > 0)
                                    error_details += stack.Pop() + "\n\n";

                                Tools.CallError("Error executing function: \"" + p.Name + "\" on object: \"" + CI.Name + "\". Error details: " + error_details, 100, ErrorLevel.Exception, ex);
                                break;
                            }
                        }
                        // Cleared after each function so the next plugin call starts from an empty
                        // namespace.
                        Calbedex.AssetManager.SetNameSpace("");
                    }
                }
            }

		}

		/// <summary>
		/// Copy() this will duplicate the ItemClass it is invoked on.
		/// </summary>
		/// <returns></returns>
		public ItemClass Copy()
		{
			// The copy is registered in the model, and "Copy of " plus the name is made unique.
			// Setting Parent clones the inherited variables before the own variables are copied.
			// GUI clones have link_variable rebound by name to the copy's variable, or null if
			// none matches. Interfaces are re-implemented as new instances.
			ItemClass cp = new ItemClass(true);
            cp.Name = "Copy of " + Name;
			cp.Description = Description;
			cp.InheritGUI = InheritGUI;
			// Writes the backing field, so no OnRulesChanged fires; any placeholder arrives
			// through the copied function list.
			cp._InheritParentRules = InheritParentRules;
			cp.IsSystemClass = IsSystemClass;
			cp.Parent = Parent;
            cp.Tag = Tag;

			// Copy the variables
			foreach (VarInstance var in _Variables)
				var.Copy(cp);
			
			// copy the functions
			foreach (FuncSpec fs in this._Functions)
			{
				cp._Functions.Add(fs.Copy());
			}
			
			foreach (GuiBase el in gui_elements)
			{
				GuiBase newclone = (GuiBase)el.Clone();
				if(el.link_variable != null)
					newclone.link_variable	= cp.FindVariable(el.link_variable.Name);
				cp.gui_elements.Add(newclone);
			}

			foreach (OldItemInterface itf in this._Interfaces.Values)
			{
				cp.ImplementOldInterface(itf);
			}
			return cp;
		}

		public override string ToString()
		{
			return Name;
		}

        public Bitmap GetDefaultImage()
        {
            // Draws two dark blue diagonals, an X, on a 218 by 167 bitmap.
            Bitmap img = new Bitmap(218, 167);
            Graphics grfx = Graphics.FromImage(img);
            grfx.DrawLine(Pens.DarkBlue, 0, 0, 218, 167);
            grfx.DrawLine(Pens.DarkBlue, 218, 0, 0, 167);
            return img;
        }

        public bool IsModified()
        {
            // Re-serializes and re-hashes the whole class on each call.
            return GetXmlHash() != LastLoadXmlHash;
        }

        /// <summary>
        /// Flushes, records the length, rewinds and hashes the stream's bytes, then closes the
        /// writer and disposes the stream. A stream larger than 1,000,000 bytes forces a full
        /// collection before returning. A 16-byte MD5 becomes a 24-character Base64 string.
        /// </summary>
        private string CalculateHashAndDispose(MemoryStream ms, XmlWriter writer = null)
        {
            writer.Flush();
            long length = ms.Length;
            ms.Seek(0, SeekOrigin.Begin);
            MD5 md5 = new MD5CryptoServiceProvider();
            Byte[] bytes = md5.ComputeHash(ms);
            if (writer != null)
                writer.Close();
            ms.Dispose();

            // large streams can cause garbage collection when testing for modified serialization
            if (length > 1000000) 
            {
                System.GC.Collect();
                System.GC.WaitForFullGCComplete();
            }
            return Convert.ToBase64String(bytes);
        }
        

        /// <summary>
        /// Uses Save with CheckIfModified false, so hashing does not update timestamps or recurse
        /// into IsModified. Load hashes through the same XmlTextWriter with Encoding.Default, so
        /// the two hashes are comparable.
        /// </summary>
        public string GetXmlHash()
        {
            MemoryStream ms = new MemoryStream();
            XmlWriter writer = new XmlTextWriter(ms, Encoding.Default);
            if (!IsSystemClass)
            {
                writer.WriteStartElement("Class");
                Save(writer, false);
                writer.WriteEndElement();
            }
            return CalculateHashAndDispose(ms, writer);
            
        }

        #region Back Compatability stuff for item interfaces
        [Browsable(false)]
		public Hashtable Interfaces
		{
			get 
			{
                // Returns a new table with own interfaces plus the parent's, gathered recursively.
                // On a name collision the local interface is kept and a message is reported.
                Hashtable clone = new Hashtable(_Interfaces);
                if (Parent != null)
                {
                    foreach (OldItemInterface itf in Parent.Interfaces.Values)
                        if (!clone.ContainsKey(itf.Name))
                            clone.Add(itf.Name, itf);
                        else
                            Tools.CallError("Interface-collission - using local interface", 0, ErrorLevel.Message);
                }
                return clone;
			}
		}

        public OldItemInterface ImplementOldInterface(OldItemInterface item_interface)
        {
			// Returns null without changes if this class already has the name, or if any
			// subclass's Interfaces (inherited ones included) has it. Otherwise a new instance is
			// built through the interface type's string constructor, stored, and then attached
			// with AddToClass.
			if(_Interfaces.ContainsKey(item_interface.Name))
			{
				Tools.CallError("Interface already added", 0, ErrorLevel.Error);
				return null;
			}
            List<ItemClassProxy> subcls = ToolsClasses.GetSubClasses(this.HolderProxy);
            foreach (ItemClassProxy cp in subcls)
            {
                if (cp.GetClass().Interfaces.ContainsKey(item_interface.Name))
                {
                    Tools.CallError("A derived class contains interface - skipping...", 0, ErrorLevel.Error);
                    return null;
                }
            }
            OldItemInterface ioi = item_interface.GetType().GetConstructor(new Type[] { typeof(string) }).Invoke(new object[] { item_interface.Name }) as OldItemInterface;
            _Interfaces.Add(ioi.Name, ioi);
			ioi.AddToClass(this);
			return ioi;
		}

        /// <summary>
        /// Detaches from the class first, then removes the table entry by name.
        /// </summary>
        public void DropOldInterface(OldItemInterface item_interface)
		{
			item_interface.RemoveFromClass(this);
			_Interfaces.Remove(item_interface.Name);
		}

		public bool ImplementsOldInterface(string Name)
		{
			// Searches Interfaces, so interfaces inherited from ancestors count too.
			foreach(OldItemInterface itf in this.Interfaces.Values)
			{
				if(itf.Name == Name)
					return true;
			}
            return false;
		}

        public bool ImplementsOldInterface(OldItemInterface item_interface)
        {
            return ImplementsOldInterface(item_interface.Name);
        }
        #endregion

        public bool ImplementsNewInterface(string interfacename)
        {
            // New-style interfaces live in the model, not in this class; both the name and
            // Implements must match.
            foreach (ItemInterface itf in DB.model.item_interfaces)
            {
                if (itf.Name == interfacename && itf.Implements(this))
                    return true;
            }
            return false;
        }

        #region Save_Load
		/// <summary>
		/// Creates the target folder if missing, then writes an indented UTF-8 document with a
		/// single Class root. Save with the modified check updates LastSaved and the stored hash.
		/// </summary>
		public virtual void SaveToFile(string in_filename)
		{
		// create the Xml writer
			string dir_path = System.IO.Path.GetDirectoryName(in_filename);
			if(!Directory.Exists(dir_path))
				Directory.CreateDirectory(dir_path);

			XmlTextWriter writer = new XmlTextWriter(in_filename, System.Text.Encoding.UTF8);
			writer.Formatting = Formatting.Indented;

			//Xml - format
			writer.WriteStartDocument();

			// Itemclass
			writer.WriteStartElement("Class");
            Save(writer);

			writer.WriteEndElement();
			writer.WriteEndDocument();
			writer.Close();
		}

		public virtual bool LoadFromFile(string filename)
		{
			XmlDocument root = new XmlDocument();
			// With no resolver, external resources referenced by the file are not fetched.
			root.XmlResolver = null;
			XmlNode node;
			try
			{
				root.Load(filename);
			}
			catch(Exception ex)
			{
				// A load failure is reported with code 53 and returns false, leaving the class
				// unchanged.
				Tools.CallError("Could not open the model:\n" + ex.Message, 53, ErrorLevel.Error);
                return false;
			}

// Find database information
			node = root.SelectSingleNode("Class");
			Load(node);
            return true;
		}

		public virtual void Load(XmlNode node)
		{
            // Hashes the node exactly as read, so IsModified compares later saves against the file
            // contents.
            MemoryStream ms = new MemoryStream();
            XmlWriter writer = new XmlTextWriter(ms, Encoding.Default);
            node.WriteTo(writer);
            LastLoadXmlHash = CalculateHashAndDispose(ms, writer);

			Name = node.Attributes["name"].Value;
            string ParentClassId = ToolsIO.GetStringValue(node, "ParentClassId");
            // An empty ParentClassId means no parent. Otherwise the parent is looked up by Guid,
            // so it must already be in DB.model. Setting Parent here clones the inherited
            // variables before the saved variables are read.
            if(ParentClassId == "")
                Parent = null;
            else
            {
                Guid parent_id = new Guid(ParentClassId);
                ItemClass cls = DB.model.GetClass(parent_id);
                Parent = cls;
            }

            // Backing fields are set directly, so the InheritParentRules setter does not add a
            // second placeholder; a saved placeholder comes back with the Functions list.
            _InheritParentRules = ToolsIO.GetBoolValue(node, "InheritParentRules");
            _InheritGUI = ToolsIO.GetBoolValue(node, "InheritGUI");

            class_id = new Guid(node.Attributes["class_id"].Value);

            _GUIName = ToolsIO.GetStringValue(node, "GUIName");
            Description = ToolsIO.GetStringValue(node, "Description");
            KeyWords = ToolsIO.GetStringValue(node, "KeyWords");

            CreatedBy = ToolsIO.GetStringValue(node, "CreatedBy");
            LastModifiedBy = ToolsIO.GetStringValue(node, "LastModifiedBy");
            LastSaved = System.DateTime.Now; // just so that we will not get a model has changed error when you open a model which is of a version where LastSaved hasn't been saved yet
            CreatedTime = System.DateTime.Now;

            Library = ToolsIO.GetStringValue(node, "Library");

            // Save writes each key followed by "*", so splitting leaves an empty last piece, which
            // is skipped. Example: "a*b*" gives keys "a" and "b".
            string[] assets_referenced = ToolsIO.GetStringValue(node, "AssetsReferenced").Split('*');
            ExtraAssetDirs.Clear();
            foreach (string s in assets_referenced)
                if(s != "")
                    ExtraAssetDirs.Add(s, null);

			try
			{
				// A missing attribute keeps the current time. A parse failure is ignored, and any
				// value not yet parsed stays at the time set above.
				LastSaved = node.Attributes["LastSaved"] == null ? System.DateTime.Now : System.DateTime.Parse(node.Attributes["LastSaved"].Value);
				CreatedTime = node.Attributes["CreatedTime"] == null ? System.DateTime.Now : System.DateTime.Parse(node.Attributes["CreatedTime"].Value);
			}
			catch(Exception)
			{}
			Hashtable NodeRemoteNames = new Hashtable();

// Load the variables

					
			XmlNodeList Variables = node.SelectNodes("Variables/Variable");
			// A saved variable that matches an existing one, usually an inherited clone, loads
			// into it when the saved Type is absent or equals the runtime type, and is otherwise
			// ignored. New variables are built as element instances, class instances or generic
			// variables, and each has ParentContainer set to this.
			foreach (XmlNode vr in Variables)
			{
				string VarName = vr.Attributes["Name"].Value;
				VarInstance c_var = FindVariable(VarName);
                if (c_var != null)
                {
                    // redundant variable, if type matches, we continue...
                    if (vr.Attributes["Type"] == null || vr.Attributes["Type"].Value == c_var.GetType().ToString())
                        c_var.Load(vr);
                }
                else if (vr.Attributes["Type"] != null)
                {
                    string VarType = vr.Attributes["Type"].Value;
                    if (VarType == typeof(ElementInstance).FullName)
                    {
                        ItemElement item_element;
                        if (vr.Attributes["item_element_element_id"] != null)
                            item_element = DB.model.GetElement(new Guid(vr.Attributes["item_element_element_id"].Value));
                        else
                            item_element = DB.model.GetElement(vr.Attributes["item_element"].Value);

                        ElementInstance pi = item_element.CreateInstance(this);
                        pi.ParentContainer = this;
                        pi.Load(vr);
                    }
					else if(vr.Attributes["ItemClass"] != null || vr.Attributes["ItemClass_class_id"] != null)
					{
                        ItemClass remote_item_class;
                        if (vr.Attributes["ItemClass_class_id"] != null)
                        {
                            Guid class_id = new Guid(vr.Attributes["ItemClass_class_id"].Value);
                            remote_item_class = DB.model.GetClass(class_id);
                        }
                        else
                            remote_item_class = DB.model.GetClass(vr.Attributes["ItemClass"].Value);
                        
						if(remote_item_class != null)
						{
							ClassInstance ri = remote_item_class.CreateInstance();
							ri.ParentContainer = this;
							ri.Load(vr);
						}
						else 
						{
							// The Hashtable acts as a set, so a missing class referenced by
							// several variables is listed once.
							NodeRemoteNames[vr.Attributes["Name"].Value] = 1;
						}
					}
					else
					{
                        VarInstance ci = VarInstance.LoadVar(vr);
                        ci.ParentContainer = this;
                    }
                }
			}
			if(NodeRemoteNames.Count > 0)
			{
				string removenames = "";
				
				foreach(string name in NodeRemoteNames.Keys)
				{
					removenames += "\n  " + name;
				}
				MessageBox.Show("The following items have been removed in the model, and will also be removed from your scene:" + removenames, "Items Removed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

					
// Load the interfaces
					
			XmlNodeList Interface = node.SelectNodes("Interfaces/Interface");
			foreach(XmlNode n in Interface)
			{
				// Interfaces whose name is unknown are skipped. Each known one gets a fresh
				// instance, which is stored before ioi.Load runs against this class.
				OldItemInterface c_if = OldItemInterface.FindInterface(ToolsIO.GetStringValue(n, "Name"));

 				// If the interface doesn't exist - skip it.
				if(c_if != null)
 				{
					// Create a new interface
                    OldItemInterface ioi = c_if.GetType().GetConstructor(new Type[] { typeof(string) }).Invoke(new object[] { c_if.Name }) as OldItemInterface;

					// Add it to interfaces.
					_Interfaces.Add(ioi.Name, ioi);

					// Implement this interface.
					ioi.Load(n, this);
				}
			}

			// Tools.item_class is pointed at this class before the GUI elements load and stays
			// pointing here afterwards.
			Tools.item_class = this;
			XmlNodeList GuiElements = node.SelectNodes("Gui/GuiElement");
			foreach(XmlNode n in GuiElements)
			{
				// The GUI type is looked up by its full name in the assembly that defines
				// VarInstance and built through its (int, int) constructor with 0, 0; Load then
				// fills in the real values.
				System.Type vtype = Assembly.GetAssembly(typeof(VarInstance)).GetType(n.Attributes["GuiType"].Value);
				GuiBase gui_element = (GuiBase)vtype.GetConstructor(new Type[] {typeof(int), typeof(int)}).Invoke(new object[] {0, 0});
				gui_element.Load(n);
				gui_elements.Add(gui_element);

			}

            XmlNodeList Functions = node.SelectNodes("Functions/Function");
            foreach (XmlNode fn in Functions)
            {
                // Functions whose plugin cannot be resolved are dropped. The rest are appended to
                // the existing list, which is not cleared first.
                FuncSpec fs = FuncSpec.Load(fn, this);
                if(fs.GetPlugin() != null)
                    this.Functions.Add(fs);
            }
		
            // The scene loads after variables, interfaces, GUI and functions, and Init runs last.
            if (scene != null)
			    scene.Load(node);
            Init();
		}

		public virtual void Save(XmlWriter writer)
        {
            // The public overload always performs the modified check.
            Save(writer, true);
        }

        protected virtual void Save(XmlWriter writer, bool CheckIfModified)
        {
            if (IsSystemClass)
                MessageBox.Show("An error in Save Class");
            // When modified, the author and time are updated first and the hash is recomputed
            // afterwards, so the stored hash already covers the new LastSaved value written below.
            if (CheckIfModified) // not for hashes...
                if(IsModified())
                {
                    LastModifiedBy = WindowsIdentity.GetCurrent().Name ;
                    LastSaved = System.DateTime.Now;
                    LastLoadXmlHash = GetXmlHash();
                }

            // A class that the scene manager recognises as a scene is always written with the name
            // "Scene".
            if (DB.scenemanager.IsScene(this))
                writer.WriteAttributeString("name", "Scene");
            else
                writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("ClassType", this.ClassTypeName);
            writer.WriteAttributeString("AssemblyName", this.ClassAssemblyName);
            // The parent is referenced by class_id, which Load resolves through DB.model.GetClass.
            writer.WriteAttributeString("ParentClassId", Parent == null ? "" : Parent.class_id.ToString());
            writer.WriteAttributeString("InheritParentRules", InheritParentRules.ToString());

            writer.WriteAttributeString("InheritGUI", InheritGUI.ToString());

            writer.WriteAttributeString("class_id", class_id.ToString());

            writer.WriteAttributeString("GUIName", _GUIName);
            writer.WriteAttributeString("Description", Description);
            writer.WriteAttributeString("KeyWords", KeyWords);

            writer.WriteAttributeString("CreatedBy", CreatedBy);
            writer.WriteAttributeString("LastModifiedBy", LastModifiedBy);
            writer.WriteAttributeString("LastSaved", LastSaved.ToString());
            writer.WriteAttributeString("CreatedTime", CreatedTime.ToString());

            writer.WriteAttributeString("Library", Library);
            // Produces the "*"-terminated list that Load splits; empty keys are skipped.
            StringWriter sw = new StringWriter();
            foreach (string asset in ExtraAssetDirs.Keys)
                if(asset != "")
                    sw.Write(asset + "*");
            writer.WriteAttributeString("AssetsReferenced", sw.ToString());

            
#region Functions
            // Child elements are written in a fixed order: Functions, Variables, Interfaces and
            // Gui, followed by the scene's own output.
            writer.WriteStartElement("Functions");
				foreach (FuncSpec fs in Functions)
				{
					writer.WriteStartElement("Function");
					fs.Save(writer);
					writer.WriteEndElement();
				}
            writer.WriteEndElement();
#endregion

#region Variables
			writer.WriteStartElement("Variables");
			// All variables are written, inherited clones included; Load matches saved entries to
			// those clones by name.
			foreach (VarInstance vr in _Variables)
			{
				writer.WriteStartElement("Variable");
				vr.Save(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
#endregion
			writer.WriteStartElement("Interfaces");
			foreach (OldItemInterface ci in _Interfaces.Values)
			{

				writer.WriteStartElement("Interface");
				ci.Save(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteStartElement("Gui");
			foreach (GuiBase el in gui_elements)
			{
				writer.WriteStartElement("GuiElement");
				el.Save(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			if(scene != null)
			    scene.Save(writer);
		}

        /// <summary>
        /// Returns null when the name is missing. The base GetAllCachedStringAttributes returns an
        /// empty table, so on this class every lookup is null.
        /// </summary>
        public string GetCachedStringAttribute(string varname)
        {
            Hashtable s = GetAllCachedStringAttributes();
            return s[varname] as string;
        }

        public virtual Hashtable GetAllCachedStringAttributes()
        {
            return new Hashtable();
        }
        #endregion
    }
}
