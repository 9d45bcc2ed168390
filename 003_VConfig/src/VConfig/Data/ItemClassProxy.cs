/*
 * Stands in for an ItemClass that may not be loaded yet. Each descriptive property answers from
 * the live class once ClassValid is set, and otherwise from fields filled by the constructor,
 * LoadCreationInfoFromXml and LoadCacheFromXml. GetClass loads on demand through LoadClass, which
 * runs CreateClass and LoadFromFile on the UI control's thread when needed. CreateClass first
 * requests every dependency from the model, then builds the type from its assembly with its
 * parameterless constructor. The m_isloading and m_iscreating flags stop re-entrant loads while
 * dependencies resolve. SaveCacheToXml writes the layout LoadCacheFromXml reads, so a cache can be
 * saved without loading the class.
 */
using System;
using System.Xml;

using System.Reflection;

namespace VConfig.Data
{
	/// <summary>
	/// Summary description for ItemClassProxy.
	/// </summary>
	public class ItemClassProxy : IDisposable
	{
		/// <summary>
		/// While no class is loaded this is the name set by the constructor,
		/// LoadCreationInfoFromXml or SetProxyLoadName.
		/// </summary>
		public string Name {
			get {
				if (ClassValid) return ContainedClass.Name;
				else			return m_name;
			}
		}

		/// <summary>
		/// Changes only the stored name; once a class is loaded, Name comes from the class instead.
		/// </summary>
		public void SetProxyLoadName(string name)
		{
			m_name = name;
		}

		public string ClassTypeName {
			get {
				if (ClassValid) return ContainedClass.ClassTypeName;
				else			return m_classtypename;
			}
		}
		public string ClassAssemblyName {
			get {
				if (ClassValid) return ContainedClass.ClassAssemblyName;
				else			return m_assemblyname;
			}
		}
		public Guid ClassID {
			get {
				if (ClassValid) return ContainedClass.class_id;
				else			return m_class_id;
			}
		}
		/// <summary>
		/// Returns the text after the last "__", e.g. "Lib__Doors__Frame" gives "Frame"; a name
		/// without "__" comes back whole.
		/// </summary>
		public string GetShortName()
		{ 
			int idx = Name.LastIndexOf("__"); // Files have these __ -names
			if (idx >= 0)	return Name.Substring(idx + 2);
			else			return Name;
		}
		/// <summary>
		/// For an unloaded class the fallback order is the cached GUI name, then the short name, so
		/// an empty cached GUIName shows e.g. "Frame".
		/// </summary>
		public string GUIName {
			get {
				if (ClassValid) return ContainedClass.GUIName;
				else if (m_guiname != "") return m_guiname;
				else return GetShortName();
			}
		}
		public string Description {
			get {
				if (ClassValid)	return ContainedClass.Description;
				else			return m_description;
			}
		}
		public string KeyWords {
			get {
				if (ClassValid) return ContainedClass.KeyWords;
				else			return m_keywords;
			}
		}
		/// <summary>
		/// Reports "" while this proxy is loading or creating its class, even when a cached parent
		/// name exists.
		/// </summary>
		public string ParentName {
			get {
				if (ClassValid)			return ContainedClass.ParentName;
				else if (m_isloading || m_iscreating)	return "";
				else					return m_parentname;
			}
		}
		public int ImageID {
			get {
				if (ClassValid) return ContainedClass.ImageID;
				else			return m_imageid;
			}
		}

		/// <summary>
		/// With a loaded class the names come from ToolsClasses; otherwise the cached super class
		/// comes first, followed by the cached sub-part names read by LoadCacheFromXml.
		/// </summary>
		protected System.Collections.Generic.List<string> GetDependencies()
		{
			System.Collections.Generic.List<string> dependencies = new System.Collections.Generic.List<string>();
			
			if (ClassValid)
			{
				System.Collections.Generic.List<ItemClass> depclist = ToolsClasses.GetClassDependencies(ContainedClass);
				foreach (ItemClass dep in depclist)
				{
					dependencies.Add(dep.Name);
				}
			}
			else // stupid sort out deps from xml.cache here
			{
				dependencies.Add(SuperClass);
				dependencies.AddRange(SubParts);
			}
			return dependencies;
		}

