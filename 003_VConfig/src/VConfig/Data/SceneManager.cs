/*
 * Keeps the list of loaded scenes, each held by an ItemClass, and tracks which one is current by
 * index. SceneChanged is raised whenever that index is set and when all scenes are cleared.
 * Per-scene state lives in two hashtables keyed by ItemClass: the XML hash recorded at the last
 * load, save or creation, which is compared with a fresh hash to detect unsaved edits, and the
 * file path the scene belongs to. Opening, creating and saving (plain .dcs or zipped .dcz package)
 * go through the model in DB and then record the hash and path against whatever CurrentClassScene
 * is at that moment. PlaceScene loads a file as a separate scene, pastes its visuals into the
 * current scene as undoable commands, and removes the loaded scene again.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using SlimDX;

namespace VConfig.Data
{
    public class SceneManager
    {
        #region public functions


		/// <summary>
		/// Loaded scenes in order; m_current_classscene is an index into this list.
		/// </summary>
		internal List<ItemClass> ClassScenes = new List<ItemClass>();
		/// <summary>
		/// -1, or any value outside ClassScenes, makes CurrentClassScene return null.
		/// </summary>
		internal int m_current_classscene = -1;
        /// <summary>
        /// ItemClass to GetXmlHash string taken at its last load, save or creation;
        /// SceneChangedSinceLastSave compares against it.
        /// </summary>
        internal Hashtable SceneLastSavedXml = new Hashtable();

        /// <summary>
        /// ItemClass to file path; a scene never saved or opened has no entry, and
        /// CurrentSceneFileName then reads "".
        /// </summary>
        private Hashtable m_scene_filenames = new Hashtable();
		/// <summary>
		/// Constructor for the SceneManager that sets no default scene.
		/// </summary>
		internal SceneManager()
		{

		}
		/// <summary>
		/// Sets the currently loaded scene based on the scene index
		/// </summary>
		/// <param name="scene_index">Index of the loaded scene in the ClassScenes list.</param>
		public void SetCurrentScene(int scene_index)
		{
			// Taken before the index changes so subscribers get both the previous and the new
			// Scene.
			Scene old = this.CurrentScene;
			// No range check here: an out-of-range value, such as -1 from IndexOf on an unknown
			// ItemClass, leaves no current scene and the event reports null as the new scene.
			m_current_classscene = scene_index;
			OnSceneChanged(this.CurrentScene,old);
		}
		public void SetCurrentScene(Scene in_scene)
		{
			SetCurrentScene(in_scene.item_class);
		}

        public void SetCurrentScene(ItemClass in_classscene)
        {
            SetCurrentScene(this.ClassScenes.IndexOf(in_classscene));
        }
        public void SetCurrentScene(string scenename)
        {
            // An unknown name gives null, IndexOf then returns -1, and afterwards no scene is
            // current.
            ItemClass newscene = GetScene(scenename);
            SetCurrentScene(newscene);
        }
		/// <summary>
		/// Gets the current Scene
		/// </summary>
		public Scene CurrentScene
		{
			get
			{
                return CurrentClassScene == null ? null : CurrentClassScene.scene;
			}
		}
		/// <summary>
		/// Gets the current classscene. (classscenes are ClassInstances of scenes loaded into models). 
		/// </summary>
		public ItemClass CurrentClassScene
		{
			get
			{
				// The bounds check makes a stale index after the list shrinks return null instead
				// of throwing.
				return ((ClassScenes.Count>0)&&(m_current_classscene>=0)&&(m_current_classscene<ClassScenes.Count))?ClassScenes[m_current_classscene]:null;
			}
		}
        /// <summary>
        /// Returns "" for a null scene or one with no recorded hash, so an unrecorded scene
        /// compares unequal to any non-empty current hash.
        /// </summary>
        private string GetSavedXmlHash(ItemClass in_ic)
        {
            if (in_ic == null)
            {
                return "";
            }
            return SceneLastSavedXml.ContainsKey(in_ic) ? (string)SceneLastSavedXml[in_ic] : "";
        }
         public bool SceneChangedSinceLastSave()
        {
            // With no current scene there is nothing to save, so it reports unchanged.
            if(CurrentClassScene==null)
            {
                return false;
            }
            string hash = CurrentClassScene.GetXmlHash();
			string currenthash = GetSavedXmlHash(CurrentClassScene);
			return(hash != currenthash);
        }
        /// <summary>
        /// True means the caller may go on: nothing changed, the user chose No, or the save went
        /// through; false on Cancel or when the Save As dialog is dismissed.
        /// </summary>
        public bool AskForSaveIfSceneChanged()
        {
            if (SceneChangedSinceLastSave())
            {
				string scname = (CurrentClassScene != null ? CurrentClassScene.Name : "");
                DialogResult save_result = MessageBox.Show(DB.frm_main_form, "The current scene '" + scname + "' has been modified.\nSave Changes?", "Save changes?", MessageBoxButtons.YesNoCancel);
                if (save_result == DialogResult.Cancel)
                {
                    return false;
                }
                if (save_result == DialogResult.Yes)
                {
                    // A scene without a file name must go through the Save As dialog; otherwise
                    // SaveCurrent writes to the known path.
                    if (CurrentSceneFileName == "")
                    {
                        if (!SaveCurrentAs())
                        {
                            return false;
                        }
                    }
                    else
                    {
                        SaveCurrent();
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Drops hashtable entries whose ItemClass is no longer in ClassScenes. Keys are collected
        /// first because removing from a Hashtable while enumerating its Keys throws
        /// InvalidOperationException.
        /// </summary>
        private void RemoveGhostEntries()
        {
			List<ItemClass> toremove = new List<ItemClass>();
			foreach (ItemClass ic in SceneLastSavedXml.Keys)
			{
				if (!ClassScenes.Contains(ic))
				{
					toremove.Add(ic);
				}
			}
			foreach (ItemClass ic in toremove)
			{
				SceneLastSavedXml.Remove(ic);
			}
			// The same list is reused for the second table.
			toremove.Clear();
			foreach (ItemClass ic in m_scene_filenames.Keys)
			{
				if (!ClassScenes.Contains(ic))
				{
					toremove.Add(ic);
				}
			}
			foreach (ItemClass ic in toremove)
			{
				m_scene_filenames.Remove(ic);
			}
		}
        public string CurrentSceneFileNameNoPath
        {
            get
            {
                // For example "C:\scenes\a.dcz" gives "a.dcz", and "" stays "".
                return Path.GetFileName(CurrentSceneFileName);
            }
        }
        /// <summary>
        /// Gets or sets the current scene filename.
        /// </summary>
        public string CurrentSceneFileName
        {
            get
            {
                if (CurrentClassScene != null && m_scene_filenames.Contains(CurrentClassScene))
                {
                    return (string)m_scene_filenames[CurrentClassScene];
                }
                return "";
            }
            set
            {
                // A non-empty value is stored against the current scene and fires
                // SceneFileNameChanged only when it differs from the stored path; "" removes the
                // entry. Either way a current scene is needed, because Hashtable rejects a null
                // key.
                if (value != "")
                {
                    string CorrectedValue;
                    CorrectedValue = value;
                    if (CurrentSceneFileName != CorrectedValue)
                    {
                        m_scene_filenames[CurrentClassScene] = CorrectedValue;
                        OnSceneFileNameChanged(CorrectedValue);

                    }
                }
                else
                {
                    if (m_scene_filenames.Contains(CurrentClassScene))
                    {
                        m_scene_filenames.Remove(CurrentClassScene);
                    }
                }
            }
        }
        /// <summary>
        /// All overloads end in the proxy version, which compares HolderProxy by reference with
        /// each loaded scene.
        /// </summary>
        public bool IsScene(ItemClass in_ic)
        {
            return IsScene(in_ic.HolderProxy);
        }
        public bool IsScene(Scene in_scene)
        {
            if (in_scene == null)
            {
                return false;
            }
            return IsScene(in_scene.item_class.HolderProxy);
        }
        public bool IsScene(ItemClassProxy in_icp)
        {
            foreach (ItemClass ic in ClassScenes)
            {
                if (ic.HolderProxy == in_icp)
                {
                    return true;
                }
            }
            return false;
        }



        /// <summary>
		/// Gets a list of all currently loaded scenes.
		/// </summary>
		public List<ItemClass> GetClassScenes()
		{
			// Returns the live list, not a copy; ClearAllScenes replaces the list object, so a
			// reference taken from here no longer tracks ClassScenes after a clear.
			return this.ClassScenes;
		}
		/// <summary>
		/// Gets a scene by name.
		/// </summary>
		/// <param name="scenename">Name of the scene to look for.</param>
		/// <returns></returns>
		protected ItemClass GetScene(string scenename)
		{
			// The first scene with a matching Name wins if names repeat.
			foreach(ItemClass ic in this.ClassScenes)
			{
				if(ic.Name == scenename)
				{
					return ic;
				}
			}
			return null;
		}
		/// <summary>
		/// Clears all currently loaded scenes.
		/// </summary>
		public void ClearAllScenes()
		{
			Scene oldscene = this.CurrentScene;
			m_current_classscene = -1;
			// ok, this is not very nice. Removing all classscenes becomes tricky. Do it the copy way.
			List<ItemClass> to_remove = new List<ItemClass>();
			// Iterates a copy because RemoveClassScene removes entries from ClassScenes during the
			// loop.
			to_remove.AddRange(ClassScenes);
			foreach (ItemClass ic in to_remove)
			{
				// This overload asks to save changes, so the user may be prompted for each changed
				// scene; the list is cleared below whatever the answers.
				RemoveClassScene(ic);
			}
			ClassScenes.Clear();
			ClassScenes = new List<ItemClass>();


            // With ClassScenes empty, this empties both hashtables.
            RemoveGhostEntries();

            // A final event from the previous current scene to none; the SetCurrentScene calls
            // inside each removal may have raised their own events.
            OnSceneChanged(null, oldscene);
			// Forces a collection and waits for finalizers once all scenes are released.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}
		/// <summary>
		/// Adds a new ItemClass (the holder of a scene) to the internal list of ClassScenes.
		/// </summary>
		/// <param name="new_classcene">The new ItemClass.</param>
		public void AddClassScene(ItemClass new_classcene)
		{
			// No duplicate check, and the current scene is not changed.
			ClassScenes.Add(new_classcene);
		}
		/// <summary>
		/// Removes a scene from the list og scenes based on it's index and disposes it.
		/// </summary>
		/// <param name="scene_index">The index of the scene to be removed.</param>
		public void RemoveClassScene(int scene_index, bool askifchanged)
		{
			// The prompt is skipped in WEBSERVER run mode, and it concerns the current scene
			// whichever index is being removed; Cancel aborts the removal.
			if(askifchanged && DB.CurrentRunMode!=DB.eRunMode.WEBSERVER)
			{
				if (!AskForSaveIfSceneChanged())
				{
					return;
				}
			}
			List<ItemClassProxy> ics=DB.model.GetAllProxies();

			ItemClassProxy remove_icp    = ClassScenes[scene_index].HolderProxy;
			// The holder class is taken out of the model before the scene's options are disposed
			// and the entry leaves the list.
			DB.model.RemoveClass(remove_icp);
			remove_icp=null;

			Scene tmp_scene=ClassScenes[scene_index].scene;
			foreach(ISceneOption iso in tmp_scene.Options)
			{
				iso.Dispose();
			}
			this.ClassScenes.RemoveAt(scene_index);


			// Removing at or before the current index shifts it down by one; if scenes remain it
			// is then clamped into 0..Count-1. Example: current 2, remove 1 gives 1; current 0 of
			// three, remove 0 gives -1, clamped to 0; removing the only scene leaves -1.
			int original_current_index=m_current_classscene;
			int new_index=original_current_index;
			if(original_current_index>=scene_index)
				new_index--;

			if (ClassScenes.Count > 0)
			{
				for (; new_index >= ClassScenes.Count; new_index--) ;
				for (; new_index < 0; new_index++) ;
			} 
			RemoveGhostEntries();
			SetCurrentScene(new_index);
		}

        public void RemoveClassScene(ItemClass in_scene, bool askifchanged)
        {
            // An ItemClass not in the list gives -1 and nothing is removed.
            int index = ClassScenes.IndexOf(in_scene);
            if (index >= 0)
            {
                RemoveClassScene(index, askifchanged);
            }
        }
        public void RemoveClassScene(ItemClass in_scene)
        {
			RemoveClassScene(in_scene,true);
        }
        public void RemoveClassScene(string scenename)
        {
            ItemClass tobeRemoved = GetScene(scenename);
			RemoveClassScene(tobeRemoved);
        }
		/// <summary>
		/// Creates a new scene and places it in a model.
		/// </summary>
		public void NewScene(bool usedefault)
		{
			if (DB.model == null)
			{
				Tools.CallError("Can not create a new scene without a model", 42, ErrorLevel.Error);
				return;
			}
			string defscene="";
			// The default scene path is the scene directory plus DefaultSceneName and ".dcs", e.g.
			// "Empty" becomes "<scene dir>/Empty.dcs".
			if(usedefault && (DB.model.DefaultSceneName!="")&&(DB.model.DefaultSceneName!=null))
			{
				defscene = Path.Combine(FileHandle.GetSceneDir(), DB.model.DefaultSceneName + ".dcs");
				if(File.Exists(defscene))
				{
					if(DB.model.LoadScene(defscene))
					{
						// Clearing the file name makes a later save go through Save As, and
						// recording the hash makes the loaded default count as unmodified until
						// edited.
						CurrentSceneFileName="";
						DB.CurrentClassScene.Name="NewScene";
                        SceneLastSavedXml[CurrentClassScene] = CurrentClassScene.GetXmlHash();
					}
					else
					{
						// A failed load falls back to a blank scene below, as does a missing file.
						defscene="";
					}
				}
				else
				{
					defscene="";
				}
			}
			if(defscene=="")
			{
				ItemClass new_scene_class = new ItemClass(true);
				// The new scene gets a file manager with an empty path.
				new_scene_class.scene.file_manager = new SceneFileManager("");
				new_scene_class.Name="NewScene";
				AddClassScene(new_scene_class);
				SetCurrentScene(new_scene_class);
                // Recording the hash makes a fresh scene count as unmodified until edited.
                SceneLastSavedXml[new_scene_class] = new_scene_class.GetXmlHash();
			}
            // Runs for both paths, after the new scene is current, so it clears that scene's
            // stored path.
            CurrentSceneFileName = "";
		}
		public class SceneChangedArgs
		{
			public Scene NewScene;
			public Scene OldScene;
			public SceneChangedArgs(Scene ns,Scene os)
			{
				NewScene=ns;
				OldScene=os;
			}
		}

		public delegate void SceneChangedHandler(object sender,SceneChangedArgs sca);
		public event EventHandler BeginLoadScene;
		public event EventHandler SceneSaved;
		public event SceneChangedHandler SceneChanged;

		public event EventHandler SceneLoaded;

		/// <summary>
		/// Pushes our SceneChanged event to subscribers.
		/// </summary>
		/// <param name="new_scene"></param>
		/// <param name="old_scene"></param>
		protected void OnSceneChanged(Scene new_scene, Scene old_scene)
		{
			if (SceneChanged != null)
				SceneChanged(this, new SceneChangedArgs(new_scene, old_scene));
		}
        /// <summary>
        /// SceneFileNameChanged, BeginLoadScene, SceneSaved and SceneLoaded pass the file name
        /// string as the sender argument, not this manager.
        /// </summary>
        public void OnSceneFileNameChanged(string newname)
        {
            if (SceneFileNameChanged != null)
            {
                SceneFileNameChanged(newname, new EventArgs());
            }
        }
        public event EventHandler SceneFileNameChanged;

		public void OnBeginLoadScene(string scene_filename)
		{
			if(BeginLoadScene!=null)
			{
				BeginLoadScene(scene_filename, new EventArgs());
			}
		}
        public void OnSceneSaved(string FileName)
        {
            if (SceneSaved != null)
            {
                SceneSaved(FileName, new EventArgs());
            }
        }
		public void OnSceneLoaded(string FileName)
        {
			if (SceneLoaded != null)
			{
				SceneLoaded(FileName, new EventArgs());
			}
		}
       
		/// <summary>
		/// Opens a scene from a specified file.
		/// </summary>
		/// <param name="in_filename">File to be loaded</param>
		/// <param name="loadalways">force a reload of the scene. Used to indicate that we know that the scene is not loaded, so no need to check it for further processing.</param>
		/// <returns>success or failure</returns>
		public bool OpenScene(string in_filename,bool loadalways)
		{
			// Unless forced, a file whose bare name (e.g. "a.dcz") is among the stored paths is
			// not reloaded; instead the scene named "a" is selected.
			if (!loadalways && m_scene_filenames.ContainsValue(Path.GetFileName(in_filename)))
			{
				SetCurrentScene(Path.GetFileNameWithoutExtension(in_filename));
			}
			else
			{
				// ToLower makes the extension check case-insensitive, so ".DCZ" also counts as a
				// package.
				bool is_zip = Path.GetExtension(in_filename).ToLower()==".dcz";
                string temp_dir="";
                string real_filename = in_filename;
                if (is_zip)
                {
                    // The package is unzipped into a temporary directory and the scene XML is read
                    // from "scene.dcs" at its root, the layout SaveCurrentPack writes.
                    temp_dir = Calbedex.Shared.Globals.GetTempFileName(null);
                    VConfigData.FileFormats.Zip.UnZip(in_filename, temp_dir,null);
                    real_filename = Path.Combine(temp_dir, "scene.dcs");
                }

                if (DB.model.LoadScene(real_filename))
				{
					if(DB.AllowUI)
					{
						DB.message_form.SetMessage("Scene: \""+FileHandle.Filename+"\" loaded.", false);
					}
                    // Hash and path are keyed by CurrentClassScene as it stands after the load;
                    // the stored path is in_filename, so for a package it is the .dcz, not the
                    // extracted file.
                    SceneLastSavedXml[CurrentClassScene] = CurrentClassScene.GetXmlHash();
					CurrentSceneFileName = in_filename;
                    FileHandle.SetPath("scene", in_filename);
					
                    if (is_zip)
                    {
                        // let scene handle itself the temp files.
                        this.CurrentScene.file_manager.MoveToTemp();
                        Directory.Delete(temp_dir, true);
                    }

				}
				else
				{
					// No error is shown when the model reports that the load was aborted.
					if(!DB.model.AbortSceneLoad) Tools.CallError("Could not load scene \"" + in_filename + "\"", 42, ErrorLevel.Error);
					return false;
				}

			}
			// Also true when an already-open scene was only selected.
			return true;
		}

        public bool OpenScene()
        {
            OpenFileDialog open = new OpenFileDialog();
            open.Filter = "CalbedexConfig scene files (*.dcs,*.dcz)|*.dcs;*.dcz|CalbedexConfig scene package (*.dcz)|*.dcz|CalbedexConfig scene file (*.dcs)|*.dcs|Legacy CalbedexConfig scenefile (*.xml)|*.xml";
            open.FilterIndex=1;
            open.RestoreDirectory = true;
            // Starts in the last directory stored under the "scene" key.
            open.InitialDirectory = FileHandle.GetPath("scene", open.InitialDirectory);

            if (open.ShowDialog() == DialogResult.OK)
            {
                if (OpenScene(open.FileName, false))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }


		/// <summary>
		/// Save the current scene to disk.
		/// </summary>
		public void SaveCurrent()
		{
			// The extension picks the format: .dcz is written as a package, .dcs as plain XML with
			// a backup, and anything else, including "" for a never-saved scene, goes to Save As.
			// EndsWith is case-sensitive here, so "A.DCZ" also goes to Save As.
			if (CurrentSceneFileName.EndsWith(".dcz"))
			{
				if (!SaveCurrentPack(CurrentSceneFileName))
				{
					return;
				}
			}
			else if (CurrentSceneFileName.EndsWith(".dcs"))
			{
				BackupOldScene(CurrentSceneFileName);
				DB.model.SaveCurrentSceneToFile(CurrentSceneFileName);
			}
			else
			{
				if (!SaveCurrentAs())
				{
					return;
				}
			}
            // Reached only when no branch returned early, so a failed package save or a dismissed
            // dialog leaves the scene marked as modified.
            SceneLastSavedXml[CurrentClassScene] = CurrentClassScene.GetXmlHash();
		}

        /// <summary>
        /// Only when the run mode option is on and the file exists: the file is renamed to name
        /// plus ".bak", replacing an older backup, e.g. "a.dcs" becomes "a.dcs.bak". Exceptions are
        /// swallowed so a failed backup does not stop the save.
        /// </summary>
        private void BackupOldScene(string filename)
        {
            if (!RunmodeOption._SaveSceneBackupFiles)
            {
                return;
            }
            if (!File.Exists(filename))
            {
                return;
            }
            try
            {
                string backupfile = filename + ".bak";
                if (File.Exists(backupfile))
                {
                    File.Delete(backupfile);
                }
                File.Move(filename, backupfile);
            }
            catch (Exception)
            { }
        }
        
        /// <summary>
        /// Saves the current scene and let the user select the directory and the name.
        /// </summary>
        public bool SaveCurrentAs()
        {
            SaveFileDialog save = new SaveFileDialog();
            save.Filter = "CalbedexConfig packed scenefile (*.dcz)|*.dcz|CalbedexConfig scenefile (*.dcs)|*.dcs";
            save.FilterIndex=1;
            save.RestoreDirectory = true;
            // Uses the "model" path key, unlike the open dialogs, which use "scene".
            save.InitialDirectory = FileHandle.GetPath("model", save.InitialDirectory);

            if (save.ShowDialog() == DialogResult.OK)
            {
                string selectedfile = save.FileName;
                // Filter 1 (packed) or a .dcz name selects the package format, with the extension
                // appended if missing, e.g. "b" becomes "b.dcz". Otherwise ".dcs" is appended when
                // absent; that check is case-sensitive, so "b.DCS" becomes "b.DCS.dcs".
                if (save.FilterIndex == 1 || selectedfile.ToLower().EndsWith(".dcz"))
                {
                    if (!selectedfile.ToLower().EndsWith(".dcz"))
                    {
                        selectedfile += ".dcz";
                    }
                    if (!SaveCurrentPack(selectedfile))
                    {
                        return false;
                    }
                }
                else
                {
                    if (!selectedfile.EndsWith(".dcs"))
                    {
                        selectedfile += ".dcs";
                    }
                    BackupOldScene(selectedfile);
                    DB.model.SaveCurrentSceneToFile(selectedfile);
                }
				DB.scenemanager.CurrentSceneFileName = selectedfile;
				// The scene takes the file name without extension, e.g. "b.dcz" gives "b", the
				// name OpenScene selects by when the file is already open.
				DB.scenemanager.CurrentClassScene.Name = Path.GetFileNameWithoutExtension(selectedfile);
                SceneLastSavedXml[CurrentClassScene] = CurrentClassScene.GetXmlHash();
                // Stores save.FileName, the dialog's path before any extension was appended.
                FileHandle.SetPath("model", save.FileName);
                return true;
            }
            else
            {
                return false;
            }
        }

		/// <summary>
		/// Saves the current scene to the package format.
		/// It is a simple zip archive containing the scene file and every files used by the scene.
		/// </summary>
		/// <param name="filename">File to be saved</param>
		/// <returns>success or failure</returns>
		public bool SaveCurrentPack(string filename)
		{
			if (!filename.EndsWith(".dcz"))
				filename += ".dcz";

            // Any existing package is backed up before the zip is created over it.
            BackupOldScene(filename);

			//create a zip package to house the scene file as well as files being used by the scene.
			VConfigData.FileFormats.OutputZipFile oz = null;
			// "" means no temp file exists yet, so finally knows whether one must be deleted.
			string tempscenefilename = "";
			try
			{
				// create zip file
				oz = new VConfigData.FileFormats.OutputZipFile(filename,true);

				// get all the files that the scene uses.
                List<string> files_used = DB.CurrentScene.file_manager.GetActiveFiles(DB.CurrentScene);

				// save xml version of the scene to a file.
				tempscenefilename = Calbedex.Shared.Globals.GetTempFileName("tmp");
				System.Xml.XmlTextWriter xw = new System.Xml.XmlTextWriter(tempscenefilename, null);
				xw.Formatting = System.Xml.Formatting.Indented;
				// The model writes the current scene as indented XML into the temp file, which is
				// closed before it is added to the zip.
				DB.model.SaveCurrentSceneToXml(xw);
				xw.Close();
                if (!Tools.IgnoreErrors)
                {
                    // One step for scene.dcs plus one per used file, so three used files give a
                    // range of 0 to 4.
                    ProgressManager.BeginProgress(0, files_used.Count+1, 1, "Saving Scene Package");
                }
                oz.PutFile(tempscenefilename, "scene.dcs");
				ProgressManager.StepProgress();

				foreach (string s in files_used)
				{
					// Each used file is stored as "scene/" plus its bare name, e.g.
					// "C:\tex\wood.jpg" becomes "scene/wood.jpg".
					oz.PutFile(s, "scene/"+Path.GetFileName(s));
					ProgressManager.StepProgress();

				}
                if (!Tools.IgnoreErrors)
                {
                    ProgressManager.EndProgress();
                }
				OnSceneSaved(filename);
			}
			catch (Exception e)
			{
                if (!Tools.IgnoreErrors)
                {
                    ProgressManager.EndProgress();
                }
				// Returns false, but finally still closes the zip and deletes the temp file.
				Tools.CallError("Could not save the scene.", 53, ErrorLevel.Exception, e);
				return false;
			}
			finally
			{
				// close the zip handle.
				if (oz != null)
				{
					oz.Close();
				}

				if (tempscenefilename != "" && File.Exists(tempscenefilename))
				{
					File.Delete(tempscenefilename);
				}
			}
			return true;
		}
		#endregion
		#region Add Scene
		public bool AddScene(Vector3 offset,bool clearscene)
		{
			OpenFileDialog open = new OpenFileDialog();
			// Only .dcs and legacy .xml files are offered here, not .dcz packages.
			open.Filter				= "CalbedexConfig scenefile (*.dcs)|*.dcs|Legacy CalbedexConfig scenefile (*.xml)|*.xml";
			open.FilterIndex		= 1;
			open.RestoreDirectory	= true;
			open.InitialDirectory	= FileHandle.GetPath("scene", open.InitialDirectory);
			if (open.ShowDialog() == DialogResult.OK)
			{
				if (PlaceScene(open.FileName, offset, clearscene))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
		}

		public bool PlaceScene(string filename,Vector3 offset, bool clearscene)
		{
			try
			{
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				doc.Load(filename);
				// The file is loaded as a separate scene; its class instances are then collected.
				ItemClass newscene=DB.model.LoadSceneFromXml(doc,filename);
			
				List<ClassInstance> instances=new List<ClassInstance>();
				Tools.FindClassInstances(newscene,ref instances);
				List<VarInstance> moveinstances=new List<VarInstance>();
				foreach(ClassInstance ci in instances)
				{
					// Only instances that implement IVisual are pasted.
					if(ci is IVisual)
					{
						moveinstances.Add(ci);
					}
				}

				// Built while the loaded scene still exists and targeting the scene current at
				// this point; the loaded scene is then removed from the list without a save
				// prompt.
				PasteCommand pc=new PasteCommand(DB.CurrentScene, DB.CurrentSceneRender, DB.CurrentScene.item_class, moveinstances,offset);
				DB.scenemanager.RemoveClassScene(newscene,false);

				List<IVisual> allvis=new List<IVisual>();
				Tools.FindIVisuals(DB.CurrentScene.GetVarInstances(),ref allvis);
				if(clearscene)
				{
					// With clearscene, every existing visual is deleted as its own undoable
					// command before the paste runs.
					UndoRedo.AddAndExecuteCommand(new DeleteListIVisual(DB.CurrentScene, allvis));
				}
				UndoRedo.AddAndExecuteCommand(pc);

				// Each pasted name loses a leading "Copy of " (8 characters), e.g. "Copy of Chair"
				// is tried as "Chair"; if the setter does not keep the shorter name, the prefixed
				// one is restored.
				foreach(IVisual ivis in pc.visuals)
				{
					string newname=ivis.Name;
					string nonname=newname;
					if(nonname.StartsWith("Copy of "))
					{
						nonname=nonname.Substring(8);
					}
					ivis.Name=nonname;
					if(ivis.Name!=nonname)
					{
						ivis.Name=newname;
					}
				}
				// Leaves exactly the pasted visuals selected.
				DB.CurrentScene.selection.Clear();
				DB.CurrentScene.selection.SelectListAdd(pc.visuals);
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}
		#endregion

	}
}
