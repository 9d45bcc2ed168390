/*
 * Holds everything an editor model contains (materials, data views, elements, class proxies
 * including globals, render scripts, interfaces, options and folder trees) and reads and writes it
 * as XML under a "VConfig" root. SaveToFile writes the model to a ".temp" file and copies it over
 * the target. It then writes a cache file of proxy data and deletes stray files from the class
 * directory. LoadFromFile uses that cache only when it is not older than the model and has the
 * same VConfig_version, then LoadFromXml rebuilds the proxies from it. Scene loading and saving
 * work through DB.scenemanager and DB.CurrentScene. SaveClass relies on the shared saved_classes
 * dictionary, so each save pass must reset it first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Reflection;
using System.IO;
using VConfigData.Render;

namespace VConfig.Data
{
	/// <summary>
	/// Model contains all the contents of that model which can be edited in the editor, and saved to file for exporting to the plugin,
	/// Contained in the model are Scenes, DataViews and Materials and all the associated logic.
	/// </summary>
	public class Model : IDisposable
	{
		#region member variables

		public List<Calbedex.InterfaceReport.ClassInterface> class_interfaces = new List<Calbedex.InterfaceReport.ClassInterface>();
		/// <summary>
		/// Filled by LoadFromXml from Interfaces/Interface nodes and written back by SaveToFile.
		/// Loading appends to this list without clearing it first.
		/// </summary>
		public List<ItemInterface> item_interfaces = new List<ItemInterface>();
		/// <summary>
		/// Loaded from RenderScripts/RenderScript nodes and saved in list order.
		/// SetDefaultRenderScript keeps the Default flag on at most the one script it is given.
		/// </summary>
		public List<VConfigData.Render.RenderScript> render_scripts = new List<VConfigData.Render.RenderScript>();

		/// <summary>
		/// Written as the "model_version" attribute. LoadFromXml parses it after stripping an
		/// "offline_" prefix, and CompareModelHeaderToCurrent compares it with a file's value.
		/// </summary>
		public int version;
		public bool released;
		/// <summary>
		/// Visited set for the recursive SaveClass: only the keys matter, and the value is always
		/// 1. SaveClasses and SaveCurrentSceneToXml replace it with a new dictionary so each pass
		/// starts empty.
		/// </summary>
		private Dictionary<ItemClassProxy, int> saved_classes;

		/// <summary>
		/// LoadScene resets this to false, then checks it right after
		/// DB.scenemanager.OnBeginLoadScene. Code running during that call can set it to true to
		/// make LoadScene return false before the file is read.
		/// </summary>
		public bool AbortSceneLoad = false;

		#endregion

		#region enums

		/// <summary>
		/// Result of CompareModelHeaderToCurrent, which compares GUIDs first and versions second.
		/// </summary>
		public enum eModelCmp
		{
			EQUAL,				// Same models
			EQUAL_GUID_DIFF_VER,// Same models, different version
			DIFFERENT,			// Different models
		}

		#endregion

		#region properties
		public string DefaultSceneName = "";
		public string released_version = "";
		public string Description = "";
		/// <summary>
		/// Each new Model gets a fresh GUID string. LoadFromXml overwrites it with the file's
		/// ModelID, which may carry an "OfflinePlugin:" prefix that GUIDFromModelID strips for
		/// comparisons.
		/// </summary>
		public string ModelID = System.Guid.NewGuid().ToString();
		public string LibaryName = "MyLibrary";
		/// <summary>
		/// Typed folder trees, saved under ElementFolders, DataviewFolders and MaterialFolders and
		/// rebuilt by ItemFolder.Load during LoadFromXml.
		/// </summary>
		public ItemFolder folder_dataviews = new ItemFolder(typeof(ItemDataView), true);
		public ItemFolder folder_elements = new ItemFolder(typeof(ItemElement), true);
		public ItemFolder folder_materials = new ItemFolder(typeof(ItemMaterial), true);

		/// <summary>
		/// Untyped folders holding class entries, written through ItemFolder.SaveFolderClasses.
		/// GetClassInitializer searches the organizer tree.
		/// </summary>
		public ItemFolder folder_organizer = new ItemFolder(null, false);
		public ItemFolder folder_libexport = new ItemFolder(null, false);

		/// <summary>
		/// Options are keyed by Title: AddOption replaces an existing entry with the same title,
		/// and LoadFromXml only fills options already registered here.
		/// </summary>
		private List<IGlobalOption> _Options = new List<IGlobalOption>();
		private List<ItemMaterial> _Materials = new List<ItemMaterial>();
		private List<ItemDataView> dataviews = new List<ItemDataView>();
		private List<ItemElement> _Elements = new List<ItemElement>();
		/// <summary>
		/// A single list holds every class proxy, globals included. GetGlobals and GetClassProxies
		/// split it with IsClassOfType(typeof(ItemGlobal)). FixUpClasses replaces the list object,
		/// so a list obtained earlier from GetAllProxies keeps referring to the old one.
		/// </summary>
		private List<ItemClassProxy> Proxies = new List<ItemClassProxy>();

		#endregion

		public Model()
		{
		}

		/// <summary>
		/// Clears the scenes and sets the folders and the material, element, data view and proxy
		/// lists to null. Any later call that uses them throws NullReferenceException.
		/// item_interfaces is only cleared, and options and render scripts are left as they are.
		/// </summary>
		public void Dispose()
		{
			DB.scenemanager.ClearAllScenes();
			folder_dataviews = null;
			folder_elements = null;
			folder_materials = null;
			folder_organizer = null;
			folder_libexport = null;
			_Materials.Clear();
			_Materials = null;
			_Elements.Clear();
			_Elements = null;
			dataviews.Clear();
			dataviews = null;
			Proxies.Clear();
			Proxies = null;
			item_interfaces.Clear();
		}

		public void RemoveOrganizerElement(object rem_o)
		{
			RemoveOrganizerElement(folder_organizer, rem_o);
		}

		/// <summary>
		/// Removes rem_o from this folder and, recursively, from every nested ItemFolder. The
		/// removal happens before the foreach, so the Children collection is not changed while it
		/// is being enumerated.
		/// </summary>
		public void RemoveOrganizerElement(ItemFolder folder, object rem_o)
		{
			if (folder.Children.Contains(rem_o))
			{
				folder.Children.Remove(rem_o);
			}
			foreach (object child in folder.Children)
			{
				if (child is ItemFolder)
					RemoveOrganizerElement(child as ItemFolder, rem_o);
			}
		}
		#region Options
		public List<IGlobalOption> Options
		{
			get { return _Options; }
		}

		/// <summary>
		/// Replaces any option with the same Title. The new option always goes to the end of the
		/// list, so replacing an option changes its position.
		/// </summary>
		public void AddOption(IGlobalOption option)
		{
			IGlobalOption existing = GetOption(option.Title);
			if (existing != null)
				_Options.Remove(existing);
			_Options.Add(option);
		}

		public IGlobalOption GetOption(string title)
		{
			foreach (IGlobalOption option in _Options)
			{
				if (option.Title == title)
					return option;
			}
			return null;
		}

		#endregion

		#region Materials
		public List<ItemMaterial> GetMaterials()
		{
			return this._Materials;
		}
		/// <summary>
		/// Calls MakeNameUniqueInModel on the material before it is added. No duplicate-reference
		/// check is made.
		/// </summary>
		public void AddMaterial(ItemMaterial itemmaterial)
		{
			itemmaterial.MakeNameUniqueInModel();
			this._Materials.Add(itemmaterial);
		}
		public void RemoveMaterial(ItemMaterial itemmaterial)
		{
			this._Materials.Remove(itemmaterial);
		}
		/// <summary>
		/// Matching ignores case. A '/' separates an optional path prefix: for "Metals/Steel", pn
		/// is "metals/" and mn is "steel", and the match needs Name "Steel" and Path "Metals/" in
		/// any case. Without a '/', pn stays empty and a material with that name is matched
		/// whatever its path. The first match in list order is returned, and null if there is none.
		/// </summary>
		public ItemMaterial GetMaterial(string MaterialName)
		{
			string mn = MaterialName.ToLower();
			string pn = "";
			int dix = mn.LastIndexOf('/');
			if (dix >= 0)
			{
				pn = mn.Substring(0, dix + 1);
				mn = mn.Substring(dix + 1);
			}

			foreach (ItemMaterial m in this._Materials)
			{
				if (m.Name.ToLower() == mn)
				{
					if (pn == "" || m.Path.ToLower() == pn)
					{
						return m;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Both the material id and the version must match, so two versions of one material can
		/// coexist in the list.
		/// </summary>
		public ItemMaterial GetMaterial(Guid material_id, int version)
		{
			foreach (ItemMaterial m in this._Materials)
			{
				if (m.material_id == material_id && m.version == version)
				{
					return m;
				}
			}
			return null;
		}

		public string[] GetMaterialNames()
		{
			string[] ret = new string[this._Materials.Count];
			for (int i = 0; i < this._Materials.Count; i++)
			{
				ret[i] = this._Materials[i].Name;
			}
			return ret;
		}

		#endregion

		#region DataViews

		/// <summary>
		/// Exact, case-sensitive name match; returns the first match or null. The catch only
		/// rethrows, so exceptions pass through unchanged.
		/// </summary>
		public ItemDataView GetDataView(string name)
		{
			try
			{
				foreach (ItemDataView _dataview in this.dataviews)
				{
					if (name == _dataview.Name)
					{
						return _dataview;
					}
				}
				return null;
			}
			catch
			{
				throw;
			}
		}

		public List<ItemDataView> GetDataViews()
		{
			return this.dataviews;
		}
		public void AddDataView(ItemDataView itemdataview)
		{
			this.dataviews.Add(itemdataview);
		}
		public void RemoveDataView(ItemDataView itemdataview)
		{
			this.dataviews.Remove(itemdataview);
		}
		#endregion

		#region Element

		public List<ItemElement> GetElements()
		{
			return this._Elements;
		}
		public void AddElement(ItemElement item_element)
		{
			this._Elements.Add(item_element);
		}
		public void RemoveElement(ItemElement item_element)
		{
			this._Elements.Remove(item_element);
		}
		/// <summary>
		/// Case-sensitive name match; returns the first element found or null.
		/// </summary>
		public ItemElement GetElement(string ElementName)
		{
			foreach (ItemElement e in this._Elements)
			{
				if (e.Name == ElementName)
				{
					return e;
				}
			}
			return null;
		}
		public ItemElement GetElement(Guid element_id)
		{
			foreach (ItemElement e in this._Elements)
			{
				if (e.element_id == element_id)
				{
					return e;
				}
			}
			return null;
		}
		public string[] GetElementNames()
		{
			string[] ret = new string[this._Elements.Count];
			for (int i = 0; i < this._Elements.Count; i++)
			{
				ret[i] = this._Elements[i].Name;
			}
			return ret;
		}

		#endregion

		#region ClassManagement
		// Return all global functions and those only
		public List<ItemGlobal> GetGlobals()
		{
			// Keeps only proxies whose class is an ItemGlobal. The result is a new list, so
			// changing it does not change Proxies.
			Type type = typeof(ItemGlobal);
			List<ItemGlobal> GConnectors = new List<ItemGlobal>();
			foreach (ItemClassProxy icp in Proxies)
			{
				if (icp.IsClassOfType(type))
					GConnectors.Add(icp.GetClass() as ItemGlobal);
			}
			return GConnectors;
		}

		public ItemGlobal GetGlobal(string name)
		{
			return GetClass(name) as ItemGlobal;
		}
		public ItemGlobal GetGlobal(Guid class_id)
		{
			return GetClass(class_id) as ItemGlobal;
		}

		/// <summary>
		/// Reuses the proxy the global already sits in, if it has one, and otherwise wraps the
		/// global in a new ItemClassProxy. Duplicates are not checked, so adding twice gives two
		/// entries.
		/// </summary>
		public void AddGlobal(ItemGlobal item_global)
		{
			if (item_global.HolderProxy == null)
			{
				Proxies.Add(new ItemClassProxy(item_global));
			}
			else
			{
				Proxies.Add(item_global.HolderProxy);
			}
		}
		/// <summary>
		/// Delegates to RemoveClass, which matches by name and throws when no proxy has that name.
		/// </summary>
		public void RemoveGlobal(ItemGlobal item_global)
		{
			RemoveClass(item_global);
		}
		// Sort classes by name
		public void SortClassProxies()
		{
			// Uses string.CompareTo, which compares with the current culture rather than
			// ordinally.
			Proxies.Sort(
				delegate(ItemClassProxy a, ItemClassProxy b)
				{
					return a.Name.CompareTo(b.Name);
				}
				);
		}
		// Get classes and groups
		public List<ItemClassProxy> GetClassProxies()
		{
			// Returns every proxy except globals. SaveToFile writes these under Classes and writes
			// the globals separately under Globals.
			Type type = typeof(ItemGlobal);
			List<ItemClassProxy> retClasses = new List<ItemClassProxy>();
			foreach (ItemClassProxy icp in Proxies)
			{
				if (!icp.IsClassOfType(type))
					retClasses.Add(icp);
			}
			return retClasses;
		}
		public List<ItemClassProxy> GetAllProxies()
		{
			// Returns the live list; changes made through it change the model.
			return Proxies;
		}
		/// <summary>
		/// Fills two parallel collections, so names[i] is the name of the proxy objects[i].
		/// </summary>
		public void GetNamedClasses(out List<string> names, out ArrayList objects)
		{
			names = new List<string>();
			objects = new ArrayList();
			foreach (ItemClassProxy icp in Proxies)
			{
				names.Add(icp.Name);
				objects.Add(icp);
			}
		}
		public void AddClass(ItemClass item_class)
		{
			if (item_class.HolderProxy == null)
			{
				Proxies.Add(new ItemClassProxy(item_class));
			}
			else
			{
				Proxies.Add(item_class.HolderProxy);
			}
		}
		/// <summary>
		/// Matches the class to a proxy by name, not by reference. It disposes and removes the
		/// first match and returns at once, so the loop never continues over the changed list. It
		/// throws if no proxy has that name.
		/// </summary>
		public void RemoveClass(ItemClass item_class)
		{
			foreach (ItemClassProxy icp in Proxies)
			{
				if (item_class.Name == icp.Name)
				{
					RemoveClass(icp);
					return;
				}
			}
			throw new Exception("class to be removed not found in model");
		}
		public void RemoveClass(ItemClassProxy in_icp)
		{
			// The proxy is disposed before it leaves the list, so a caller still holding it has a
			// disposed object.
			in_icp.Dispose();
			Proxies.Remove(in_icp);
		}
		public ItemClass GetClass(string ClassName)
		{
			// Resolves the name through GetClassProxy, so the same case-sensitive, first-match
			// rule applies.
			ItemClassProxy icp = GetClassProxy(ClassName);
			if (icp != null)
				return icp.GetClass();
			return null;
		}
		public ItemClassProxy GetClassProxy(string ClassName)
		{
			foreach (ItemClassProxy icp in Proxies)
			{
				if (icp.Name == ClassName)
				{
					return icp;
				}
			}
			return null;
		}
		/// <summary>
		/// Looks up by class GUID and returns the first proxy with that ClassID, or null.
		/// </summary>
		public ItemClassProxy GetClassProxy(Guid in_guid)
		{
			foreach (ItemClassProxy icp in Proxies)
			{
				if (icp.ClassID == in_guid)
				{
					return icp;
				}
			}
			return null;
		}

		/// <summary>
		/// Searches only the organizer folder tree, depth-first and in child order.
		/// </summary>
		public ItemClassInitializer GetClassInitializer(string InitClassName)
		{
			return GetClassInitializerFolder(folder_organizer, InitClassName);
		}

		/// <summary>
		/// An initializer with a non-empty Name matches only on that Name. An unnamed one matches
		/// on its proxy. The full proxy name counts only when initClassName contains "__"; the
		/// proxy's short name counts in every case. For example, "Parts__Wheel" matches an unnamed
		/// initializer whose proxy is named "Parts__Wheel". Initializers without a proxy are
		/// skipped. Subfolders are searched recursively, and the first hit ends the search.
		/// </summary>
		private ItemClassInitializer GetClassInitializerFolder(ItemFolder folder, string initClassName)
		{
			foreach (object child in folder.Children)
			{
				ItemClassInitializer i = child as ItemClassInitializer;
				if (i != null && i.ICP != null)
				{
					ItemClassProxy icp = i.ICP;
					if (i.Name != "")
					{
						if (i.Name == initClassName)
						{
							return i;
						}
					}
					else
					{
						// First compare with long name - only match when initClassName comes from a ClassInstanceProxy
						if (initClassName.Contains("__") && initClassName == icp.Name)
						{
							return i;
						}
						else if (initClassName == icp.GetShortName())
						{
							return i;
						}
					}
				}
				else if (child is ItemFolder)
				{
					i = GetClassInitializerFolder((ItemFolder)child, initClassName);
					if (i != null)
						return i;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the loaded class of the first proxy with this ClassID, or null if none matches.
		/// </summary>
		public ItemClass GetClass(Guid class_id)
		{
			foreach (ItemClassProxy icp in Proxies)
			{
				if (icp.ClassID == class_id)
				{
					return icp.GetClass();
				}
			}
			return null;
		}

		#endregion

		#region RenderScript
		/// <summary>
		/// Case-sensitive name match; returns the first script found or null.
		/// </summary>
		public RenderScript GetRenderScript(string name)
		{
			foreach (RenderScript renderScript in render_scripts)
			{
				if (renderScript.Name == name)
					return renderScript;
			}
			return null;
		}

		/// <summary>
		/// Sets Default on the matching script and clears it on all others. Passing null, or a
		/// script not in the list, leaves no script marked as default.
		/// </summary>
		public void SetDefaultRenderScript(RenderScript defaultscript)
		{
			foreach (RenderScript renderScript in render_scripts)
				renderScript.Default = (renderScript == defaultscript);
		}

		/// <summary>
		/// Returns the first script flagged Default, or null.
		/// </summary>
		public RenderScript GetDefaultRenderScript()
		{
			foreach (RenderScript renderScript in render_scripts)
			{
				if (renderScript.Default)
					return renderScript;
			}
			return null;
		}
		#endregion

		#region Export (Save)

		// Fast method that only reads the model_version without reading the rest of the file
		public static int GetModelVersionFromFile(string filename)
		{
			// Returns 0 when the file does not exist. XmlResolver is set to null so that external
			// DTDs and entities are not fetched while the file is parsed.
			if (System.IO.File.Exists(filename))
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(filename);
				XmlNode nodeRoot = doc.SelectSingleNode("/VConfig");
				int model_version = ToolsIO.GetIntValue(nodeRoot, "model_version");
				return model_version;
			}
			return 0;
		}

		// Fast method that only reads the model_id without reading the rest of the file
		public static string GetModelIDFromFile(string filename)
		{
			// No existence check is made here, so a missing file makes XmlDocument.Load throw.
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(filename);
			XmlNode nodeRoot = doc.SelectSingleNode("/VConfig");
			string model_id = ToolsIO.GetStringValue(nodeRoot, "ModelID");
			return model_id;
		}

		// Return a GUID added support for conversion from an offline-model to a new online-model and vice versa
		protected static string GUIDFromModelID(string model_id)
		{
			// A default-format Guid string is 36 characters long, and "OfflinePlugin:" is 14
			// characters. So "OfflinePlugin:" followed by a GUID yields the 36 characters after
			// the prefix, and anything after them is dropped. A prefixed id shorter than 50
			// characters makes Substring throw ArgumentOutOfRangeException. Ids without the prefix
			// are returned unchanged.
			int GUID_length = Guid.NewGuid().ToString().Length;
			if (model_id.Length > 14 && model_id.StartsWith("OfflinePlugin:"))
			{
				return model_id.Substring(14, GUID_length);
			}
			return model_id;
		}

		// Compare the supplied file with the current loaded model in memory.
		// Return values:
		//   Model.eModelCmp.EQUAL               : The games are equal (identical GUID and same version).
		//   Model.eModelCmp.EQUAL_GUID_DIFF_VER : Identical GUID, but different version.
		//   Model.eModelCmp.DIFFERENT           : Different GUID (radically different model).
		public static Model.eModelCmp CompareModelHeaderToCurrent(string filename)
		{
			int file_ver, cur_ver;
			return CompareModelHeaderToCurrent(filename, out file_ver, out cur_ver);
		}

			/// <summary>
			/// Reads the file twice, once for the id and once for the version, and compares them
			/// with the global DB.model rather than with this instance.
			/// </summary>
			public static Model.eModelCmp CompareModelHeaderToCurrent(string filename, out int file_ver, out int cur_ver)
		{
			// First get the model id
			string m2_id = GetModelIDFromFile(filename);

			// Extract the guid from the model_id (could be String.Empty or could be containing a OfflinePlugin: prefix)
			int GUID_length = Guid.NewGuid().ToString().Length;

			// Make sure to get the guid if the passed model contains a "OfflinePlugin:"-prefix - happens when parsing a model
			string m2_guid = GUIDFromModelID(m2_id);

			// Do the same for the current model
			string m1_guid = GUIDFromModelID(DB.model.ModelID);

			// Get the versions
			file_ver = GetModelVersionFromFile(filename);
			// Because the GUID comparison below is ordinal and case-sensitive, the same GUID
			// written in different letter case counts as DIFFERENT.
			cur_ver = DB.model.version;

			if (m2_guid == m1_guid)
			{
				if (file_ver == cur_ver)
					return Model.eModelCmp.EQUAL;
				else
					return Model.eModelCmp.EQUAL_GUID_DIFF_VER;
			}

			return Model.eModelCmp.DIFFERENT;
		}

		/// <summary>
		/// Uses the loaded class's Name when the proxy has a valid class, and the proxy's stored
		/// name otherwise.
		/// </summary>
		public string GetClassFullPath(ItemClassProxy icp)
		{
			string classname = icp.Name;
			if (icp.ClassValid)
			{
				classname = icp.GetClass().Name;
			}
			return GetClassFullPath(classname);
		}

		/// <summary>
		/// Maps "__" in a class name to a subfolder: "Parts__Wheel" becomes GetClassDir() +
		/// "Parts/Wheel.cls". FixUpClasses performs the reverse mapping when it rebuilds names from
		/// folders.
		/// </summary>
		public string GetClassFullPath(string classname)
		{
			classname = classname.Replace("__", "/");
			return FileHandle.GetClassDir() + classname + ".cls";
		}

		/// <summary>
		/// Saves the parent first, then every sub-part, and only then the class itself. This way
		/// the ExternalClass entries of dependencies come before their dependents in the output.
		/// Parent and sub-part names must resolve to proxies, because the resulting proxy is used
		/// as a dictionary key.
		/// </summary>
		private void SaveClass(ItemClassProxy icp, XmlTextWriter writer)
		{
			ProgressManager.StepProgress();
			if (icp.ParentName != "" && icp.ParentName != null)
			{
				ItemClassProxy parent = GetClassProxy(icp.ParentName);
				if (!saved_classes.ContainsKey(parent))
					SaveClass(parent, writer);
			}
			IList subParts = icp.SubParts;
			foreach (string globalName in subParts)
			{
				ItemClassProxy subPart = GetClassProxy(globalName);
				if (!saved_classes.ContainsKey(subPart))
					SaveClass(subPart, writer);
			}

			if (!saved_classes.ContainsKey(icp))
			{
				// System classes and scenes are recorded as saved but never written. The .cls file
				// is rewritten only when it is missing or when the loaded class reports
				// IsModified.
				if (!icp.IsSystemClass() && !DB.scenemanager.IsScene(icp))
				{
					writer.WriteStartElement("ExternalClass");
					if (!icp.ClassValid)
						icp.SaveClassCreationInfoToXml(writer);
					else
						ItemClassProxy.SaveClassCreationInfoToXml(icp.GetClass(), writer);
					writer.WriteEndElement();

					string classpath = GetClassFullPath(icp);
					if (!File.Exists(classpath) || (icp.ClassValid && icp.GetClass().IsModified()))
						icp.GetClass().SaveToFile(classpath);
				}
				saved_classes[icp] = 1;
			}
		}

		/// <summary>
		/// Replaces saved_classes so every call starts a fresh pass; shared dependencies are still
		/// written only once within one call.
		/// </summary>
		public void SaveClasses(XmlTextWriter writer, List<ItemClassProxy> classes)
		{
			saved_classes = new Dictionary<ItemClassProxy, int>();
			foreach (ItemClassProxy icp in classes)
			{
				SaveClass(icp, writer);
			}
		}

		/// <summary>
		/// Stamps the current time. SaveToFile uses the overload with an explicit time so that the
		/// model and the cache carry the same date and time.
		/// </summary>
		private void WriteBasicAttributes(XmlWriter writer)
		{
			WriteBasicAttributes(writer, DateTime.Now);
		}

		/// <summary>
		/// Write file & date time into file.
		/// </summary>
		/// <param name="writer"></param>
		public void WriteBasicAttributes(XmlWriter writer, DateTime date_time)
		{
			writer.WriteAttributeString("VConfig_version", DB.version);
			writer.WriteAttributeString("date", date_time.ToLongDateString());
			writer.WriteAttributeString("time", date_time.ToLongTimeString());
			writer.WriteAttributeString("model_version", version.ToString());
			writer.WriteAttributeString("ModelID", ModelID);
			writer.WriteAttributeString("released_version", released_version);
			writer.WriteAttributeString("released", released.ToString());
			writer.WriteAttributeString("Description", Description);
			writer.WriteAttributeString("ExportLibName", LibaryName);
			writer.WriteAttributeString("DefaultSceneName", DefaultSceneName);
		}
		/// <summary>
		/// Returns false on an abort or on any exception, and the exception is swallowed. The
		/// finally block runs DB.OnEndLoad on every path, including the early abort return. The
		/// loaded scene is named after the file name without its extension. After the scene becomes
		/// current, ExecuteFunctions runs on each ClassInstance found in it, and then OnSceneLoaded
		/// is raised.
		/// </summary>
		public bool LoadScene(string filename)
		{
			AbortSceneLoad = false;
			DB.OnBeginLoad();
			XmlDocument doc = null;
			try
			{
				// Need to check after OnBeginLoadScene to see if any components failed to initialize
				DB.scenemanager.OnBeginLoadScene(filename);

				if (AbortSceneLoad) return false;

				doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(filename);

				ItemClass parent = LoadSceneFromXml(doc,
					filename);
				parent.Name = Path.GetFileNameWithoutExtension(filename);

				DB.scenemanager.SetCurrentScene(parent);
				DB.scenemanager.CurrentSceneFileName = filename;

				List<ClassInstance> cis = new List<ClassInstance>();
				Tools.FindClassInstances(DB.CurrentScene, ref cis);
				foreach (ClassInstance ci in cis)
				{
					ci.ExecuteFunctions(DB.CurrentScene);
				}
				DB.scenemanager.OnSceneLoaded(filename);

			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				DB.OnEndLoad();
			}
			return true;
		}

		/// <summary>
		/// Writes a VConfig root with the basic attributes, the current scene class under
		/// Classes/Class, and each scene global under Globals/Global, stepping the progress once
		/// per global.
		/// </summary>
		public void SaveCurrentSceneToXml(XmlTextWriter writer)
		{
			// The subelements of the scene
			List<ItemElement> subelements = ToolsClasses.GetSubElements(DB.CurrentClassScene);

			writer.WriteStartDocument();
			writer.WriteStartElement("VConfig");
			WriteBasicAttributes(writer);

			saved_classes = new Dictionary<ItemClassProxy, int>();

			writer.WriteStartElement("Classes");
			writer.WriteStartElement("Class");
			DB.CurrentClassScene.Save(writer);
			writer.WriteEndElement();
			writer.WriteEndElement();

			writer.WriteStartElement("Globals");
			foreach (ClassInstance glob in DB.CurrentScene.SceneGlobals)
			{
				writer.WriteStartElement("Global");
				glob.Save(writer);
				ProgressManager.StepProgress();
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteEndElement();
		}

		/// <summary>
		/// An existing file is first copied to "path.temp", because XmlTextWriter truncates the
		/// target when it opens it. If writing fails, the copy is restored over the target and the
		/// exception is rethrown. On success, the copy is deleted and CurrentSceneFileName is
		/// updated. If the writer cannot be created, an error is reported and the method returns.
		/// </summary>
		public void SaveCurrentSceneToFile(string path)
		{
			XmlTextWriter _writer = null;
			if (System.IO.File.Exists(path))
			{
				string temp_path = path + ".temp";
				if (System.IO.File.Exists(temp_path))
					System.IO.File.Delete(temp_path);
				System.IO.File.Copy(path, temp_path);
			}
			try
			{
				_writer = new XmlTextWriter(path, null);
			}
			catch (Exception e)
			{
				Tools.CallError("Could not save the scene.", 53, ErrorLevel.Exception, e);
				return;
			}
			try
			{
				// The progress total is the scene's sub-part count plus its sub-element count plus
				// its global count. The progress bar is shown only when Tools.IgnoreErrors is
				// false.
				int n_total = ToolsClasses.GetSubParts(DB.CurrentClassScene).Count +
					ToolsClasses.GetSubElements(DB.CurrentClassScene).Count +
					DB.CurrentScene.SceneGlobals.Count;
				if (!Tools.IgnoreErrors)
				ProgressManager.BeginProgress(0, n_total,
					1, "Saving Scene");

				_writer.Formatting = Formatting.Indented;

				// The scene's file manager saves its files for this path before the XML is
				// written.
				DB.CurrentScene.file_manager.Save(path);
				SaveCurrentSceneToXml(_writer);

				_writer.Close();
				if (!Tools.IgnoreErrors)	
					ProgressManager.EndProgress();
				DB.scenemanager.OnSceneSaved(path);
				if (System.IO.File.Exists(path + ".temp"))
					System.IO.File.Delete(path + ".temp");
			}
			catch (Exception e)
			{
				_writer.Close();
				if (System.IO.File.Exists(path + ".temp"))
					System.IO.File.Copy(path + ".temp", path, true);
				throw e;
			}
			DB.scenemanager.CurrentSceneFileName = path;
		}

		/// <summary>
		/// Each Classes/Class node has its assembly loaded by AssemblyName and its ClassType
		/// resolved. Nodes whose assembly fails to load are reported and skipped. Only the first
		/// node whose name attribute is "Scene" is constructed, through the bool constructor with
		/// true, and the loop stops there. If no such node exists, newscene stays null and the
		/// later access throws, which LoadScene turns into false. Globals are matched to model
		/// globals by class id, and unknown ids are skipped.
		/// </summary>
		public ItemClass LoadSceneFromXml(XmlDocument doc,
			string scenefilename)
		{
			XmlNodeList nodes = doc.SelectNodes("/VConfig/Classes/Class");
			XmlNodeList glob_nodes = doc.SelectNodes("/VConfig/Globals/Global");

			ItemClass newscene = null;
			ProgressManager.BeginProgress(0, 0, 1, "Loading scene");
			ProgressManager.ProgressMessage = "loading nodes...";
			ProgressManager.ProgressMessage = "loading classes...";
			foreach (XmlNode node in nodes)
			{
				Assembly asm = null;
				Type type;
				try
				{
					asm = Assembly.Load(node.Attributes["AssemblyName"].Value);
				}
				catch (Exception e)
				{
					Tools.CallError("Could not load plugin, detailed message: " + e.Message, 0, ErrorLevel.Error);
					continue;
				}
				type = asm.GetType(node.Attributes["ClassType"].Value);
				if (node.Attributes["name"].Value == "Scene")
				{
					newscene = type.GetConstructor(new Type[] { typeof(bool) }).Invoke(new object[] { true }) as ItemClass;
					newscene.scene.file_manager = new SceneFileManager(scenefilename);
					newscene.Load(node);
					DB.scenemanager.AddClassScene(newscene);
					newscene.scene.file_manager.CleanUpFiles(newscene.scene);
					break;
				}
				ProgressManager.StepProgress();
			}
			newscene.scene.SceneGlobals.Clear();
			foreach (XmlNode node in glob_nodes)
			{
				ItemGlobal gconn = GetGlobal(new Guid(node.Attributes["ItemClass_class_id"].Value));

				if (gconn != null)
				{
					ClassInstance gconn_object = gconn.CreateInstance();
					gconn_object.Load(node);
					newscene.scene.SceneGlobals.Add(gconn_object);
				}
				ProgressManager.StepProgress();
			}
			ProgressManager.EndProgress();
			return newscene;
		}

		/// <summary>
		/// For the model file "C:\m\Car.xml" the folder is "C:\m\Car\Cache\" and the result is
		/// "C:\m\Car\Cache\Car.dcmcache". Errors while creating the folder are ignored, so any
		/// problem appears later, when the file is written.
		/// </summary>
		public static string GetCacheFileName(string model_filename)
		{
			string filename = Path.GetFileNameWithoutExtension(model_filename);
			string folder = Path.Combine(Path.GetDirectoryName(model_filename), filename + "\\Cache\\");
			try
			{
				if (!Directory.Exists(folder))
					Directory.CreateDirectory(folder);
			}
			catch (Exception)
			{
			}
			return folder + filename + ".dcmcache";
		}

		/// <summary>
		/// The model is written to "path.temp" and copied over path only after the writer has
		/// closed, so the target file is replaced only once the whole XML has been written. The
		/// cache file follows the same temp-then-copy pattern with ".tmp".
		/// </summary>
		public void SaveToFile(string path)
		{
			XmlTextWriter writer;
			try
			{
				writer = new XmlTextWriter(path + ".temp", null);
			}
			catch (Exception e)
			{
				Tools.CallError("Could not save the model.", 53, ErrorLevel.Exception, e);
				return;
			}
			List<ItemGlobal> gconnectors = GetGlobals();


			// Progress-indicator
			int total_count = 2 * (Proxies.Count) + _Elements.Count + gconnectors.Count + DB.plugin_manager.class_plugins.Count + DB.plugin_manager.plugin_utilities.Count + dataviews.Count + _Materials.Count;
			ProgressManager.BeginProgress(0, total_count, 1, "Saving model to file");
			ProgressManager.ProgressMessage = "file \"" + path + "\"";

			writer.Formatting = Formatting.Indented;
			writer.WriteStartDocument();

			writer.WriteStartElement("VConfig");
			// Captured once so that the model and the cache file get identical date and time
			// attributes.
			DateTime save_time = DateTime.Now;
			WriteBasicAttributes(writer, save_time);

			// Write global attributes
			writer.WriteStartElement("Global");
			//Save global plugin stuff
			foreach (PluginClass class_class in DB.plugin_manager.class_plugins)
			{
				writer.WriteStartElement(class_class.TagClassGlobal());
				class_class.SaveGlobal(writer);
				writer.WriteEndElement();
				ProgressManager.StepProgress();
			}
			// Save global plugin stuff
			foreach (PluginUtility utility in DB.plugin_manager.plugin_utilities)
			{
				writer.WriteStartElement("Plugin" + utility.PluginID);
				utility.Save(writer);
				writer.WriteEndElement();
				ProgressManager.StepProgress();
			}

			writer.WriteEndElement();
			writer.WriteStartElement("Elements");

			// Save elements
			foreach (ItemElement item_element in _Elements)
			{
				item_element.Save(writer);
				ProgressManager.StepProgress();
			}
			writer.WriteEndElement();

			// Save classes
			writer.WriteStartElement("Classes");
			// Only non-global proxies go here, as ExternalClass entries; globals are written under
			// Globals further below.
			SaveClasses(writer, GetClassProxies());
			writer.WriteEndElement();

			// Save interfaces
			writer.WriteStartElement("Interfaces");
			foreach (ItemInterface itemInterface in item_interfaces)
			{
				itemInterface.Save(writer);
			}
			writer.WriteEndElement();

			// Save RenderScripts
			writer.WriteStartElement("RenderScripts");
			foreach (RenderScript renderScript in render_scripts)
			{
				renderScript.Save(writer);
			}
			writer.WriteEndElement();

			// Save GlobalConnector
			writer.WriteStartElement("Globals");
			foreach (ItemGlobal gconnector in gconnectors)
			{
				writer.WriteStartElement("Class");
				gconnector.Save(writer);
				writer.WriteEndElement();
				ProgressManager.StepProgress();
			}
			writer.WriteEndElement();

			writer.WriteStartElement("ElementFolders");
			folder_elements.Save(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("DataviewFolders");
			folder_dataviews.Save(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("MaterialFolders");
			folder_materials.Save(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("OrganizerFolders");
			ItemFolder.SaveFolderClasses(writer, folder_organizer);
			writer.WriteEndElement();

			writer.WriteStartElement("ExportFolders");
			ItemFolder.SaveFolderClasses(writer, folder_libexport);
			writer.WriteEndElement();

			// Save the materials
			writer.WriteStartElement("Materials");
			foreach (ItemMaterial mat in _Materials)
			{
				mat.Save(writer);
				ProgressManager.StepProgress();
			}
			writer.WriteEndElement();

			// Save the dataviews
			writer.WriteStartElement("DataViews");
			foreach (ItemDataView dataview in dataviews)
			{
				dataview.Save(writer);
				ProgressManager.StepProgress();
			}
			writer.WriteEndElement();

			// Save the options
			writer.WriteStartElement("Options");
			// Each option is cast to ISceneOption by the foreach, so every registered option must
			// implement it, or the loop throws InvalidCastException.
			foreach (ISceneOption option in Options)
			{
				option.Save(writer);
			}
			writer.WriteEndElement();

			writer.WriteEndElement();
			writer.Close();
			System.IO.File.Copy(path + ".temp", path, true);
			System.IO.File.Delete(path + ".temp");

			// The cache is written after the model file, so its last-write time is not earlier
			// than the model's. LoadFromFile requires exactly this before it uses the cache.
			string cache_file = GetCacheFileName(path);
			string cache_file_tmp = cache_file + ".tmp";
			XmlTextWriter cache_writer;
			try
			{
				cache_writer = new XmlTextWriter(cache_file_tmp, null);
			}
			catch (Exception e)
			{
				Tools.CallError("Failed saving cache-file:\n" + e.Message, 53, ErrorLevel.Error);
				return;
			}
			cache_writer.Formatting = Formatting.Indented;
			cache_writer.WriteStartDocument();
			ProgressManager.ProgressMessage = "cache-file";

			cache_writer.WriteStartElement("CalbedexConfigCache");
			WriteBasicAttributes(cache_writer, save_time);
			cache_writer.WriteStartElement("Classes");
			foreach (ItemClassProxy icp in Proxies)
			{
				if (!icp.IsSystemClass() && !DB.scenemanager.IsScene(icp))
				{
					icp.SaveCacheToXml(cache_writer);
					ProgressManager.StepProgress();
				}
			}
			cache_writer.WriteEndElement();
			cache_writer.WriteEndElement();
			cache_writer.WriteEndDocument();
			cache_writer.Close();
			System.IO.File.Copy(cache_file_tmp, cache_file, true);
			System.IO.File.Delete(cache_file_tmp);

			// Runs after both files are written, and removes class files that no proxy accounts
			// for.
			CleanUpClassPath();

			ProgressManager.EndProgress();
		}

		// Remove classes that does not exist in the model from the class folder
		private void CleanUpClassPath()
		{
			Dictionary<string, string> valid_classes = new Dictionary<string, string>();
			foreach (ItemClassProxy icp in GetAllProxies())
			{
				string real_path = GetClassFullPath(icp.Name).ToLower().Replace('/', Path.DirectorySeparatorChar);
				valid_classes[real_path] = "";
			}

			// Get all files - then remove those files from class folder that are not in the valid_classes-list
			foreach (string file in System.IO.Directory.GetFiles(FileHandle.GetClassDir(),
					"*", System.IO.SearchOption.AllDirectories))
			{
				if (!valid_classes.ContainsKey(file.ToLower()))
					System.IO.File.Delete(file);
			}
		}

		/// <summary>
		/// The cache is used only if it exists, is not older than the model, and its
		/// VConfig_version equals DB.version. If the model file is missing, model_date falls back
		/// to the cache date and the check passes, but doc.Load then throws. Any failure while
		/// reading the cache only produces a warning and a load without the cache.
		/// </summary>
		public void LoadFromFile(string path)
		{
			string cache_file = GetCacheFileName(path);
			XmlDocument cache_doc;
			XmlNode cache_node = null;
			try
			{
				if (System.IO.File.Exists(cache_file))
				{
					DateTime cache_date = System.IO.File.GetLastWriteTimeUtc(cache_file);
					DateTime model_date = cache_date;

					// Model does not exist as file?
					if (System.IO.File.Exists(path))
						model_date = System.IO.File.GetLastWriteTimeUtc(path);

					// Only use the cache if it is not older than the model
					if (cache_date.CompareTo(model_date) >= 0)
					{
						cache_doc = new XmlDocument();
						cache_doc.XmlResolver = null;
						cache_doc.Load(cache_file);
						cache_node = cache_doc.SelectSingleNode("CalbedexConfigCache");
						// Check version for the SDK - if do NOT match - dont use the cache
						if (cache_node != null && ToolsIO.GetStringValue(cache_node, "VConfig_version") != DB.version)
							cache_node = null;
					}
				}
			}
			catch (Exception e) // If something goes wrong with the cache - we just don't use it
			{
				Tools.CallError("could not open cache-file: " + e.Message, 42, ErrorLevel.Warning);
			}

			// FileHandle.Filename is set before LoadFromXml runs, so the class directory used
			// during the load belongs to this model.
			FileHandle.Filename = path;
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(path);
			LoadFromXml(doc, cache_node);
		}

		/// <summary>
		/// Reads the header attributes and then each section by XPath, so the order of sections in
		/// the file does not matter. The lists are appended to and never cleared, so loading into a
		/// non-empty model adds to what is already there. Class nodes that fail to load are
		/// collected and shown in one report dialog at the end.
		/// </summary>
		public void LoadFromXml(XmlDocument doc, XmlNode cache_node)
		{
			XmlNode nodeRoot = doc.SelectSingleNode("/VConfig");
			if (nodeRoot == null)
				throw new Exception("root-node \"VConfig\" missing");

            string vers = ToolsIO.GetStringValue(nodeRoot, "model_version").Replace("offline_", "");
            // "offline_12" becomes 12 and an empty value becomes 0; any other non-numeric text
            // makes int.Parse throw FormatException.
            version = vers == "" ? 0 : int.Parse(vers);
			released_version = ToolsIO.GetStringValue(nodeRoot, "released_version");
			released = ToolsIO.GetBoolValue(nodeRoot, "released");

			LibaryName = ToolsIO.GetStringValue(nodeRoot, "ExportLibName");
			ModelID = ToolsIO.GetStringValue(nodeRoot, "ModelID");
			DefaultSceneName = ToolsIO.GetStringValue(nodeRoot, "DefaultSceneName");

			XmlNodeList glob_nodes = doc.SelectNodes("/VConfig/Globals/Class");
			XmlNodeList mat_folder_nodes = doc.SelectNodes("/VConfig/MaterialFolders/Folder");
			XmlNodeList elm_folder_nodes = doc.SelectNodes("/VConfig/ElementFolders/Folder");
			XmlNodeList dv_folder_nodes = doc.SelectNodes("/VConfig/DataviewFolders/Folder");

			XmlNodeList mat_nodes = doc.SelectNodes("/VConfig/Materials/Material");
			XmlNodeList dv_nodes = doc.SelectNodes("/VConfig/DataViews/DataView");
			XmlNodeList elm_nodes = doc.SelectNodes("/VConfig/Elements/Element");
			XmlNodeList interface_nodes = doc.SelectNodes("/VConfig/Interfaces/Interface");
			XmlNodeList cls_nodes = doc.SelectNodes("/VConfig/Classes/Class");
			XmlNodeList cls_ext_nodes = doc.SelectNodes("/VConfig/Classes/ExternalClass");

			XmlNodeList organizer_class_nodes = doc.SelectNodes("/VConfig/OrganizerFolders/FolderClass");
			XmlNodeList libexport_class_nodes = doc.SelectNodes("/VConfig/ExportFolders/FolderClass");

			XmlNodeList option_nodes = doc.SelectNodes("/VConfig/Options/*");

			XmlNodeList renderscript_nodes = doc.SelectNodes("/VConfig/RenderScripts/RenderScript");

			Hashtable loadingExceptions = new Hashtable();


			int total_count = (DB.plugin_manager.class_plugins.Count) + DB.plugin_manager.plugin_utilities.Count +
								glob_nodes.Count + mat_folder_nodes.Count + elm_folder_nodes.Count + dv_folder_nodes.Count + dv_nodes.Count + elm_nodes.Count +
								cls_nodes.Count + organizer_class_nodes.Count + libexport_class_nodes.Count;
			ProgressManager.BeginProgress(0, total_count, 1, "Loading model from file" + DB.mode_short);

			// Clear the image-cache 
			Calbedex.AssetManager.Clear();

			// global plugins
			ProgressManager.ProgressMessage = "loading global plugin data";
			foreach (PluginClass class_class in DB.plugin_manager.class_plugins)
			{
				// Every class plugin receives the result of SelectSingleNode, even when its tag is
				// missing from the file; plugin utilities further below are skipped in that case.
				XmlNode node = doc.SelectSingleNode("/VConfig/Global/" + class_class.TagClassGlobal());
				class_class.LoadGlobal(node);
				ProgressManager.StepProgress();
			}

			ProgressManager.ProgressMessage = "loading globals";
			// Create the global classes
			foreach (XmlNode node in glob_nodes)
			{
				Assembly asm = Assembly.Load(node.Attributes["AssemblyName"].Value);
				Type type = asm.GetType(node.Attributes["ClassType"].Value);

				// Each global is built through its bool constructor with true, named from the
				// node, and loaded. It is not added to Proxies by this method.
				ItemGlobal gc = (ItemGlobal)type.GetConstructor(new Type[] { typeof(bool) }).Invoke(new object[] { true });
				gc.Name = node.Attributes["name"].Value;
				gc.Load(node);
				ProgressManager.StepProgress();
			}
			ProgressManager.ProgressMessage = "loading element folders";
			foreach (XmlNode node in elm_folder_nodes)
			{
				ItemFolder folder = new ItemFolder(null, false);
				folder.Load(node, ref folder_elements);
				ProgressManager.StepProgress();
			}

			ProgressManager.ProgressMessage = "loading material folders";
			foreach (XmlNode node in mat_folder_nodes)
			{
				ItemFolder folder = new ItemFolder(null, false);
				folder.Load(node, ref folder_materials);
				ProgressManager.StepProgress();
			}

			ProgressManager.ProgressMessage = "loading dataview folders";
			foreach (XmlNode node in dv_folder_nodes)
			{
				ItemFolder folder = new ItemFolder(null, false);
				folder.Load(node, ref folder_dataviews);
				ProgressManager.StepProgress();
			}

			ProgressManager.ProgressMessage = "loading materials";
			foreach (XmlNode node in mat_nodes)
			{
				// The materials, data views and elements created in these loops are not added to
				// the model's lists here.
				ItemMaterial mat = new ItemMaterial(true);
				mat.Load(node);
				ProgressManager.StepProgress();
			}

			ProgressManager.ProgressMessage = "loading dataviews";
			foreach (XmlNode node in dv_nodes)
			{
				ItemDataView _DataView = new ItemDataView(this);
				_DataView.Load(node);
				ProgressManager.StepProgress();
			}
			ProgressManager.ProgressMessage = "loading elements";
			foreach (XmlNode node in elm_nodes)
			{
				ItemElement elm = new ItemElement(this);
				elm.Load(node);
				ProgressManager.StepProgress();
			}

			ProgressManager.ProgressMessage = "loading interfaces";
			foreach (XmlNode node in interface_nodes)
			{
				ItemInterface item_interface = new ItemInterface();
				item_interface.Load(node);
				item_interfaces.Add(item_interface);
			}

			ProgressManager.ProgressMessage = "loading renderscripts";
			foreach (XmlNode node in renderscript_nodes)
			{
				RenderScript renderscript = new RenderScript("");
				renderscript.Load(node);
				render_scripts.Add(renderscript);
			}


			ProgressManager.ProgressMessage = "loading classes";
			// Create the class proxies
			foreach (XmlNode node in cls_nodes)
			{
				// A failure is stored under a key built from the assembly name, so several classes
				// failing from the same plugin leave one report entry, holding the last exception.
				try
				{
					ItemClassProxy icp = new ItemClassProxy();
					icp.LoadFromClassXml(node);
					Proxies.Add(icp);
				}
				catch (Exception plugin_exception)
				{
					// Remember errors - so we know what caused the plugin to load wrong for the user.
					string key = "Plugin \"" + node.Attributes["AssemblyName"].Value + "\" failed load.";
					loadingExceptions[key] = plugin_exception;
				}
				ProgressManager.StepProgress();
			}

			// ExternalClass entries get their creation info first. Each cache ProxyClass whose
			// Name equals the proxy name is applied, and if none matches, icp.GetClass() is called
			// instead. Unlike Classes/Class nodes, failures here are not caught.
			foreach (XmlNode node in cls_ext_nodes)
			{
				ItemClassProxy icp = new ItemClassProxy();
				icp.LoadCreationInfoFromXml(node);

				// Try to load cache into class instance - if it fails - load class
				bool foundCache = false;
				if (cache_node != null)
				{
					XmlNodeList cache_nodes = cache_node.SelectNodes("Classes/ProxyClass");
					foreach (XmlNode cache in cache_nodes)
					{
						if (cache.Attributes["Name"].Value == icp.Name)
						{
							icp.LoadCacheFromXml(cache);
							foundCache = true;
						}
					}
				}
				if (!foundCache)
					icp.GetClass();

				Proxies.Add(icp);
			}

			ProgressManager.ProgressMessage = "loading organizer classes";
			foreach (XmlNode node in organizer_class_nodes)
			{
				ItemFolder.LoadFolderClasses(node, this, ref folder_organizer);
				ProgressManager.StepProgress();
			}

			ProgressManager.ProgressMessage = "loading lib export";
			foreach (XmlNode node in libexport_class_nodes)
			{
				ItemFolder.LoadFolderClasses(node, this, ref folder_libexport);
				ProgressManager.StepProgress();
			}

			// Try to load options - will not be an option if it does not exist in model.
			foreach (XmlNode node in option_nodes)
			{
				// Option element names use underscores where the titles have spaces:
				// "Render_Quality" looks up the option titled "Render Quality". Nodes without a
				// registered option are ignored.
				IGlobalOption option = GetOption(node.Name.Replace("_", " "));
				if (option != null)
				{
					option.Load(node);
				}
			}

			// global plugin utilities
			foreach (PluginUtility plugin_utility in DB.plugin_manager.plugin_utilities)
			{
				XmlNode node = doc.SelectSingleNode("/VConfig/Global/Plugin" + plugin_utility.PluginID);
				if (node != null)
				{
					plugin_utility.Load(node);
				}
				ProgressManager.StepProgress();
			}

			ProgressManager.EndProgress();

			// If any exceptions - show some UI to the user.
			if (loadingExceptions.Count > 0)
			{
				// The header lists one line per failed plugin, and the body adds each exception's
				// message and stack trace.
				String header = "";
				StringBuilder bodyBuilder = new StringBuilder("");
				foreach (object o in loadingExceptions.Keys)
				{
					header += (o as String) + "\n";
					bodyBuilder.Append((o as String) + ": \"" + (loadingExceptions[o] as Exception).Message + "\"" + ".\n" +
						"StackTrace:" + (loadingExceptions[o] as Exception).StackTrace + "\n\n");
				}
				uctProblemReport exceptionUI = new uctProblemReport("Problems during load", header, bodyBuilder.ToString(), uctProblemReport.ePrButtons.OK);
				exceptionUI.ShowDialog();
			}
		}
		#endregion

		#region Merge

		/// <summary>
		/// Fix up classes by recreating them from the class files
		/// </summary>
		public void FixUpClasses()
		{
			// The original list object is kept so that the catch block can restore it if any step
			// fails.
			List<ItemClassProxy> old_proxies = Proxies;

			try
			{
				// Every class plugin is cleared before the rebuild; the catch block restores only
				// the proxy list.
				foreach (PluginClass class_plugins in DB.plugin_manager.class_plugins)
				{
					class_plugins.Clear();
				}

				// Copy proxies so we can remove them in the list without possibly messing up
				Proxies = new List<ItemClassProxy>();

				// Keep only System-classes and scenes
				// Remove all existing proxies - we recreate them all from classes - no funny business
				foreach (ItemClassProxy icp in old_proxies)
				{
					// Only system classes and scenes carry over; every other proxy is rebuilt from
					// the .cls files.
					if (icp.IsSystemClass() || DB.scenemanager.IsScene(icp))
						Proxies.Add(icp);
				}

				Dictionary<ItemClassProxy, Guid> proxies_to_be_added = new Dictionary<ItemClassProxy, Guid>();

				List<string> sortedFiles = new List<string>();
				sortedFiles.AddRange(System.IO.Directory.GetFiles(FileHandle.GetClassDir(), "*.cls", System.IO.SearchOption.AllDirectories));
				// Sorting fixes a stable processing order but does not put parents before
				// children, so children whose parent is not loaded yet are deferred.
				sortedFiles.Sort();

				foreach (string file in sortedFiles)
				{
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.Load(file);

					XmlNode root = doc.SelectSingleNode("Class");
					if (root != null)
					{
						string class_id = root.Attributes["class_id"].Value;
						string name = root.Attributes["name"].Value;
						string type = root.Attributes["ClassType"].Value;
						string asm = root.Attributes["AssemblyName"].Value;
						string parent_id = root.Attributes["ParentClassId"].Value;
						// An empty ParentClassId becomes a fresh GUID, but that value is never
						// looked up, because the check below tests parent_id == "" first.
						Guid parent_guid = parent_id == "" ? Guid.NewGuid() : new Guid(parent_id);
						// Use the subfolder as prefix
						string path = System.IO.Path.GetDirectoryName(file);
						// GetClassDir ends with a separator, so GetDirectoryName returns the class
						// directory itself. A file "<dir>\Parts\Wheel.cls" gives path "\Parts",
						// then "Parts__", and the name "Parts__Wheel". A file directly in the
						// class directory gives the name "Wheel".
						string class_path = System.IO.Path.GetDirectoryName(FileHandle.GetClassDir());

						if (!path.StartsWith(class_path))
							throw new Exception("Class path mismatch, try reloading the model");

						path = path.Replace(class_path,"");
						if (path != "")
							path = path.Substring(1).Replace("\\", "__") + "__";

						// Remove the ".cls" extension
						string short_name = System.IO.Path.GetFileNameWithoutExtension(file);
						// Now concat the name by prefixing the path
						string name_x = path + short_name;
						
						// A stored name that differs from the folder-derived name other than in
						// case is overwritten in the .cls file, so the file location decides the
						// class name.
						if (name_x.ToLower() != name.ToLower())
						{
							root.Attributes["name"].Value = name_x;
							doc.Save(file);
						}

						ItemClassProxy new_icp = new ItemClassProxy(name_x, type, asm, class_id);
						// A class is loaded at once if it has no parent, or if its parent is
						// already in the rebuilt list. Otherwise it is deferred together with its
						// parent's GUID.
						if (parent_id == "" || GetClassProxy(parent_guid) != null)
						{
							new_icp.LoadClass();
							Proxies.Add(new_icp);
						}
						else
						{
							proxies_to_be_added.Add(new_icp, parent_guid);
						}
					}
				}

				// do the inheritance reconstruction here...
				while (true)
				{
					ItemClassProxy proxy = null;
					foreach (KeyValuePair<ItemClassProxy, Guid> kvp in proxies_to_be_added)
					{
						if (GetClassProxy(kvp.Value) == null)
							continue;
						proxy = kvp.Key;
						break;
					}
					if (proxy == null)
						break;

					proxy.LoadClass();
					Proxies.Add(proxy);
					proxies_to_be_added.Remove(proxy);
				}

				// Entries still deferred have parents that never appeared. This throws, so the
				// catch restores the old proxy list and shows the orphan names.
				if (proxies_to_be_added.Count > 0)
				{
					string orphan_classes = "";
					foreach (ItemClassProxy proxy in proxies_to_be_added.Keys)
					{
						orphan_classes += proxy.Name + " ";
					}
					throw new Exception("Classes not updated due to the following orphans: " + orphan_classes);
				}

				// Runs only after a full rebuild, so files are never deleted against a partial
				// proxy list.
				CleanUpClassPath();
			}
			catch (Exception e)
			{
				Proxies = old_proxies;
				System.Windows.Forms.MessageBox.Show(e.Message, "Exception occured", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}
		#endregion
	}


}