		public string SuperClass {
			get {
				if (ClassValid)
				{
					ItemClass c = ToolsClasses.GetSuperClass(ContainedClass);
					if (c == null) return "";
					else           return c.Name;
				}
				else
					return m_superclass;
			}
		}
		public System.Collections.Generic.List<string> SubParts {
			get {
				if (ClassValid)
				{
					System.Collections.Generic.List<string> sp = new System.Collections.Generic.List<string>();
					System.Collections.Generic.List<ItemClass> alist = ToolsClasses.GetSubParts(ContainedClass);
					foreach (ItemClass c in alist)
					{
						sp.Add(c.Name);
					}
					return sp;
				}
				else
					return m_subparts;
			}
		}


		/// <summary>
		/// Unloaded lookups read the table filled by LoadCacheFromXml; before any cache is read, or
		/// for an unknown name, the result is null.
		/// </summary>
		public string GetStringAttribute(string varname)
		{
			if (ClassValid) return ContainedClass.GetCachedStringAttribute(varname);
			else
			{
				if (m_stringattributes != null)
					return m_stringattributes[varname] as string;
				return null;
			}
		}


		#region Variables

		protected string	m_name			= "";
		internal string		m_classtypename = "";
		protected string	m_assemblyname	= "";

		protected string	m_guiname		= "";
		protected string	m_description	= "";
		protected string	m_keywords		= "";
		protected string	m_parentname	= "";
		protected int		m_imageid		= -1;

		private   Guid		m_class_id; // if class not loaded
		private   string	m_superclass	= "";
		private   System.Collections.Generic.List<string> m_subparts = new System.Collections.Generic.List<string>();

		/// <summary>
		/// Stays null until LoadCacheFromXml runs.
		/// </summary>
		private System.Collections.Hashtable m_stringattributes;
		#endregion

		#region Create, Load


		public ItemClassProxy()
		{
			// used only for containers
		}

		/// <summary>
		/// Creates a ItemClassProxy for a "live" ItemClass for inheritance and instantiation
		/// </summary>
		public ItemClassProxy(ItemClass ic)
		{
			ContainedClass = ic;
			// The back-link lets the live class reach the proxy that holds it.
			ic.HolderProxy = this;
			m_classvalid   = true;
		}

		/// <param name="name">The class name, must be non-null, and a unique name in the global directory</param>
		public ItemClassProxy(string name, string classtype, string assemblyname, string classid)
		{
			m_name			= name;
			m_classtypename = classtype;
			m_assemblyname	= assemblyname;
			// new Guid throws FormatException when classid is not a GUID string.
			m_class_id		= new Guid(classid);
		}

		public bool IsSystemClass()
		{
			return ClassValid && ContainedClass.IsSystemClass;
		}

		internal bool	ContainsCache {
			get { return m_containscache; }
		}

		protected bool	IsValid {
			get { return ContainsCache || ClassValid; }
		}

		public bool		ClassValid { 
			get { return m_classvalid; }
		}

		protected ItemClass ContainedClass {
			get { return m_contained_class; }
			// Assigning null marks the proxy invalid, but assigning a class does not mark it
			// valid; callers set m_classvalid themselves after a successful load.
			set { if (value == null) m_classvalid = false; // invalidate if null is assigned
				m_contained_class = value; 
			}
		}


		protected System.Xml.XmlNode	m_cachenode;
		protected bool					m_containscache;
		protected bool					m_classvalid;
		internal ItemClass				m_contained_class = null;
		internal bool					m_iscreating	= false;
		internal					bool m_isloading   = false;

		public ItemClass GetClass()
		{
			// A call made while this proxy is itself being created or loaded, such as from a
			// dependency that leads back here, gets null rather than starting a second load.
			if (m_iscreating || m_isloading) return null;

			if (!ClassValid) LoadClass();
			return ContainedClass;
		}
	
		public void Dispose()
		{
			// The flag keeps a re-entrant Dispose reached through the contained class from running
			// this block twice.
			if (!disposing)
			{
				disposing = true;
				if (m_contained_class != null)
					m_contained_class.Dispose();
				m_contained_class = null;
				m_classvalid = false;
				disposing = false;
			}
		}


