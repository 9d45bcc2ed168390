/*
 * Finds plugin types by reflection in the DLLs in the application's startup folder and creates one
 * instance of each with its parameterless constructor. Each instance goes into a public list that
 * matches its kind. ItemClass subclasses are recorded as types only. LoadPlugins handles the files
 * in sorted path order, passes each file name to a status callback and ignores failures per file
 * and per type. It then raises the static PluginsLoaded event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Calbedex.Managers
{
    using System.Collections;
    using VConfigData.Graphics2D;
    using VConfig.Data;

    public class PluginManager
    {
        #region Plugin list

        /// <summary>
        /// Filled by LoadPlugin, which appends one instance for each matching type without checking
        /// for types already present.
        /// </summary>
        public List<PluginClass> class_plugins = new List<PluginClass>();
        public List<PluginUtility> plugin_utilities = new List<PluginUtility>();
        public List<PluginRender> plugin_renders = new List<PluginRender>();
        public List<PluginSceneGraphLoader> plugin_loaders = new List<PluginSceneGraphLoader>();
        public List<PluginGeometry2DLoader> plugin_loaders2d = new List<PluginGeometry2DLoader>();
        public List<PluginWebServer> plugin_webservers = new List<PluginWebServer>();

        #endregion

        #region Constructor/Destructor

        public PluginManager()
        {
        }

        #endregion

        #region Events

        /// <summary>
        /// Static, so it is shared by every PluginManager. It is raised with a null sender.
        /// </summary>
        public static event EventHandler PluginsLoaded;
        public static void OnPluginsLoaded()
        {
            if (PluginsLoaded != null) PluginsLoaded(null, new EventArgs());
        }

        #endregion

        #region Control methods

        /// <summary>
        /// Calls Clear on each class plugin and then empties that list. The other plugin lists and
        /// _ItemClassTypes are left as they are.
        /// </summary>
        public void ClearPlugins()
        {
            foreach (PluginClass pc in this.class_plugins)
            {
                pc.Clear();
            }

            class_plugins.Clear();
        }

        public delegate void StringDelegate(string status);

        /// <summary>
        /// statusupdate is called inside the try block. A null delegate therefore throws for every
        /// file and nothing loads, but PluginsLoaded still fires.
        /// </summary>
        public void LoadPlugins(StringDelegate statusupdate)
        {
            List<string> filelist = new List<string>();
            filelist.AddRange(Directory.GetFiles(Application.StartupPath, "*.dll"));
            // Sorting by path makes the load order, and so the order within each list, the same
            // from run to run.
            filelist.Sort(delegate(string a, string b)
                              { return a.CompareTo(b); }
            );

            foreach (string file in filelist)
            {
                string fname = Path.GetFileNameWithoutExtension(file);

                // A file that is not a loadable assembly, or whose GetTypes call throws, is
                // skipped silently and the loop moves on.
                try
                {
                    statusupdate(fname);

                    Assembly asm = Assembly.LoadFile(file);
                    LoadPlugin(asm);
                }
                catch (Exception)
                {
                }
            }

            // Raised once after all files, whether or not any of them failed.
            OnPluginsLoaded();
        }

        /// <summary>
        /// Starts with ItemClass itself. LoadPlugin appends each subclass it finds.
        /// </summary>
        public ArrayList _ItemClassTypes = new ArrayList(new Type[] { typeof(ItemClass) });

        /// <summary>
        /// Builds a new array on every read, so changing the array does not affect _ItemClassTypes.
        /// </summary>
        public Type[] ItemClassTypes
        {
            get { return (Type[])_ItemClassTypes.ToArray(typeof(Type)); }
        }

        /// <summary>
        /// GetTypes sits outside the per-type try block, so a failure there reaches the caller. The
        /// types are sorted by FullName, and each type lands in the first category it matches, so
        /// it enters at most one list. PluginClass, PluginUtility and ItemClass are matched with
        /// IsSubclassOf, which excludes the base type itself. The other kinds are matched with
        /// IsAssignableFrom, with interfaces and abstract types filtered out.
        /// </summary>
        public void LoadPlugin(Assembly asm)
        {
            Type[] Types = asm.GetTypes();

            List<Type> TypesList = new List<Type>();
            TypesList.AddRange(Types);
            TypesList.Sort(delegate(Type a, Type b)
                               { return a.FullName.CompareTo(b.FullName); }
            );

            Types = TypesList.ToArray();

            foreach (Type T in Types)
            {
                try
                {
                    if (T.IsSubclassOf(typeof(PluginClass)))
                    {
                        // A type with no parameterless constructor gives a null ci, and the call
                        // below then throws. The catch skips that type.
                        ConstructorInfo ci =
                                T.GetConstructor(new Type[] { });

                        Object o = ci.Invoke(new Object[] { });

                        class_plugins.Add((PluginClass)o);
                    }
                    else if (T.IsSubclassOf(typeof(PluginUtility)))
                    {
                        ConstructorInfo ci =
                                T.GetConstructor(new Type[] { });

                        Object o = ci.Invoke(new Object[] { });

                        plugin_utilities.Add((PluginUtility)o);
                    }
                    else if (typeof(PluginRender).IsAssignableFrom(T) && !T.IsInterface && !T.IsAbstract)
                    {
                        ConstructorInfo ci =
                                T.GetConstructor(new Type[] { });

                        Object o = ci.Invoke(new Object[] { });

                        plugin_renders.Add((PluginRender)o);
                    }
                    else if (typeof(PluginSceneGraphLoader).IsAssignableFrom(T) && !T.IsInterface && !T.IsAbstract)
                    {
                        ConstructorInfo ci =
                                T.GetConstructor(new Type[] { });

                        Object o = ci.Invoke(new Object[] { });

                        plugin_loaders.Add((PluginSceneGraphLoader)o);
                    }
                    else if (typeof(PluginGeometry2DLoader).IsAssignableFrom(T) && !T.IsInterface && !T.IsAbstract)
                    {
                        ConstructorInfo ci =
                                T.GetConstructor(new Type[] { });

                        Object o = ci.Invoke(new Object[] { });

                        plugin_loaders2d.Add((PluginGeometry2DLoader)o);
                    }
                    else if (typeof(PluginWebServer).IsAssignableFrom(T) && !T.IsInterface && !T.IsAbstract)
                    {
                        ConstructorInfo ci =
                                T.GetConstructor(new Type[] { });

                        Object o = ci.Invoke(new Object[] { });

                        plugin_webservers.Add((PluginWebServer)o);
                    }
                    else if (T.IsSubclassOf(typeof(ItemClass)))
                    {
                        // ItemClass subclasses are not instantiated here. Only their Type objects
                        // are collected.
                        _ItemClassTypes.Add(T);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion
    }
}
