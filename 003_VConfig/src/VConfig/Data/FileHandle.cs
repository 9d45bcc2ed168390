/*
 * Keeps one process-wide file name in static state and derives from it a folder beside the file,
 * named after it, with fixed subfolders for textures, output, classes, assets, scenes, cache and
 * data views. Setting Filename raises FilenameChanged. When the file's containing folder exists,
 * it also creates any of those folders that are missing. The string helpers split paths on the
 * last '\\' or '/', and the folder getters are built from them. A second static table remembers
 * one directory per caller-chosen key and falls back to a given value when none was stored.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;

namespace VConfig.Data
{
    /// <summary>
    /// Event data carrying a single VarInstance, which can be read but not replaced after
    /// construction.
    /// </summary>
    public class VariableEventArgs : EventArgs
    {
        private VarInstance _Var;
        public VarInstance Var
        {
            get
            {
                return _Var;
            }
        }

        public VariableEventArgs(VarInstance var)
        {
            _Var = var;
        }
    }
    
	public class FileHandle
	{


        private static string _Filename = "";
        private static Hashtable dirs = new Hashtable();

        public static string Filename
        {
            get
            {
                return _Filename;
            }
            set
            {
                // Assigning the same value again does nothing: no event is raised and no folders
                // are checked.
                if (_Filename != value)
                {
                    _Filename = value;

                    // The event fires before any folders are created, so handlers see the new name
                    // but cannot yet rely on the subfolders existing. The sender is the new name
                    // string, not a FileHandle.
                    if (FilenameChanged != null)
                    {
                        FilenameChanged(_Filename, new EventArgs());
                    }

                    // A name with no separator gives an empty path, for which Directory.Exists is
                    // false, so no folders are created for a bare name.
                    if (_Filename != ""  && Directory.Exists(GetFilePath(_Filename)))
                    {
                        CreateModelDirs();
                    }
                }

            }

        }

        /// <summary>
        /// Each getter resolves against the current Filename. Directory.CreateDirectory also
        /// creates missing parent folders, so the subfolders would still be made even if the model
        /// folder came later in this sequence.
        /// </summary>
        public static void CreateModelDirs()
        {
            String model_dir = FileHandle.GetModelDir();

            if (!Directory.Exists(model_dir))
            {
                Directory.CreateDirectory(model_dir);
            }

            String mat_dir = FileHandle.GetMaterialDir();

            if (!Directory.Exists(mat_dir))
            {
                Directory.CreateDirectory(mat_dir);
            }

            String dataview_dir = FileHandle.GetDataViewDir();

            if (!Directory.Exists(dataview_dir))
            {
                Directory.CreateDirectory(dataview_dir);
            }

            String output_dir = FileHandle.GetOutputDir();

            if (!Directory.Exists(output_dir))
            {
                Directory.CreateDirectory(output_dir);
            }

            String class_dir = FileHandle.GetClassDir();

            if (!Directory.Exists(class_dir))
            {
                Directory.CreateDirectory(class_dir);
            }

            String asset_dir = FileHandle.GetAssetDir();

            if (!Directory.Exists(asset_dir))
            {
                Directory.CreateDirectory(asset_dir);
            }

            String cache_dir = FileHandle.GetCacheDir();
            if (!Directory.Exists(cache_dir))
            {
                Directory.CreateDirectory(cache_dir);
            }


            String scene_dir = FileHandle.GetSceneDir();

            if (!Directory.Exists(scene_dir))
            {
                Directory.CreateDirectory(scene_dir);
            }

        }


        public static event System.EventHandler FilenameChanged;


		/// <summary>
		/// Returns the part after the last '\\' or '/', or the whole string when neither occurs;
		/// "C:/a/scene.vcf" gives "scene.vcf".
		/// </summary>
		public static string GetFullFileName(string file)
		{
            if (file == "")
				return "";
            int index = file.LastIndexOfAny(new char[] { '\\', '/' });
            if (index == -1)
                return file.Substring(0, Math.Max(file.Length, 0));
			else
				return file.Substring(index+1, Math.Max(file.Length-index-1,0));


		}
		/// <summary>
		/// Empty input returns "" directly; otherwise Path.GetDirectoryName decides, and for a root
		/// path it returns null.
		/// </summary>
		public static string GetFullDirectoryName(string file)
		{
			if (file == "")
				return "";

            return Path.GetDirectoryName(file);

		}

        /// <summary>
        /// Works like GetFullFileName but also strips everything from the last '.' on. For
        /// "C:/a/scene.vcf" (length 14) the last separator is at 4 and the dot at 10, so craplength
        /// is 4 and Substring(5, 14-4-4-1) yields "scene".
        /// </summary>
        public static string GetFileName(string file)
		{
            if (file == "")
				return "";

            int index = file.LastIndexOfAny(new char[] { '\\', '/' });
            int craplength = file.Length - file.LastIndexOf(".");
            // Nothing is stripped when there is no dot, when the dot is the first character
            // (".cfg" stays ".cfg"), or when the last dot lies in a folder name, as in "a.b/c".
            if (file.LastIndexOf(".") <= 0 || file.LastIndexOf(".") < index)
                craplength = 0;


            if (index == -1)
                return file.Substring(0, Math.Max(file.Length - craplength,0));
            else
                return file.Substring(index + 1, Math.Max(file.Length - index - craplength-1, 0));

		}

        /// <summary>
        /// Returns everything before the last separator, without a trailing one: "C:/a/scene.vcf"
        /// gives "C:/a", and a bare name gives "".
        /// </summary>
        public static string GetFilePath(string filename)
        {
            int index = filename.LastIndexOfAny(new char[] { '\\', '/' });
            if (index == -1)
                return "";
            return filename.Substring(0, index);

        }

        /// <summary>
        /// Each absolute folder joins the file's directory to the matching relative folder. With
        /// Filename "C:/a/scene.vcf" this gives "C:/a/scene/", and GetMaterialDir gives
        /// "C:/a/scene/Textures/". The trailing slash lets callers append a file name directly.
        /// </summary>
        public static string GetModelDir()
        {
            return FileHandle.GetFilePath(_Filename) +"/"+ GetRModelDir();
        }
        public static string GetMaterialDir()
        {
            return GetFilePath(_Filename) +"/"+ GetRMaterialDir();
        }
        public static string GetOutputDir()
        {
            return GetFilePath(_Filename) + "/" + GetROutputDir();
        }
        public static string GetClassDir()
        {
            return GetFilePath(Filename) + "/" + GetRClassDir();
        }
        public static string GetAssetDir()
        {
            return GetFilePath(Filename) + "/" + GetRAssetDir();
        }
        public static string GetSceneDir()
        {
            return GetFilePath(Filename) + "/" + GetRSceneDir();
        }
        public static string GetCacheDir()
        {
            return GetFilePath(Filename) + "/" + GetRCacheDir();
        }
        public static string GetDataViewDir()
        {
            return GetFilePath(Filename) + "/" + GetRDataViewDir();
        }

        /// <summary>
        /// All relative folders are rooted at the file name without its extension, so each file
        /// name gets its own folder tree.
        /// </summary>
        public static string GetRModelDir()
        {
            return GetFileName(Filename) + "/";
        }
        public static string GetRMaterialDir()
        {
            return GetFileName(Filename) + "/Textures/";
        }
        public static string GetROutputDir()
        {
            return GetFileName(Filename) + "/Output/";
        }
        public static string GetRClassDir()
        {
            return GetFileName(Filename) + "/Classes/";
        }
        public static string GetRAssetDir()
        {
            return GetFileName(Filename) + "/Asset/";
        }
        public static string GetRSceneDir()
        {
            return GetFileName(Filename) + "/Scenes/";
        }
        public static string GetRCacheDir()
        {
            return GetFileName(Filename) + "/Cache/";
        }
        public static string GetRDataViewDir()
        {
            return GetFileName(Filename) + "/DataView/";
        }





        /// <summary>
        /// Returns the directory stored under the key, or initial_dir when nothing non-null was
        /// stored.
        /// </summary>
        public static string GetPath(string str, string initial_dir)
        {
            if (dirs[str] == null)
                return initial_dir;
            else
                return (string)dirs[str];
        }

       

        /// <summary>
        /// Stores only the directory part of val. An empty val stores "", which GetPath then
        /// returns instead of initial_dir, while a root path stores null and so falls back.
        /// </summary>
        public static void SetPath(string str, string val)
        {
            string dr = GetFullDirectoryName(val);
            dirs[str] = dr;
        }


	}
}