		#region LoadCounter

		/// <summary>
		/// Counts nested loads across all proxies, so the wait cursor stays until the outermost
		/// load ends; loading A, which loads dependency B, counts 1, 2, 1, 0 and restores the
		/// cursor only at 0.
		/// </summary>
		private class LoadCounter
		{
			private static int loadcount = 0;

			public static void EnterLoad(string name)
			{
				loadcount ++;
				if (DB.AllowUI)
				{
					DB.main_control.Cursor = System.Windows.Forms.Cursors.WaitCursor;
					DB.message_form.SetMessage("Loading class \"" + name + "\"...", false);
				}
			}

			public static void LeaveLoad()
			{
				loadcount--;
				if (loadcount < 1)
				{
					if (DB.AllowUI)
					{
						DB.main_control.Cursor = System.Windows.Forms.Cursors.Default;
					}
				}
			}
		}
		#endregion

		private delegate void CreateClassDelegate();
		private delegate bool LoadClassDelegate(string filename);
		internal void LoadClass()
		{
			// Guards against a second LoadClass on this proxy while the first is still running.
			if (m_isloading) return;
			m_isloading = true;

			ItemClassProxy.LoadCounter.EnterLoad(Name);

			try
			{
				// Off the UI thread, creation and file loading are both marshalled to the main
				// control's thread with Invoke, which blocks until each finishes.
				if (DB.main_control.InvokeRequired)
				{
					DB.main_control.Invoke(new CreateClassDelegate(this.CreateClass));
					// ContainedClass is read after the first Invoke returns, so the delegate binds
					// to the instance CreateClass has just made.
					object retval = DB.main_control.Invoke( new LoadClassDelegate(ContainedClass.LoadFromFile), new object[] {DB.model.GetClassFullPath(Name)} );
					// A result that is not a bool counts as a failed load.
					m_classvalid= (retval is bool) && (bool)retval;
				}
				else
				{
					this.CreateClass();
					m_classvalid = ContainedClass.LoadFromFile(DB.model.GetClassFullPath(Name));
				}
				if (!m_classvalid)
				{
					Tools.CallError("Could not load class \"" + Name + "\" ("+ClassTypeName+")", 42, ErrorLevel.Error);
					// Assigning null also clears m_classvalid through the property setter.
					ContainedClass = null;
				}
			}
			catch (Exception e)
			{
				Tools.CallError("Could not load class \"" + Name + "\" ("+ClassTypeName+")", 42, ErrorLevel.Exception, e);
				ContainedClass = null;
			}
			finally
			{
				// Runs on success, failure and exception, so the flag resets and the counter is
				// decremented to match EnterLoad.
				m_isloading = false;
				ItemClassProxy.LoadCounter.LeaveLoad();
			}
		}



		/// <summary>
		/// Replaces any existing instance with a fresh, unloaded one; the class data is read
		/// afterwards by LoadClass or LoadFromClassXml.
		/// </summary>
		protected void CreateClass()
		{
			if (m_iscreating) return;

			m_classvalid = false;
			m_iscreating = true;
			if (m_contained_class != null)
			{
				m_contained_class.Dispose();
				m_contained_class = null;
			}

			try
			{
				// Because m_classvalid was cleared above, the list comes from the cached super
				// class and sub-part names.
				System.Collections.Generic.List<string> deps = GetDependencies();
				// force load dependencies with propper FileLogic
				foreach (string depname in deps)
				{
					// Each dependency is requested before this type is built; if one leads back
					// here, GetClass on this proxy returns null because m_iscreating is set.
					DB.model.GetClass(depname);
				}

				Type classtype = GetClassType();

				// These lines checks if class has the default constructor
				ConstructorInfo classmethod = classtype.GetConstructor(new Type[0]);
				// Only types with a public parameterless constructor can be built here.
				if (classmethod == null)
				{
					m_iscreating = false;
					throw new Exception("default constructor for type \"" + classtype.ToString() + "\" is missing");
				}

				// If this is too slow, we can prepare the classmethod only once, but it will then remain in memmory longer.
				// Also copying classmethod to m_classmethod at every new instance will create garbage
				m_contained_class = classmethod.Invoke(null) as ItemClass;
				m_contained_class.HolderProxy = this;
				// Each new instance gets its own Scene bound to it.
				m_contained_class.scene = new Scene(m_contained_class);
			}
			catch
			{
				// No half-built instance is kept; the exception still reaches the caller, which in
				// LoadClass is reported as error 42.
				m_contained_class = null;
				throw;
			}
			finally
			{
				m_iscreating = false;
			}
		}
		

