/*
 * Abstract base for loaders that turn a scene-graph file or stream into an InstanceBase root node.
 * Each loader declares the file extensions it handles and whether it may run on several threads,
 * and FormatSupported checks an extension against that list.
 */
using System;
using System.Collections.Generic;
using VConfig.Graphics3D;
using System.IO;

namespace VConfig.Data
{
    public abstract class PluginSceneGraphLoader
    {
        public abstract string[] SupportedFormats
        {
            get;
        }
        
        public virtual bool ThreadSafe
        {
            get
            {
                // Defaults to false, so a loader must override this to declare itself thread safe.
                return false;
            }
        }

        public abstract bool LoadFromFile(string filename, out InstanceBase rootnode, bool add_materials_to_model, Dictionary<string, string[]> arguments = null, Dictionary<string, string> filename_mapping = null);

        public abstract bool LoadFromStream(StreamReader sr, out InstanceBase rootnode, Dictionary<string, string[]> arguments = null);

        public abstract List<string> GetDependencies(string filename);
        public bool FormatSupported(String extension)
        {
            foreach (String e in SupportedFormats)
            {
                // Plain string equality, so the match is exact and case-sensitive: "OBJ" does not
                // match "obj".
                if (e == extension)
                {
                    return true;
                }
            }
            return false;
        }
       
    }
}
