using System;
using VConfig.Graphics3D;
using VConfig.Geometry;
using System.Xml;

namespace VConfig.Data
{
	/// <summary>
	/// An ItemElement contains a 3D graph 
	/// </summary>
	public class ItemElement : IFolder
	{
		#region Model
		private Model _model;
		
		[System.ComponentModel.Browsable(false)]
		public Model Model
		{
			get
			{
				return _model;
			}
			set
			{
				_model=value;
			}
		}
		#endregion

		#region NameSpace
		[System.ComponentModel.Browsable(false)]
		public virtual string NameSpace
		{
			get
			{
				return "Elements";
			}
		}
		#endregion

		#region Description

		public string Description
		{
			get{ return _Description;}
			set{_Description=value;}
		}
		#endregion

		#region ParentFolder

		private ItemFolder _ParentFolder;
		[System.ComponentModel.Browsable(false)]
		new public ItemFolder ParentFolder
		{
			get
			{
				return _ParentFolder;
			}
			set
			{
				// Remove the item from the automatic folder - if not next line will result in a endless loop
				if (value==null && _ParentFolder!=null)
					_ParentFolder.Children.Remove(this);
				
				// this must be defined here, but because we cannot seek backwards we must do an
				// ugly hack: The update must also update the list in the old folder
				if (value!=null)
					value.MakeChild(this);
				
				_ParentFolder=value;
			}
		}
#endregion

		#region Name
		
		[System.ComponentModel.Browsable(false)]
		public string Name
		{
			get
			{
				return _Name;
			}
			set
			{
				bool foundaname=false;

				// do a loop to find a new name if the name is taken
				System.Collections.Generic.List<ItemElement> el = _model.GetElements();
				foreach(ItemElement item in el)
				{
					if (item==this) continue; // if this the element we are checking, just ignore it
					// A taken name raises ElementNameCount and recurses to test value+count. For
					// example, with "Box" and "Box1" taken, "Box" becomes "Box2". _model must be
					// set before Name is assigned.
					if ((ElementNameCount==0 && item.Name==value) || (ElementNameCount!=0 && item.Name==value+ElementNameCount.ToString()))
					{
						// found a matching name, set new
						ElementNameCount++;
						Name=value;
						foundaname=true;
						break;
					}
				}	
				if (!foundaname)
				{
					_Name=value+(ElementNameCount==0?"":ElementNameCount.ToString());
					// Resets the counter so the next rename starts from the bare name.
					ElementNameCount=0;
				}
			}
		}
		int ElementNameCount=0;
#endregion

		#region scene_root (InstanceBase)
		private System.Collections.Generic.List<ElementInstance> instances = new System.Collections.Generic.List<ElementInstance>();
		public InstanceBase m_scene_root;

		/// <summary>
		/// Fires when the scene graph is changed
		/// </summary>
		public event EventHandler SceneGraphChanged;

		/// <summary>
		/// Fires when the scene graph is changed
		/// </summary>
		public virtual void OnSceneGraphChanged()
		{
			EventArgs args = new EventArgs();
			if (SceneGraphChanged != null)
			{
				this.SceneGraphChanged(this, args);
			}
		}

		/// <summary>
		/// Temporary: The 3dscene if the element
		/// </summary>
		public InstanceBase scene_root
		{
			get
			{
				return m_scene_root;
			}
			set
			{
				m_scene_root = value;
			}
		}
#endregion

		#region Filename and functions

