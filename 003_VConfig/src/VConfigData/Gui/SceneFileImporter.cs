/*
 * Keeps a static list of file importers and routes a chosen file to the importer that claims its
 * extension, then places the imported instance into the current scene. The parameterless path
 * builds an OpenFileDialog filter from every registered importer's extensions and hands the picked
 * file to the filename overload. That overload matches the lowercased extension, calls Import and
 * inserts the result either through UndoRedo.AddAndExecuteCommand or, when DB.AllowUI is false, by
 * setting the parent, moving and executing functions directly. Importers must be registered with
 * AddImporter before either call can find them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VConfig.Data;
using SlimDX;

namespace VConfigData.Gui
{
    /// <summary>
    /// Extensions are written without the dot and in lowercase (e.g. "png"), because filters prefix
    /// "*." and matching compares against a lowercased, dot-trimmed extension.
    /// </summary>
    public abstract class SceneFileImporter
    {
        public List<string> Extensions = new List<string>();
        public string Description = "";

        /// <summary>
        /// Returning null means failure; ImportFile then reports an error and returns false.
        /// </summary>
        public abstract ClassInstance Import(string filename);

    }

    public class SceneImport
    { 
        /// <summary>
        /// Registration order sets the order of the dialog filters and decides which importer is
        /// used when several claim one extension.
        /// </summary>
        static List<SceneFileImporter> importers = new List<SceneFileImporter>();
        
        public static void AddImporter(SceneFileImporter sfi)
        {
            importers.Add(sfi);
        }
        public static void ResetImporters()
        {
            importers.Clear();
        }
        
        public static bool ImportFile(Vector3 position)      //import a file with file browser
        {
            string import_filter = "";
            Dictionary<string,string> ext = new Dictionary<string, string>();
            
            foreach (SceneFileImporter imp in importers)
            {
                // An importer with no extensions gets no filter entry and adds nothing to "All".
                if (imp.Extensions.Count >= 1)
                {
                    string sub_filter = "";
                    foreach (string extension in imp.Extensions)
                    {
                        sub_filter += "*." + extension + ";";
                        // The dictionary acts as a set, so an extension claimed by two importers
                        // appears only once in the "All" filter.
                        ext[extension] = extension;
                    }
                    // Drops the trailing ';': {"png","jpg"} with description "Images" gives
                    // "Images (*.png;*.jpg)|*.png;*.jpg|".
                    sub_filter = sub_filter.Remove(sub_filter.Length - 1);
                    import_filter += imp.Description + " (" + sub_filter + ")|" + sub_filter + "|";
                }
            }
            if (ext.Count < 1)
            {
                MessageBox.Show("No available importers");
                return false;
            }
            string all = "";
            foreach (string extension in ext.Keys)
            {
                all += "*." + extension + ";";
            }
            all = all.Remove(all.Length - 1);
            import_filter += "All |" + all;

            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Filter = import_filter;
            // FilterIndex is 1-based, so Count + 1 selects the trailing "All" entry when every
            // importer has at least one extension.
            openFileDialog1.FilterIndex = importers.Count + 1;
            openFileDialog1.RestoreDirectory = true;
            if (openFileDialog1.ShowDialog() != DialogResult.OK)
            {
                return false;
            }
            string name = "";
            // An empty name lets the imported instance keep its own name.
            return ImportFile(openFileDialog1.FileName, position, ref name);
        }


        public static bool ImportFile(string filename, Vector3 position, ref string instancename)         //use sceneimporters here
        {
            string extension = System.IO.Path.GetExtension(filename).TrimStart('.').ToLower();
            // Cuts a query-like suffix, so an extension text "obj?v=2" becomes "obj"; a '?' at
            // index 0 is not cut.
            int idx = extension.IndexOf('?');
            if (idx > 0)
                extension = extension.Substring(0, idx);
            List<SceneFileImporter> used_importers = new List<SceneFileImporter>();
            foreach (SceneFileImporter imp in importers)
            {
                if (imp.Extensions.Contains(extension))
                {
                    used_importers.Add(imp);
                }
            }
            SceneFileImporter imp_found = null;
            if (used_importers.Count < 1)
            {
                Tools.CallError("No available importer for file type " + extension, 0x13A, ErrorLevel.Message);
                return false;
            }
            else
                 if (used_importers.Count == 1)
                imp_found = used_importers[0];
            else
            {
                // When several importers claim the extension, the first registered one wins.
                imp_found = used_importers[0];
            }
            ClassInstance inst = imp_found.Import(filename);
            if (inst == null)
            {
                Tools.CallError(filename + " could not be imported by the "+imp_found.Description+ " importer", 0x13B, ErrorLevel.Message);
                return false;
            }
            if (VConfig.Data.DB.AllowUI)
                VConfig.Data.UndoRedo.AddAndExecuteCommand(new CreateClass(DB.CurrentScene, DB.CurrentSceneRender, inst, DB.CurrentClassScene, position));
            else
            {
                ((IVisual)inst).ParentContainer = DB.CurrentClassScene;
                ((IVisual)inst).InitMove(Vector3.Zero);
                ((IVisual)inst).MoveTo(position, new VConfig.Graphics3D.GridSnap());
                inst.ExecuteFunctions(DB.CurrentScene);
            }
            // A non-empty name passed in overrides the imported one; either way the final name
            // goes back to the caller through the ref parameter.
            if (instancename != "")
                inst.Name = instancename;
            instancename = inst.Name;
            return true;

        }
    }

}