		public bool IsClassOfType(Type t)
		{
			// Compares Type.ToString(), the namespace-qualified name, with the stored type name;
			// the assembly is not compared.
			return (t.ToString() == this.ClassTypeName);
		}
	
		/// <summary>
		/// Returns the assembly type where that the class behing the proxy originates.
		/// </summary>
		public System.Type GetClassType()
		{
			// Assembly.Load uses the stored assembly name; GetType returns null when that assembly
			// has no such type.
			Assembly myass = Assembly.Load(ClassAssemblyName);
			return myass.GetType(this.ClassTypeName);
		}

		/// <summary>
		/// Writes the currently cached data to the specified root node.
		/// </summary>
		public void SaveCacheToXml(System.Xml.XmlWriter writer)
		{
			// An unloaded proxy that holds a cache node writes it back unchanged, without loading
			// the class.
			if (!ClassValid && m_cachenode != null)
			{
				// if the class is not instatiated we can write stuff back directly
				m_cachenode.WriteTo(writer);
				return;
			}

			// else we have to write it ourselves
			ItemClass thisclass = GetClass();
			// GetClass may load the class from file here; null means it is mid-load or failed to
			// load, and nothing is written.
			if (thisclass == null) return;

			writer.WriteStartElement("ProxyClass");

			{
				writer.WriteAttributeString("Name", thisclass.Name);
				writer.WriteAttributeString("class_id", thisclass.class_id.ToString());
				writer.WriteAttributeString("GUIName", thisclass._GUIName);
				writer.WriteAttributeString("ParentName", thisclass.ParentName);
				writer.WriteAttributeString("Description", thisclass.Description);
				writer.WriteAttributeString("KeyWords", thisclass.KeyWords);
				writer.WriteAttributeString("ImageID", thisclass.ImageID.ToString());

				// write string atributes
				{
					System.Collections.Hashtable ht = thisclass.GetAllCachedStringAttributes();
					writer.WriteStartElement("StringAttribs");
					foreach (string name in ht.Keys)
					{
						writer.WriteStartElement("StringAttrib");
						writer.WriteAttributeString("AttribName", name); 
						writer.WriteAttributeString("AttribValue", ht[name] as string); 
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}

				// write plugin data
				writer.WriteStartElement("ClassPluginCache");
				// Every class plugin adds its own data inside ClassPluginCache, which
				// LoadCacheFromXml hands back to the same plugins.
				foreach (PluginClass plugin in DB.plugin_manager.class_plugins)
				{
					plugin.SaveClassCache(writer, thisclass);
				}
				writer.WriteEndElement();

				// write direct decendents
				writer.WriteStartElement("Dependencies");
				{
					ItemClass sc = ToolsClasses.GetSuperClass(thisclass);
					if (sc != null)
					{
						writer.WriteStartElement("SuperClass");
						{
							writer.WriteAttributeString("Name", sc.Name);
							writer.WriteAttributeString("class_id", sc.class_id.ToString());	
						}
						writer.WriteEndElement();
					}

					System.Collections.Generic.List<ItemClass> subparts = ToolsClasses.GetSubParts(thisclass);
					foreach (ItemClass subpart in subparts)
					{
						// Reference comparison: the class that is the current class scene is left
						// out of the sub-part list.
						if ((object)subpart == (object)DB.CurrentClassScene) continue; // skip the classscene
						writer.WriteStartElement("SubPartClass");
						{
							writer.WriteAttributeString("Name", subpart.Name);
							writer.WriteAttributeString("class_id", subpart.class_id.ToString());								
						}
						writer.WriteEndElement();
					}
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}


		/// <summary>
		/// Reads the cache from the specified node
		/// </summary>
		/// <param name="in_node"></param>
		public void LoadCacheFromXml(System.Xml.XmlNode in_node)
		{
			// load the attributes
			m_guiname		= in_node.Attributes["GUIName"].Value;
			m_description	= in_node.Attributes["Description"].Value;
			m_keywords		= in_node.Attributes["KeyWords"].Value;
			m_imageid		= int.Parse(in_node.Attributes["ImageID"].Value, DB.nfi);
			m_parentname	= in_node.Attributes["ParentName"].Value;

			// load string attributes
			m_stringattributes = new System.Collections.Hashtable();
			// Hashtable.Add throws on a repeated AttribName, so each name may appear only once in
			// the cache.
			System.Xml.XmlNodeList lax = in_node.SelectNodes("StringAttribs/StringAttrib");
			foreach (XmlNode lanode in lax)
			{
				string varname	= lanode.Attributes["AttribName"].Value;
				string varvalue	= lanode.Attributes["AttribValue"].Value;
				m_stringattributes.Add(varname, varvalue);
			}

			// load plugin cache data
			System.Xml.XmlNode pcdata = in_node.SelectSingleNode("ClassPluginCache");
			foreach (PluginClass plugin in DB.plugin_manager.class_plugins)
			{
				// pcdata is null when the node has no ClassPluginCache child, and each plugin
				// receives it as it is.
				plugin.LoadClassCache(pcdata, this);
			}

			// load dependencies
			System.Xml.XmlNode sup = in_node.SelectSingleNode("Dependencies/SuperClass");
			if (sup != null)
			{
				// Without a SuperClass element the previous m_superclass value is kept.
				m_superclass		= sup.Attributes["Name"].Value;
			}
			System.Xml.XmlNodeList subc = in_node.SelectNodes("Dependencies/SubPartClass");
			// Sub-parts are replaced rather than appended, so reading a second cache does not pile
			// up names.
			m_subparts = new System.Collections.Generic.List<string>();
			foreach (XmlNode c in subc)
			{
				m_subparts.Add(c.Attributes["Name"].Value);
			}

			// keep a copy of the cache node for our own purpose
			m_containscache	= true;
			// Keeping the node lets SaveCacheToXml write it back unchanged while the class stays
			// unloaded.
			m_cachenode		= in_node;
		}

		/// <summary>
		/// Writes from a live class, while the instance overload writes the proxy's stored fields;
		/// both produce the four attributes LoadCreationInfoFromXml reads.
		/// </summary>
		public static void SaveClassCreationInfoToXml(ItemClass ic, System.Xml.XmlWriter writer)
		{
			writer.WriteAttributeString("name", ic.Name);
			writer.WriteAttributeString("ClassType", ic.ClassTypeName);
			writer.WriteAttributeString("AssemblyName", ic.ClassAssemblyName);
			writer.WriteAttributeString("class_id", ic.class_id.ToString());
		}

		public void SaveClassCreationInfoToXml(System.Xml.XmlWriter writer)
		{
			writer.WriteAttributeString("name", m_name);
			writer.WriteAttributeString("ClassType", m_classtypename);
			writer.WriteAttributeString("AssemblyName", m_assemblyname);
			writer.WriteAttributeString("class_id", m_class_id.ToString());
		}

		public void LoadCreationInfoFromXml(System.Xml.XmlNode node)
		{
			m_name = node.Attributes["name"].Value;
			m_classtypename = node.Attributes["ClassType"].Value;
			m_assemblyname = node.Attributes["AssemblyName"].Value;
			m_class_id		 = new Guid(node.Attributes["class_id"].Value);
		}

		/// <summary>
		/// Loads classdata from the specified class node.
		/// </summary>
		public void LoadFromClassXml(System.Xml.XmlNode node)
		{
			LoadCreationInfoFromXml(node);

			// Builds an empty instance first; the flag set next makes GetClass and ParentName
			// treat the proxy as loading while the class reads its XML.
			CreateClass();
			m_isloading = true;
			ContainedClass.Load(node);
			m_isloading = false;

			// Set only after Load returns; from here every property answers from the live class.
			m_classvalid	= true;
		}

		#endregion

		private bool disposing;
	}
}