		private string _filename = "";
		private string filename
		{ // this should be private!
			get {
				return _filename;
			}
			set
			{
				_filename = value;
			}
		}
		[System.ComponentModel.Editor(typeof(System.Windows.Forms.Design.FileNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
		[System.ComponentModel.Category("Element setting")]
		[System.ComponentModel.Browsable(false)]
		public string Filename
		{
			get { return filename; }
		}

		/// <summary>
		/// Clears the filename and scene_root
		/// </summary>
		public void Reset()
		{
			scene_root = null; // Force unload
			filename = "";
		}

		protected string GetFullPath(string in_file)
		{
			// A relative name is appended straight to the model dir, so that dir is expected to
			// end with a separator.
			if (System.IO.Path.IsPathRooted(in_file))
				return in_file;
			else
			{
				string path = FileHandle.GetModelDir();
				string res = path + in_file;
				return System.IO.Path.GetFullPath(res);
			}
		}

		protected string FindSourceFile(string in_fn)
		{
			string source_fn; // the result

			string test_file_1 = GetFullPath(in_fn);
			string test_file_2 = System.IO.Path.GetFileName(in_fn);
			string model_dir = FileHandle.GetModelDir();

			// Search order: the name as given (or relative to the model dir), then the bare file
			// name in the model dir, then "name_-<element_id>*ext", then "name__*ext". Each
			// pattern must match exactly one file.
			if (System.IO.File.Exists(test_file_1))
				source_fn = test_file_1;
			else if (System.IO.File.Exists(model_dir + test_file_2))
				source_fn = model_dir + test_file_2;
			else	
			{
				string filename = System.IO.Path.GetFileNameWithoutExtension(test_file_2);
				string extension= System.IO.Path.GetExtension(test_file_2);

				string test_file_3 = filename + "_-" + element_id.ToString() + "*" + extension;
				string[] name3 = System.IO.Directory.GetFiles(model_dir, test_file_3);
				if (name3.Length == 1)
					source_fn = name3[0];
				else if (name3.Length == 0)
				{
					string test_file_4 = filename + "__*" + extension;
					string[] name4 = System.IO.Directory.GetFiles(model_dir, test_file_4);
					if (name4.Length == 1)
						source_fn = name4[0];
					else if (name4.Length == 0)
						throw new Exception("File not found \"" + test_file_4 + "\"");
					else
						throw new Exception("More than one version of the file was found: \"" + test_file_4 + "\"");
				}
				else
					throw new Exception("More than one version of the file was found: \"" + test_file_3 + "\"");
			}
			return source_fn;
		}

		protected string CopyFileToModel(string in_file_fullpath, bool force_copy)
		{
			string model_dir = FileHandle.GetModelDir();
			string copy_to = model_dir + System.IO.Path.GetFileName(in_file_fullpath);

			// Copies when the target is missing and differs from the source, or whenever
			// force_copy is set. With force_copy, a failed copy is ignored, including a source
			// equal to the target.
			if ((!System.IO.File.Exists(copy_to) && (in_file_fullpath != copy_to)) || force_copy)
			{
				try
				{
					System.IO.File.Copy(in_file_fullpath, copy_to, true);
				}
				catch 
				{
					if (!force_copy)
						throw new Exception("Could not copy \"" + in_file_fullpath + "\" to \""+copy_to + "\"");
				}
			}
			return copy_to;
		}
		
		/// <summary>
		/// Loads the 3DScene from a file.
		/// </summary>
		/// <param name="in_file_fullpath">3D filename - may be a complete path or a relative path
		/// from the current model_dir, or just a filename, in wich case the file existence
		/// in the model_dir is tested</param>
		public bool LoadFile(string in_file_fullpath, bool load_materials, bool force_copy_overwrite)
		{
			if (in_file_fullpath == "")
				return false;

			// Find the source of the 3dfile
			string source_fullpath = FindSourceFile(in_file_fullpath);

			// Copy to modeldir if needed
			string copied_to_fullpath = CopyFileToModel(source_fullpath, force_copy_overwrite);

			// Here we load the actual graphics from file
			InstanceBase scene_root = SceneGraphLoader.Load(source_fullpath, load_materials, null);

			if (scene_root != null)
			{
				// If OK, set the local variables. File name only
				filename=FileHandle.GetFullFileName(copied_to_fullpath);
				this.scene_root = scene_root;
				OnSceneGraphChanged();
				return true;
			}
			else 
			{
				// On failure, filename and scene_root keep their previous values.
				Tools.CallError(   "3D-file \"" + copied_to_fullpath + "\" is not a valid VConfig graphics file", 
					0, 
					ErrorLevel.Error
					);
			}
			return false;
		}

		/// <summary>
		/// Reconstructs the full path
		/// </summary>
		/// <returns></returns>
		public string GetFullFilePath()
		{
			string modeldir = FileHandle.GetModelDir();
			modeldir += filename;
			return modeldir;
		}

		public XmlDocument GetSceneRootXml()
		{
			XmlDocument xml = new System.Xml.XmlDocument();
			// An empty filename gives an empty XmlDocument instead of an exception.
			if (filename != "")
			{
				xml.Load(FileHandle.GetModelDir()+filename);
			}
			return xml;
		}

		#endregion

		private Transform transform = new Transform();

		public ItemElement()
		{
		}
		public ItemElement(Model model)
		{
			this._model=model;
			model.AddElement(this);
		}
		public ItemElement(Model model, string name)
		{
			this._model=model;
			model.AddElement(this);
			Name=name;
		}

		public virtual ElementInstance CreateInstance(IVarContainer parent_container)
		{
			ElementInstance ri = new ElementInstance(this);
			// Each instance gets its own clones of the element's default variables and transform,
			// parented to the instance.
			ri.IsPlaced		= (VarInstanceBoolean)	_IsPlaced.Clone(	ri);
			ri.Visible		= (VarInstanceBoolean)	_Visible.Clone(		ri);
			ri.Level		= (VarInstanceFloat)	_Level.Clone(		ri);
			ri.Locked		= (VarInstanceBoolean)	_Locked.Clone(		ri);
			ri.transform	= (Transform) transform.Clone(ri);
			ri.Name			= this.Name+"Instance";
			// Instances follow scene changes of this element and are tracked for Dispose.
			SceneGraphChanged += new EventHandler(ri.OnSceneGraphChanged);
			ri.ParentContainer = parent_container;

			instances.Add(ri);
			return ri;
		}

		private  VarInstanceBoolean _Visible   = new VarInstanceBoolean("visible", true);
		private  VarInstanceBoolean _IsPlaced  = new VarInstanceBoolean("is_placed", true);

		private  VarInstanceFloat _Level   = new VarInstanceFloat("level", 0f);
		private  VarInstanceBoolean _Locked    = new VarInstanceBoolean("locked", false);
		private  string _Description = "";

		private string _Name;
		public Guid element_id = Guid.NewGuid();

		public void Dispose()
		{
			this.ParentFolder = null;

			// remove spatial instancess - instances should maby remove themselves when their parents are disposed.
			foreach (ElementInstance ri in instances)
			{ // call the dispose method of the instnace will remove it from the scenetree, thus modifying the Spatialinstances list,
				// so instead we iterate on a private variabel holding a copy of the list
				ri.Dispose();
			}

			// Requires _model, which the parameterless constructor leaves unset.
			_model.RemoveElement(this);
		}

		public void Save(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("Element");
			{
				writer.WriteAttributeString("Name",Name);
				writer.WriteAttributeString("Description",Description);
				// "" stands for no folder. Load skips the folder lookup for "".
				writer.WriteAttributeString("ParentFolder",ParentFolder != null ? ParentFolder.guid.ToString() : "");
				writer.WriteAttributeString("element_id",element_id.ToString());
				writer.WriteAttributeString("Filename",Filename);

				writer.WriteStartElement("SceneGraph");
				{
					if (scene_root != null) 
					{
						scene_root.Save(writer);
					}
				}
				writer.WriteEndElement();
			}	
			writer.WriteEndElement();
		}

		public void Load(System.Xml.XmlNode node)
		{
			Name=node.Attributes["Name"].Value;
			if (node.Attributes["element_id"] != null)
			{
				// element_id must be read before LoadFile, because FindSourceFile uses it in its
				// "_-<id>" search pattern.
				element_id = new Guid(node.Attributes["element_id"].Value);
			}
			// An empty Filename makes LoadFile return false. An unresolvable one throws from
			// FindSourceFile.
			LoadFile(node.Attributes["Filename"].Value, false, false);
			Description=ToolsIO.GetValue(node,"Description");
			if (node.Attributes["ParentFolder"].Value != "")
				ParentFolder = Tools.FindFolder(DB.model.folder_elements,new Guid(node.Attributes["ParentFolder"].Value));

			XmlNode scene_root_xml = node.SelectSingleNode("SceneGraph");
			// The saved SceneGraph is applied on top of the scene just loaded from file, and is
			// skipped when no scene was loaded.
			if (scene_root != null && scene_root_xml != null)
			{
				scene_root.Load(scene_root_xml);
			}
		}
	}
}
