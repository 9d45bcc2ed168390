/*
 * Stores the files attached to class instances in one directory per scene, naming each file as
 * handle, two underscores, the instance guid without dashes, and then the extension. Callers use
 * the static helpers, which find the scene through FindScene and forward to that scene's manager.
 * An unsaved scene keeps its files in a temporary directory under ScenePath; Save copies them next
 * to the scene file and MoveToTemp moves them back. nextID is raised on construction past every
 * number already used, so new handles do not collide with existing files.
 */
namespace VConfig.Data
{
	using System;
	using VConfig.Constraints;
    using System.Collections.Generic;
    using System.IO;
	
	/// <summary>
	/// Manages the files attached to the class instances of a scene.
	/// </summary>
	public class SceneFileManager
	{
        protected bool is_temp_path = false;
        protected int nextID = 1;
        protected String path = "";

        /// <summary>
        /// Clears out what is left in the shared scene directory and creates it again before any
        /// manager is used; any exception here is caught and dropped.
        /// </summary>
        static SceneFileManager()
        {
            try
            {
                if (Directory.Exists(ScenePath))
                {
                    Directory.Delete(ScenePath, true);
                }
                Directory.CreateDirectory(ScenePath);
            }
            catch (Exception)
            {
            };
        }

        ~SceneFileManager()
        {
            if (is_temp_path && Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        protected static String ScenePath
        {
            // The directory name includes the hash code of the options file path, so each options
            // file gets its own scene directory under DB.TempDir.
            get { return DB.TempDir + "Scene-" + Options.OptionsFilePath.GetHashCode().ToString() + "\\"; }
        }

        internal SceneFileManager(String path)
        {
            SetPath(path);
            if (!Directory.Exists(path)) return;
            foreach (String fn in Directory.GetFiles(path))
            {
                String file = Path.GetFileNameWithoutExtension(fn);
                try
                {
                    int id = 0;

                    // For "3__0a1b.png" the name without extension is "3__0a1b", the part before
                    // the last "__" is "3", and nextID becomes at least 4. A name without "__"
                    // makes Substring get a length of -1, which throws and is caught below.
                    id = int.Parse(file.Substring(0, file.LastIndexOf("__")));
                    
                    
                    nextID = Math.Max(nextID, id+1);
                }
                catch (Exception)
                {
                    // hm...something wasn't an int...
                }
            }

        }

        private static int scenecounter = 0;
        protected void SetPath(String path)
        {
            String ext = Path.GetExtension(path).ToLower();
            if (ext == ".dcs" || ext == ".dcz")
            {
                // Cuts off the four-character extension, so "C:\x\scene.dcs" uses the directory
                // "C:\x\scene".
                path = path.Remove(path.Length - 4);
            }
            else if(ext==".cls")
            {
                // A path ending in .cls is given a temporary directory, the same as an empty path.
                path = "";
            }

            if (path == "")
            {
                // create a temp path
                path = CreateTempPath();
                is_temp_path = true;
            }
            else
            {
                is_temp_path = false;
            }

            this.path = path;

        }

        internal static String CreateTempPath()
        {
            String path;
            do
            {
                // Counts upward from a counter shared by all managers until it finds a directory
                // name that is not taken.
                path = ScenePath + scenecounter++;
            } while (Directory.Exists(path));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Moves the files into a new temporary directory. The old directory is deleted only if it
        /// was itself temporary, so a saved scene's directory is left in place.
        /// </summary>
        internal void MoveToTemp()
        {
            bool old_is_temp_path = is_temp_path;  
            String old_path = path;
            SetPath("");
            if (old_path == path) return;

            if (!Directory.Exists(old_path))
                return;

            if (Directory.GetFiles(old_path).Length == 0)
                return;

            foreach (String file in Directory.GetFiles(old_path))
            {
                File.Move(file, Path.Combine(path, Path.GetFileName(file)));
            }
            if (old_is_temp_path)
            {
                Directory.Delete(old_path, true);
            }
        }

        /// <summary>
        /// Switches to the directory for the new scene path and copies the files there, overwriting
        /// files of the same name. Unlike MoveToTemp it copies, so the old saved directory keeps
        /// its files.
        /// </summary>
        internal void Save(String newpath)
        {
            bool old_is_temp_path = is_temp_path;  
            String old_path = path;
            SetPath(newpath);
            if (old_path == path) return;

            if (!Directory.Exists(old_path))    
                return;

            if (Directory.GetFiles(old_path).Length == 0)
                return;

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            foreach (String file in Directory.GetFiles(old_path))
            {
                File.Copy(file, Path.Combine(path, Path.GetFileName(file)), true);
            }
            if (old_is_temp_path)
            {
                Directory.Delete(old_path, true);
            }
        }

        
		internal void CleanUpFiles(Scene scene)
        {
            if (!Directory.Exists(path)) return;

            List<String> classinstance_guids = new List<String>();

            foreach (ClassInstance c in scene.GetClassInstances())
            {
                // Guids have their dashes removed so they match the form used in file names.
                classinstance_guids.Add(c.guid.ToString().Replace("-", ""));
            }

            int remaining = 0;
            foreach (String file in Directory.GetFiles(path))
            {
                // Files that do not follow the handle__guid.ext pattern are deleted.
                if (!file.Contains("__") || !file.Contains("."))
                {
                    File.Delete(file);
                }
                else
                {
                    int start_offset = file.LastIndexOf("__");
                    int end_offset = file.LastIndexOf(".");
                    // Takes the text between the last "__" and the last "." of the full path, so
                    // ".../7__0a1b.png" gives "0a1b".
                    String guid_string = file.Substring(start_offset + 2, end_offset - start_offset - 2);
                    if (!classinstance_guids.Contains(guid_string))
                    {   // remove because no such class instance exists
                        File.Delete(file);
                    }
                    else
                    {
                        remaining++;
                    }

                }

            }
            if (remaining == 0)
            {
                // Once no files are left, the scene directory itself is removed.
                Directory.Delete(path);
            }

        }


	    public List<String> GetActiveFiles(Scene scene)
	    {
            List<KeyValuePair<ClassInstance,String>> full_list = GetActiveFilesInstances(scene);
            List<String> result = new List<String>();

            foreach (KeyValuePair<ClassInstance, String> pair in full_list)
            {
                result.Add(pair.Value);
            }
	        return result;
        }

        /// <summary>
        /// Pairs each file whose guid matches a class instance of the scene with that instance;
        /// other files are skipped.
        /// </summary>
        public List<KeyValuePair<ClassInstance,String> > GetActiveFilesInstances(Scene scene)
        {
            List<KeyValuePair<ClassInstance, String>> result = new List<KeyValuePair<ClassInstance, String>>();
            if(!Directory.Exists(path))
            {
                return result;
            }

            Dictionary<String, ClassInstance> dict = new Dictionary<String, ClassInstance>();
            foreach (ClassInstance c in scene.GetClassInstances())
            {
                // Dictionary.Add throws if two instances produce the same guid string.
                dict.Add(c.guid.ToString().Replace("-", ""), c);
            }

            foreach (String file in Directory.GetFiles(path))
            {
                if (file.Contains("__") && file.Contains("."))
                {
                    int start_offset = file.LastIndexOf("__");
                    int end_offset = file.LastIndexOf(".");
                    String guid_string = file.Substring(start_offset + 2, end_offset - start_offset - 2);
                    if (dict.ContainsKey(guid_string))
                    {
                        result.Add(new KeyValuePair<ClassInstance, String>(dict[guid_string], file));
                    }
                }
            }

            return result;
        }

        public void AddFilesRaw(List<String> filenames)
        {
            foreach (String filename in filenames)
            {
                String temp_fn = Path.Combine(path, Path.GetFileName(filename));
                // A file that already exists under the same name is kept and not overwritten.
                if (!File.Exists(temp_fn))
                {
                    File.Copy(filename, temp_fn, false);
                }
            }
        }

        /// <summary>
        /// Returns true when the directory is missing or holds no files.
        /// </summary>
        public bool Empty()
        {
            if (!Directory.Exists(path))
            {
                return true;
            }
            if (Directory.GetFiles(path).Length == 0)
            {
                return true;
            }
            return false;
        }

        public static String AddFile(ClassInstance instance, String filename)
        {
            Scene scene = FindScene(instance);
            return scene.file_manager.AddFileInstance(instance, filename);
            
        }

        public static String GetFilename(VarInstance instance, String handle)
        {
            Scene scene = FindScene(instance);
            return scene.file_manager.GetFilenameInstance(instance, handle);
        }

        public static void RemoveFile(VarInstance instance, String handle)
        {
            Scene scene = FindScene(instance);
            scene.file_manager.RemoveFileInstance(instance, handle);
        }

        public static List<String> ListHandles(VarInstance instance)
        {
            Scene scene = FindScene(instance);
            return scene.file_manager.ListHandlesInstance(instance);
        }


        protected String AddFileInstance(VarInstance instance, String filename)
        {
            if(!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);    
            }

            // Numeric handles come from nextID, so with nextID 7 and "a.png" the handle is "7.png"
            // and the file is stored as "7__<guid>.png". File.Copy without overwrite throws if
            // that target already exists.
            int id=nextID++;
            String new_filename = id.ToString() + Path.GetExtension(filename);
            File.Copy(filename, GetFilenameInstance(instance, new_filename));
            return new_filename;

        }

        /// <summary>
        /// Puts "__" and the dashless guid between the handle's name and its last extension; a
        /// handle with no dot gets no extension.
        /// </summary>
        protected String GetFilenameInstance(VarInstance instance, String handle)
        {
            int find=handle.LastIndexOf('.');
            String ext="";
            if(find>=0)
            {
                ext = handle.Substring(find);
                handle = handle.Substring(0, find);
            }
            return Path.Combine(path, handle + "__" + instance.guid.ToString().Replace("-", "") + ext);
        }

        protected void RemoveFileInstance(VarInstance instance, String handle)
        {
            File.Delete(GetFilenameInstance(instance, handle));
        }

        protected List<String> ListHandlesInstance(VarInstance instance)
        {
            List<String> res = new List<string>();
            if (Directory.Exists(path))
            {
                String searchText = instance.guid.ToString().Replace("-", "");
                // Matches any file whose name contains the guid anywhere in the top level of the
                // directory.
                String[] files = Directory.GetFiles(path, "*" + searchText + "*", SearchOption.TopDirectoryOnly);
                foreach (String file in files)
                {
                    // attributes added to files to simplify cleanup routine
                    String handle_name = Path.GetFileName(file).Replace("__" + searchText, "");   
                    res.Add(handle_name);
                }
            }
            return res;
        }

        /// <summary>
        /// An instance whose parent container is an ItemClass uses that class's scene; any other
        /// instance falls back to DB.CurrentScene.
        /// </summary>
        protected static Scene FindScene(VarInstance instance)
        {
            Scene scene = DB.CurrentScene;
            if (instance.ParentContainer is Data.ItemClass)
            {
                scene = (instance.ParentContainer as Data.ItemClass).scene;
            }
            return scene;
        }


    }
}
