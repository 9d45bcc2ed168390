/*
 * Saves, loads and creates models through the global DB state and FileHandle.Filename. Every save
 * increments the model version before writing. Saving under a new name also copies the model's
 * files into the new directory and makes that name current. Load and NewModel send the DB
 * notifications in a fixed order: OnBeginLoad first, then OnModelLoaded, OnEndLoad and
 * OnModelReady, and a failed load sends them too.
 */
using System;
using System.IO;
using VConfig.Data.Components;

namespace VConfig.Data
{
    public class LoadSave
    {
        public static void Save()
        {
            // filename has been chosen in advance
            Model model = DB.model;
            model.version++;
            model.SaveToFile(FileHandle.Filename);
        }

        public static void Save(string filename)
        {
            // Saving to the current file needs no file copying, so it goes through the plain Save.
            if (filename == FileHandle.Filename)
            {
                Save();
                return;
            }

            Model model = DB.model;
            model.version++;
            model.SaveToFile(filename);

            // copy all files to new location...
            string[] old_file_names = ToolsIO.GetAllFilesInModel( DB.model );

            string old_directory_name = FileHandle.GetModelDir();
            FileHandle.Filename = filename;

            foreach (string old_file_name in old_file_names)
            {
                // Paths are moved by replacing the old model directory inside each path with the
                // new one. Subfolder layout is kept, and missing directories are created.
                string new_file_name        = old_file_name.Replace( old_directory_name, FileHandle.GetModelDir() );
                string new_directory_name   = FileHandle.GetFullDirectoryName( new_file_name );
                if ( !Directory.Exists( new_directory_name ) )
                    Directory.CreateDirectory( new_directory_name );
                // Existing files at the target are overwritten.
                File.Copy( old_file_name, new_file_name, true );
            }
        }

        /// <summary>
        /// Returns false after reporting the error. Even then the scenes are cleared and the DB
        /// notifications are sent, so listeners always see loading end. FileHandle.Filename is not
        /// changed here.
        /// </summary>
        public static bool Load( string filename )
        {
            DB.OnBeginLoad();

            DB.ResetModel();

            try
            {
                DB.model.LoadFromFile(filename);
            }
            catch (Exception err)
            {
                ProgressManager.EndProgress();
                DB.scenemanager.ClearAllScenes();
                DB.OnModelLoaded(DB.model);
                DB.OnEndLoad();
                DB.OnModelReady(DB.model);
                Tools.CallError("Error while loading model", 42, ErrorLevel.Exception, err);
                return false;
            }

            DB.scenemanager.ClearAllScenes();
            DB.scenemanager.NewScene(true);
            DB.OnModelLoaded(DB.model);
            DB.OnEndLoad();
            DB.OnModelReady(DB.model);

            // don't play animations on load
            DB.rendermanager.DisableAll(); // turn off animations

            return true;
        }

        /// <summary>
        /// Creates an empty model under the given filename, gives it an ID and writes it to disk at
        /// once, before the load notifications.
        /// </summary>
        public static void NewModel(string filename)
        {
            DB.OnBeginLoad();

            DB.ResetModel();
            FileHandle.Filename = filename;
            
            DB.scenemanager.ClearAllScenes();
            DB.scenemanager.NewScene(false);

            SetModelID(DB.model, filename);
            DB.model.SaveToFile(filename);
            DB.OnModelLoaded(DB.model);
            DB.OnEndLoad();
            DB.OnModelReady(DB.model);
        }

        /// <summary>
        /// The ID is the 14-character prefix, a 36-character GUID string, then the filename. An ID
        /// that already has the prefix and is longer than 50 characters keeps its GUID, and only
        /// the filename part is replaced. Any other ID gets a new GUID.
        /// </summary>
        public static void SetModelID(Model model, string filename)
        {
            int len = Guid.NewGuid().ToString().Length;
            string prefix = "OfflinePlugin:";
            if (model.ModelID.Length > 14 + len && model.ModelID.Substring(0, 14) == prefix)
            {
                string s = model.ModelID.Substring(14, len);
                model.ModelID = prefix + s + filename;
            }
            else
            {
                model.ModelID = prefix + Guid.NewGuid().ToString() + filename;
            }
        }
    }
}
