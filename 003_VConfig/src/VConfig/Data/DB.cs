/*
 * Static hub for the application's global state: the current Model and scenes, render flags and
 * the Direct3D device, default materials, UI handles, timing and a set of model lifecycle events.
 * ResetModel drives the lifecycle: it disposes the old model, installs a new one through SetModel,
 * clears plugins, wires DB_ModelLoaded exactly once and raises NewModel through OnNewModel. Other
 * code reads the members directly and calls the On* methods, which fire the matching event with
 * the model, or null, as sender.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SlimDX;
using SlimDX.Direct3D11;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using System.Text;
using VConfigData.DXUtils;
using static VConfigData.DXUtils.FFHelpers;
using VConfigData.DXUtils.Lighting;
using System.Globalization;
using VConfig.Graphics3D;
using VConfigData.Render;
using Calbedex.Managers;

namespace VConfig.Data
{
    public class DB
    {
        /// <summary>
        /// Fixed en-US number format with user overrides ignored, so numbers written or parsed with
        /// it use a dot as the decimal separator whatever the machine's culture.
        /// </summary>
        public static System.Globalization.NumberFormatInfo nfi = new System.Globalization.CultureInfo("en-US", false).NumberFormat;
        /// <summary>
        /// Built once, when the class is first used, with the build date from
        /// Tools.RetrieveLinkerTimestamp formatted as year.month.day.
        /// </summary>
        public static String version = "Calbedex Config Version 4.2.0x - " + Tools.RetrieveLinkerTimestamp().ToString("yyyy.MM.dd");
        public static bool use_simple_materials = false;
        public static SceneManager scenemanager = new SceneManager();
        public static bool UserInputTextChange = false;
        protected static bool _render = true;
        public static string TempDir
        {
            get
            {
                // One folder per options file. The path's hash is cast to uint, so a negative hash
                // such as -1 gives 4294967295 rather than a minus sign. The trailing backslash
                // lets callers such as Log append a file name directly.
                return Path.GetTempPath() + "CalbedexConfig_" + ((uint)Options.OptionsFilePath.GetHashCode()).ToString() + "\\";
            }
        }
        protected static bool _keeprendering = true;
        public static bool Render
        {
            get
            {
                return _render;
            }
            set
            {
                _render = value;
            }
        }
        public static bool KeepRendering
        {
            get
            {
                return _keeprendering;
            }
            set
            {
                _keeprendering = value;
            }
        }
        /// <summary>
        /// Suspend and resume only flip a flag and do not nest: one ResumeRendering turns rendering
        /// back on however many suspends came before.
        /// </summary>
        public static void SuspendRendering()
        {
            Render = false;
        }
        public static void ResumeRendering()
        {
            Render = true;
        }
        public static bool Exit = false;

        public static ArrayList render_icons = new ArrayList();

        /// <summary>
        /// Set only through SetModel; ResetModel disposes the previous value before replacing it.
        /// </summary>
        private static Model _model = null;
        public static Model model
        {
            get
            {
                return _model;
            }
        }

        public enum eRunMode { REGULAR, WEBSERVER }


        public static ISceneRenderer CurrentSceneRender;

        public static Scene CurrentScene { get { return scenemanager.CurrentScene; } }
        public static ItemClass CurrentClassScene { get { return scenemanager.CurrentClassScene; } }

        public static object CurrentHit = null;
        public static object CurrentSubHit = null;
        public static object CurrentSubHitOver = null;

        public static Calbedex.Interfaces.IFormsControl3DListener Current3dListener;

        private static double _current_time = 0.0;
        public static double current_time
        {
            get
            {
                return _current_time;
            }
        }

        public static void UpdateTime()
        {
            // current_time changes only here or in ForceTime, so readers see the same value until
            // the next call.
            _current_time = DXUtil.Timer(DirectXTimer.GetAbsoluteTime);
        }

        public static void ForceTime(double time)
        {
            _current_time = time;
        }

        public static float BIG = 10000000000.0f;

        public static ImageList imgListVars = null;
        public static ImageList imgList = null;
        public static ImageList imgList2 = null;

        public static MainMenu main_menu = null;
        public static MainMenu editor_main_menu = null;
        public static Control main_control = null;
        public static Form frm_main_form = null;
        public static IMessageForm message_form = null;
        public static bool Loading = false;
        public static bool ShuttingDown = false;



        public delegate void DWGLineSaver(List<Vector3> linelist, float scale, string viewname, Form parent);

        /// <summary>
        /// Int64.MinValue keeps ViewPointChanged false until a change time is stored.
        /// </summary>
        public static long LastViewPointChange = Int64.MinValue;

        public static DWGLineSaver SaveDWGLines = null;
        public static bool IsSaving = false;

        public static eRunMode CurrentRunMode = eRunMode.REGULAR;

        protected DB()
        {
        }

        // For drawing
        protected static RenderManager _rendermanager = null;
        private static SlimDX.Direct3D11.Device _device = null;

        public static SceneRenderer SceneRenderer
        {
            get
            {
                return SceneRenderer.Instance;
            }
        }

        public static IMainForm main_form
        {
            get
            {
                return frm_main_form as IMainForm;
            }
            set
            {
                frm_main_form = value as Form;
            }
        }

        public static bool AllowUI
        {
            get
            {
                return (CurrentRunMode == eRunMode.REGULAR);
            }
        }

        public static bool ViewPointChanged
        {
            get
            {
                // DateTime ticks are 100 ns, so 2,000,000 ticks is 0.2 s; Abs lets a stamp just
                // ahead of now count as recent too.
                return (Math.Abs(DateTime.Now.Ticks - LastViewPointChange) < 2000000);
            }
        }

        protected static Mode _mode = Mode.Select;
        public static Mode mode
        {
            get { return _mode; }
            set { _mode = value; }
        }

        public static RenderManager rendermanager
        {
            get
            {
                // Created on first read and reused afterwards.
                if (_rendermanager == null)
                {
                    _rendermanager = new RenderManager();
                }
                return _rendermanager;

            }
        }

        protected static bool matdef_set = false;
        protected static Material matdef = new Material();
        public static Material MaterialDefault
        {
            get
            {
                // Defaults are filled in only on the first read, and only if no value was set. The
                // setter marks the material as set, so an assigned material is never overwritten.
                // FromArgb(int) with 0x202020 yields grey 32,32,32 with alpha 0.
                if (!matdef_set)
                {
                    matdef.Diffuse = Color.LightGray;
                    matdef.Ambient = Color.FromArgb(0x202020);
                    matdef.Specular = Color.FromArgb(0x202020);
                    matdef.Power = 100.0f;
                    matdef_set = true;
                }
                return matdef;
            }
            set
            {
                matdef = value;
                matdef_set = true;
            }
        }
        public static bool ClearRenderTarget = true;
        public static Color? OverrideClearColor = null;

        protected static bool matsel_set = false;
        protected static Material matsel = new Material();
        public static Material MaterialSelected
        {
            get
            {
                // Same lazy pattern as MaterialDefault; DB_ModelLoaded copies this material into
                // ItemMaterial.default_selected each time a model is loaded.
                if (!matsel_set)
                {
                    matsel.Diffuse = Color.FromArgb(165, 0, 0);
                    matsel.Ambient = Color.FromArgb(32, 32, 32);
                    matsel.Specular = Color.Black;
                    matsel.Power = 1.0f;
                    matsel_set = true;
                }
                return matsel;
            }
            set
            {
                matsel = value;
                matsel_set = true;
            }
        }

        public static Color WireColor = Color.OrangeRed;
        public static Color ClearColor = Color.FromArgb(0, 229, 229, 229);
        public static Color HeadlightColor = Color.FromArgb(0, 255, 255, 255);

        public static bool HeadLightPointLight = false;

        public static SlimDX.Direct3D11.Device device
        {
            get
            {
                return _device;
            }
            set
            {
                _device = value;
            }
        }
        public static event System.EventHandler Tick;
        public static bool render_labels = true;

        public static event System.EventHandler NewModel;
        public static event System.EventHandler ApplicationStarted;

        private static bool _isLoading;
        public static bool isLoading
        {
            get {return _isLoading;}
        }

        public static void UpdateMode()
        {
            // Requires a model to be set, since both branches read model.version; test_is_online
            // chooses between the online and offline text.
            if (test_is_online)
            {
                onlinemode = " (Online, " + model.version + ")";
                mode_short = " (Online)";
            }
            else
            {
                onlinemode = " (Offline, " + model.version + ")";
                mode_short = " (Offline)";
            }
        }

        public static string onlinemode = "";
        public static string mode_short = "";

        public static void OnBeginLoad()
        {
            // Only OnBeginLoad and OnEndLoad change isLoading; it is separate from the public
            // Loading field.
            _isLoading = true;
        }

        public static void OnEndLoad()
        {
            _isLoading = false;
        }

        public static void OnApplicationStarted()
        {
            if (ApplicationStarted != null)
            {
                ApplicationStarted(null, new System.EventArgs());
            }
        }

        public static void OnTick()
        {
            if (Tick != null)
            {
                Tick(null, new System.EventArgs());
            }
        }
        public static bool stop_rendering = false;

        public static bool test_is_online = true;
        public static Calbedex.Managers.PluginManager plugin_manager = new Calbedex.Managers.PluginManager();

        public static void ResetModel()
        {
            if (_model != null)
            {
                // The GUI is cleared only when an old model exists, and it is cleared before that
                // model is disposed.
                main_form.ClearGUI();
				_model.Dispose();
            }

            SetModel(new Model());

            ItemClass.CreateBaseClass();

            foreach (PluginClass plugin in plugin_manager.class_plugins)
            {
                plugin.Clear();
            }

            // Removing before adding keeps exactly one DB_ModelLoaded subscription however often
            // ResetModel runs; removing a handler that is not attached does nothing.
            ModelLoaded -= DB_ModelLoaded;
            ModelLoaded += DB_ModelLoaded;

            // OnNewModel runs last, against the newly set model.
            OnNewModel();
        }

        public static List<InstanceBase> GetItemElementChildren(ItemElement ie)
        {
            return GetInstanceBaseChildren(ie.scene_root);
        }

        /// <summary>
        /// Depth-first with the root first: a root with children A (which has child A1) and B
        /// yields root, A, A1, B. Recursion depth follows the depth of the tree.
        /// </summary>
        public static List<InstanceBase> GetInstanceBaseChildren(InstanceBase ib)
        {
            List<InstanceBase> list = new List<InstanceBase>();
            list.Add(ib);
            foreach (InstanceBase ib2 in ib.Children)
            {
                list.AddRange(GetInstanceBaseChildren(ib2));
            }
            return list;
        }

        protected static void OnNewModel()
        {
            // Every InstanceNode in every element tree of the current model has its mesh disposed.
            // The texture, target and effect managers are then cleared before NewModel fires with
            // the model as sender.
            List<InstanceBase> all_ibs = new List<InstanceBase>();
            List<ItemElement> elements = model.GetElements();
            foreach (ItemElement ie in elements)
            {
                all_ibs.AddRange(GetItemElementChildren(ie));
            }
            foreach (InstanceBase ib in all_ibs)
            {
                if (ib is InstanceNode)
                {
                    InstanceNode i = (InstanceNode)ib;
                    i.geometry.DisposeMesh();
                }
            }
            TextureManager.Cleanup(0);
            TargetManager.Cleanup(0);
            FXManager.ClearAll();

            if (NewModel != null)
            {
                NewModel(_model, new System.EventArgs());
            }
        }
        public static event System.EventHandler ModelLoaded;
        /// <summary>
        /// ModelLoaded, ModelReady, ModelSaved and ShutDown are raised only through these methods;
        /// nothing in DB calls them itself.
        /// </summary>
        public static void OnModelLoaded(Model model)
        {

            if (ModelLoaded != null)
            {
                ModelLoaded(model, new System.EventArgs());
            }

        }
        public static event System.EventHandler ModelReady;
        public static void OnModelReady(Model model)
        {

            if (ModelReady != null)
            {
                ModelReady(model, new System.EventArgs());
            }

        }
        public static event System.EventHandler ModelSaved;
        public static void OnModelSaved(Model model)
        {
            if (ModelSaved != null)
            {
                ModelSaved(model, new System.EventArgs());
            }
        }
        public static event System.EventHandler ShutDown;
        public static void OnShutDown()
        {
            if (ShutDown != null)
            {
                ShutDown(null, new System.EventArgs());
            }
        }

        /// <summary>
        /// Replaces the model without disposing the old one and clears every class plugin;
        /// ResetModel calls it and then clears the plugins once more.
        /// </summary>
        public static void SetModel(Model m)
        {
            _model = m;
            foreach (PluginClass plugin in plugin_manager.class_plugins)
            {
                plugin.Clear();
            }
        }

        public static void Log(string text)
        {
            // Opens the file in append mode with UTF-16 encoding on each call. The temp folder is
            // not created here, and StreamWriter throws if it is missing.
            StreamWriter sw = new StreamWriter(DB.TempDir + "VConfig_log.txt", true, Encoding.Unicode);
            sw.WriteLine("[" + DateTime.Now.ToString() + "]\n" + text + "\n");
            sw.Close();
        }

        /// <summary>
        /// Attached by ResetModel; each load prepares every class plugin and refreshes the default
        /// selected material from MaterialSelected.
        /// </summary>
        private static void DB_ModelLoaded(object sender, System.EventArgs e)
        {
            foreach (PluginClass plugin in plugin_manager.class_plugins)
            {
                plugin.PreparePlugin();
            }

            ItemMaterial.default_selected.SetFromFFMaterial(MaterialSelected);
        }
    }
}
