/*
 * Static registry of named buffer-rendering plugins, shared by all callers.
 */
using System;
using System.Collections.Generic;

using SlimDX;
using VConfigData.DXUtils;

namespace VConfigData.Render
{
    public class PluginManager
    {
        protected static Dictionary<string, IRenderScriptPlugin> bufferRenderers =new Dictionary<string,IRenderScriptPlugin>();

        /// <summary>
        /// The first plugin registered under a name stays; later registrations with that name are
        /// ignored.
        /// </summary>
        public static void RegisterBufferRenderer(string name, IRenderScriptPlugin plugin)
        {
            if (IsPluginAvailable(name) == false)
                bufferRenderers.Add(name, plugin);
        }

        public static bool IsPluginAvailable(string name)
        {
            return bufferRenderers.ContainsKey(name);
        }
        /// <summary>
        /// Returns null for an unknown name; a null parameter dictionary is replaced by an empty
        /// one, so plugins never receive null from here.
        /// </summary>
        public static Target GetBuffer(string name,
            Target depth, Target normals,
            Matrix view,Matrix projection,
            Dictionary<string, Object> parameters)
        {
            if (parameters == null)
                parameters = new Dictionary<string, object>();

            if (IsPluginAvailable(name))
                return bufferRenderers[name].GetBuffer(depth, normals, view, projection, parameters);
            return null;
        }

        
    }
}
