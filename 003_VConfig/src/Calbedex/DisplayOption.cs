/*
 * Holds the editor's display settings in a single object registered in Options. The static
 * constructor creates that instance and adds it under optiontag. The static accessors cast it back
 * so other code can read settings without holding an instance; RenderableControlBase.Present, for
 * example, reads MaxFPS and LimitFrameLatency this way. InitializeOptions reads the options XML
 * file early and passes the matching node to Load, and Save writes the same attribute names back.
 * Some properties keep their values on this object, while others forward to shared statics in
 * VConfig.Data.DB, UndoRedo or the Font_ fields, so setting or loading them changes global state
 * directly.
 */
using VConfig.Data;
using System.Xml;
using System.Drawing;
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;
using static VConfigData.DXUtils.FFHelpers;



namespace Calbedex
{
   //26 aug 09 - moved general display settings here
   public class DisplayOption : IOptionValue
    {
        /// <summary>
        /// Key under which the instance is registered in Options, and the Name attribute value that
        /// InitializeOptions searches for in the options file.
        /// </summary>
        public const string optiontag = "DisplayOptions";

           /// <summary>
           /// Backing fields for the settings kept on this instance; Load overwrites them from the
           /// options node and Save writes them out.
           /// </summary>
           private bool m_use_antialiasing;
           private int _D3DAdapter = 0;
           /// <summary>
           /// These initializers hold only until Load runs on a node. Load then uses its own values
           /// for missing attributes: 1.0 near, 10000 far, 1.0 transition time and 1.0 zoom.
           /// </summary>
           private float m_near_plane_distance  = 1.0f;
           private float m_far_plane_distance = 20000.0f;
           private float m_viewpointtranstiontime = 1.0f;
           private float m_viewpointtranstionzoom = 0.1f;
           private string m_viewpointbuttonasset = "";
           /// <summary>
           /// 0x40FFFFFF read as ARGB is white with alpha 0x40 (64 of 255), so button text stays
           /// faint unless the options file sets ViewPointButtonTextColor.
           /// </summary>
           private Color m_viewpointbuttontextcolor = Color.FromArgb(0x40FFFFFF);
           [Description("Limit the maximum allowed frame rate")]
           private float m_max_fps;
           [Description("Limit the command buffer to 1 frame")]
           private bool m_LimitFrameLatency;
           /// <summary>
           /// Window size in pixels; stays zero until Load finds WindowWidth or WindowHeight
           /// attributes.
           /// </summary>
           int _windowwidth;
           int _windowheight;
           bool _panelsize = false;
           bool _showlefttoolbar = true;
           bool _autoworklevel;
           bool _windowstouch = true;

           /// <summary>
           /// Returns whatever Options holds under optiontag. Calling any static member runs the
           /// static constructor first, so the entry it registers is in place before this lookup.
           /// </summary>
           public static DisplayOption GetInstance()
           {
               return ((DisplayOption)Options.GetValue(optiontag));
           }
           //record the option in the manager (so we can use it statically)
           static DisplayOption()
           {
               // Runs once, before the first static member access or instance creation, and
               // registers a default instance that every static accessor below then reads.
               DisplayOption opt = new DisplayOption();
               Option op = new Option();
               op.Name = DisplayOption.optiontag;
               op.Value = opt;
               Options.AddOption(op);
           }

           //26 mar 9 - load the options imemdiately - to make early window sizes work (not the best since it's done even when the window it not needed)
           public static void InitializeOptions()
           {
               // With no file, the field initializers and the current shared statics stay in
               // effect.
               if (File.Exists(Options.OptionsFilePath) == false) return;
               // A malformed file makes XmlDocument.Load throw, and nothing here catches it.
               XmlDocument document = new XmlDocument();
               document.Load(Options.OptionsFilePath);
               // The XPath takes the first Option element anywhere in the document whose Name is
               // optiontag; with no match SelectSingleNode returns null, and Load then changes
               // nothing.
               XmlNode node = document.SelectSingleNode("//Option[@Name=\"" + DisplayOption.optiontag + "\"]");
               ((DisplayOption)Options.GetValue(DisplayOption.optiontag)).Load(node);
           }

        /// <summary>
        /// Each static shortcut like this re-reads the registered instance on every call, so
        /// changes made through the instance are seen on the next read.
        /// </summary>
        public static bool AntiAliasing
        {
            get {
                return ((DisplayOption)Options.GetValue(optiontag)).UseAntiAliasing;
            }
        }

        
      
        [Description(@"Effective at restart. Smooth out jagged edges if possible")]
        public bool UseAntiAliasing { get { return m_use_antialiasing; } set { m_use_antialiasing = value; } }
        [Description(@"Effective at restart. Choose the graphics adapter (0=default, -1 brings up options)")]
        public int D3DAdapter { get { return _D3DAdapter; } set { _D3DAdapter = value; } }
        /// <summary>
        /// Called by Present on every frame, so a new value takes effect from the next frame.
        /// </summary>
        public static float GetMaxFPS()
        {
            return ((DisplayOption)Options.GetValue(optiontag)).MaxFPS;
        }
       
        public float MaxFPS { get { return m_max_fps; } set { m_max_fps = value; } }
        /// <summary>
        /// Read by Present on every frame to decide whether to wait for the previous frame's event
        /// query.
        /// </summary>
        public static bool GetLimitFrameLatency()
        {
            return ((DisplayOption)Options.GetValue(optiontag)).LimitFrameLatency;
        }
        public bool LimitFrameLatency { get { return m_LimitFrameLatency; } set { m_LimitFrameLatency = value; } }
        public static float NearPlane
        {
            get {
                return ((DisplayOption)Options.GetValue(optiontag)).NearPlaneDistance;
            }
        }
        public static float FarPlane
        {
            get
            {
                return ((DisplayOption)Options.GetValue(optiontag)).FarPlaneDistance;
            }
        }
        [Category("View points")]
        [Description("Effective at new scene. The near plane cut distance")]
        public float NearPlaneDistance { get { return m_near_plane_distance; } set { m_near_plane_distance = value; } }
        [Category("View points")]
        [Description("Effective at new scene. The far plane cut distance")]
        public float FarPlaneDistance { get { return m_far_plane_distance; } set { m_far_plane_distance = value; } }

        public static float ViewPointTransition
        {
            get
            {
                return ((DisplayOption)Options.GetValue(optiontag)).ViewPointTransitionTime;
            }
        }


        [Category("View points")]
        [Description("The time to do smooth transitions between view points")]
        public float ViewPointTransitionTime { get { return m_viewpointtranstiontime; } set { m_viewpointtranstiontime = value; } }

        public static float ViewPointTransitionZoomScale
        {
            get
            {
                return ((DisplayOption)Options.GetValue(optiontag)).ViewPointTransitionZoom;
            }
        }

        [Category("View points")]
        [Description("How much the view zooms out during transitions")]
        public float ViewPointTransitionZoom { get { return m_viewpointtranstionzoom; } set { m_viewpointtranstionzoom = value; } }
        [Category("View points")]
        [Description("The Image asset name used for buttons in fullscreen mode")]
        public string ViewPointButtonAsset { get { return m_viewpointbuttonasset; } set { m_viewpointbuttonasset = value; } }
        [Category("View points")]
        [Description("The Color (incl alpha) for the text on view point buttons")]
        public Color ViewPointButtonTextColor { get { return m_viewpointbuttontextcolor; } set { m_viewpointbuttontextcolor = value; } }

        /// <summary>
        /// Reads and writes the shared DB field directly, so a change applies everywhere at once;
        /// Load and Save do not include this setting.
        /// </summary>
        [Description("Simple materials are faster and can be used if the system is slow")]
        public bool UseSimpleMaterials
        {
            get
            {
                return VConfig.Data.DB.use_simple_materials;
            }
            set
            {
                VConfig.Data.DB.use_simple_materials = value;
            }
        }

        /// <summary>
        /// Also backed by a shared static, in UndoRedo.
        /// </summary>
        [Description("The maximum number of undo and redo operations the system can hold")]
        public int MaxUndo
        {
            get { return VConfig.Data.UndoRedo.max_undo_count; }
            // Negative values are dropped without notice: setting -5 leaves the current count
            // unchanged, while 0 is accepted.
            set { if (value >= 0) VConfig.Data.UndoRedo.max_undo_count = value; }
        }

        [Category("Window")]
        [Description("The width of the scene editor window")]
        public int WindowWidth { get { return _windowwidth; } set { _windowwidth = value; } }
        [Category("Window")]
        [Description("The width of the scene editor window")]
        public int WindowHeight { get { return _windowheight; } set { _windowheight = value; } }

        [Category("Window")]
        [Description("Should the width/height determine the 3d panel size")]
        public bool PanelSize { get { return _panelsize; } set { _panelsize = value; } }

        [Category("Window")]
        [Description("Show the toolbar to the left")]
        public bool ShowLeftToolBar { get { return _showlefttoolbar; } set { _showlefttoolbar = value; } }


        [Category("Window")]
        [Description("Show the toolbar to the left")]
        public bool AutoWorkLevel { get { return _autoworklevel; } set { _autoworklevel = value; } }

        [Category("Window")]
        [Description("Enable direct support of windows 7 touch capabilities")]
        public bool WindowsTouchSupport { get { return _windowstouch; } set { _windowstouch = value; } }

        //28 aug 09 - colors moved over from renderoption

        [Category("Colors and Materials")]
        [Description("Default Material Ambient Color")]
        public System.Drawing.Color DefaultAmbient
        {
            // Converts between the material's SlimDX Color4 channel and System.Drawing.Color so
            // the value can be edited and saved as one ARGB int.
            get { return VConfig.Data.DB.MaterialDefault.Ambient.ToColor(); }
            set
            {
                // Reads the whole material, changes one channel and assigns the material back
                // through DB, so the other channels keep their current values.
                Material mat = VConfig.Data.DB.MaterialDefault;
                mat.Ambient = new SlimDX.Color4(value);
                VConfig.Data.DB.MaterialDefault = mat;
            }
        }
        [Category("Colors and Materials")]
        [Description("Default Material Diffuse Color")]
        public System.Drawing.Color DefaultDiffuse
        {
            get { return VConfig.Data.DB.MaterialDefault.Diffuse.ToColor(); }
            set
            {
                Material mat = VConfig.Data.DB.MaterialDefault;
                mat.Diffuse = new SlimDX.Color4(value);
                VConfig.Data.DB.MaterialDefault = mat;
            }
        }
        [Category("Colors and Materials")]
        [Description("Selected Material Ambient Color")]
        public System.Drawing.Color SelectedAmbient
        {
            get { return VConfig.Data.DB.MaterialSelected.Ambient.ToColor(); }
            set
            {
                // Same read, change and assign-back pattern, applied to the selected material.
                Material mat = VConfig.Data.DB.MaterialSelected;
                mat.Ambient = new SlimDX.Color4(value);
                VConfig.Data.DB.MaterialSelected = mat;
            }
        }
        [Category("Colors and Materials")]
        [Description("Selected Material Diffuse Color")]
        public System.Drawing.Color SelectedDiffuse
        {
            get { return VConfig.Data.DB.MaterialSelected.Diffuse.ToColor(); }
            set
            {
                Material mat = VConfig.Data.DB.MaterialSelected;
                mat.Diffuse = new SlimDX.Color4(value);
                VConfig.Data.DB.MaterialSelected = mat;
            }
        }
        [Category("Colors and Materials")]
        [Description("Wire Color")]
        public System.Drawing.Color WireColor { get { return VConfig.Data.DB.WireColor; } set { VConfig.Data.DB.WireColor = value; } }
        [Category("Colors and Materials")]
        [Description("Background Color")]
        public System.Drawing.Color ClearColor { get { return VConfig.Data.DB.ClearColor; } set { VConfig.Data.DB.ClearColor = value; } }
        [Category("Colors and Materials")]
        [Description("Headlight Color")]
        public System.Drawing.Color HeadlightColor { get { return VConfig.Data.DB.HeadlightColor; } set { VConfig.Data.DB.HeadlightColor = value; } }
        [Category("Colors and Materials")]
        [Description("HeadLightPointLight")]
        public bool HeadLightPointLight { get { return VConfig.Data.DB.HeadLightPointLight; } set{ VConfig.Data.DB.HeadLightPointLight=value;} }

        [Category("Fonts")]
        [Description("Scale text according to the viewport")]
        public bool FontViewSized { get { return Font_ViewSized; } set { Font_ViewSized = value; } }

        [Category("Fonts")]
        [Description("Draw the fonts with outline instead of flat")]
        public bool FontOutline { get { return Font_OutlineMode; } set { Font_OutlineMode = value; } }

        [Category("Fonts")]
        [Description("Distance at which the font starts getting smaller")]
        public float FontBeginDecay { get { return Font_BeginDecay; } set { Font_BeginDecay = value; } }

        [Category("Fonts")]
        [Description("Distance at which the font has disappeared")]
        public float FontEndDecay { get { return Font_EndDecay; } set { Font_EndDecay = value; } }

        [Category("Fonts")]
        [Description("Name of the used font")]
        public string FontName { get { return Font_Name; } set { Font_Name = value; } }

        [Category("Fonts")]
        [Description("General size of text")]
        public float FontScale { get { return Font_Scale; } set { Font_Scale = value; } }

        /// <summary>
        /// Static defaults that stay in effect until Load finds the matching attributes: text
        /// starts shrinking at distance 60 and has gone at 120.
        /// </summary>
        public static float Font_BeginDecay = 60;
        public static float Font_EndDecay = 120;
        public static string Font_Name = "Arial";
        public static bool Font_ViewSized = false;
        public static bool Font_OutlineMode = false;
        public static float Font_Scale = 1;

        public static bool AdaptiveDegradation
        {
            get
            {
                // Reads the registered instance, like the other static shortcuts.
                return ((DisplayOption)Options.GetValue(optiontag)).UseAdaptiveDegradation;
            }
        }
        

      
        [Description(@"Effective at restart. Smooth out jagged edges if possible")]
        public bool UseAdaptiveDegradation { get { return m_adaptive_degradation; } set { m_adaptive_degradation = value; } }
        /// <summary>
        /// False until Load finds a UseAdaptiveDegradation attribute.
        /// </summary>
        private bool m_adaptive_degradation;
        //28 mar 09 - option load/save support
        public void Load (XmlNode node)
        {
            // A null node, meaning no matching Option element, leaves every value unchanged. The
            // UndoRedoMaxCount value is applied through MaxUndo, so a negative count in the file
            // is ignored.
            if (node != null)
            {
                // These four are read without an attribute check, so their value when the
                // attribute is missing depends on ToolsIO. Every guarded line below keeps its
                // current value when its attribute is absent.
                m_use_antialiasing = ToolsIO.GetBoolValue (node, "AntiAliasing");
                D3DAdapter = ToolsIO.GetIntValue(node, "D3DAdapter");
                m_max_fps = ToolsIO.GetFloatValue(node, "MaxFPS");
                m_LimitFrameLatency = ToolsIO.GetBoolValue(node, "LimitFrameLatency");
                // The fallbacks used when the attribute is missing replace the field initializers;
                // for example, a node without FarPlaneDistance yields 10000.
                m_near_plane_distance = node.Attributes["NearPlaneDistance"] != null ? ToolsIO.GetFloatValue(node, "NearPlaneDistance") : 1.0f;
                m_far_plane_distance = node.Attributes["FarPlaneDistance"] != null ? ToolsIO.GetFloatValue(node, "FarPlaneDistance") : 10000.0f;
                m_viewpointtranstiontime = node.Attributes["ViewPointTransitionTime"] != null ? ToolsIO.GetFloatValue(node, "ViewPointTransitionTime") : 1.0f;
                m_viewpointtranstionzoom = node.Attributes["ViewPointTransitionZoom"] != null ? ToolsIO.GetFloatValue(node, "ViewPointTransitionZoom") : 1.0f;

                if (node.Attributes["ViewPointButtonAsset"] != null)
                    this.ViewPointButtonAsset = ToolsIO.GetStringValue(node, "ViewPointButtonAsset"); 
                // Colors are stored as the signed int from Color.ToArgb, which Color.FromArgb(int)
                // turns back into the same color; opaque white, for example, is stored as -1.
                if (node.Attributes["ViewPointButtonTextColor"] != null)
                    this.ViewPointButtonTextColor = Color.FromArgb((ToolsIO.GetIntValue(node, "ViewPointButtonTextColor")));            
               
                //lame - not the right object for it but for ease of use
                if (node.Attributes["UndoRedoMaxCount"] != null) MaxUndo = ToolsIO.GetIntValue(node, "UndoRedoMaxCount");

                // These setters write into DB and the static Font_ fields, so loading a node
                // changes shared render and font state, not only this object.
                if (node.Attributes["Default_Ambient"] != null) DefaultAmbient = Color.FromArgb(ToolsIO.GetIntValue(node, "Default_Ambient"));
                if (node.Attributes["Default_Diffuse"] != null) DefaultDiffuse = Color.FromArgb(ToolsIO.GetIntValue(node, "Default_Diffuse"));
                if (node.Attributes["Selected_Ambient"] != null) SelectedAmbient = Color.FromArgb(ToolsIO.GetIntValue(node, "Selected_Ambient"));
                if (node.Attributes["Selected_Diffuse"] != null) SelectedDiffuse = Color.FromArgb(ToolsIO.GetIntValue(node, "Selected_Diffuse"));
                if (node.Attributes["Wire_Color"] != null) WireColor = Color.FromArgb(ToolsIO.GetIntValue(node, "Wire_Color"));
                if (node.Attributes["Clear_Color"] != null) ClearColor = Color.FromArgb(ToolsIO.GetIntValue(node, "Clear_Color"));
                if (node.Attributes["Headlight_Color"] != null) HeadlightColor = Color.FromArgb(ToolsIO.GetIntValue(node, "Headlight_Color"));
                if (node.Attributes["Headlight_PointLight"] != null) HeadLightPointLight = ToolsIO.GetBoolValue(node, "Headlight_PointLight");
                if (node.Attributes["FontBeginDecay"] != null) FontBeginDecay = ToolsIO.GetFloatValue(node, "FontBeginDecay");
                if (node.Attributes["FontEndDecay"] != null) FontEndDecay = ToolsIO.GetFloatValue(node, "FontEndDecay");
                if (node.Attributes["FontName"] != null) FontName = ToolsIO.GetStringValue(node, "FontName");
                if (node.Attributes["FontOutline"] != null) FontOutline = ToolsIO.GetBoolValue(node, "FontOutline");
                if (node.Attributes["FontViewSized"] != null) FontViewSized = ToolsIO.GetBoolValue(node, "FontViewSized");
                if (node.Attributes["FontScale"] != null) FontScale = ToolsIO.GetFloatValue(node, "FontScale");
                // Window size is only assigned when present, so a file without it leaves the
                // current width and height (zero by default).
                if (node.Attributes["WindowWidth"] != null) WindowWidth = ToolsIO.GetIntValue(node, "WindowWidth");
                if (node.Attributes["WindowHeight"] != null) WindowHeight = ToolsIO.GetIntValue(node, "WindowHeight");
                if (node.Attributes["PanelSize"] != null) PanelSize = ToolsIO.GetBoolValue(node, "PanelSize");

                if (node.Attributes["ShowLeftToolBar"] != null) ShowLeftToolBar = ToolsIO.GetBoolValue(node, "ShowLeftToolBar");
                if (node.Attributes["AutoWorkLevel"] != null) AutoWorkLevel = ToolsIO.GetBoolValue(node, "AutoWorkLevel");
                
                if (node.Attributes["WindowsTouchSupport"] != null) WindowsTouchSupport = ToolsIO.GetBoolValue(node, "WindowsTouchSupport");
                
                if (node.Attributes["UseAdaptiveDegradation"] != null) UseAdaptiveDegradation = ToolsIO.GetBoolValue(node, "UseAdaptiveDegradation");
                

            }
        }
        /// <summary>
        /// Writes only attributes onto the element the writer currently has open, so the caller
        /// must start that element before calling and end it afterwards. Every attribute Load
        /// checks for is written, so a saved node reloads without using any fallback.
        /// </summary>
        public void Save(XmlWriter writer)
        {
            // Booleans are written with ToString, giving "True" or "False"; ints and ARGB colors
            // use the default ToString; floats are formatted with DB.nfi, matching how ToolsIO
            // reads them back.
            writer.WriteAttributeString("AntiAliasing", m_use_antialiasing.ToString());
            writer.WriteAttributeString("D3DAdapter", D3DAdapter.ToString());
            writer.WriteAttributeString("MaxFPS", m_max_fps.ToString(DB.nfi));
            writer.WriteAttributeString("LimitFrameLatency", m_LimitFrameLatency.ToString());
            writer.WriteAttributeString("NearPlaneDistance", m_near_plane_distance.ToString(DB.nfi));
            writer.WriteAttributeString("FarPlaneDistance", m_far_plane_distance.ToString(DB.nfi));
            writer.WriteAttributeString("ViewPointTransitionTime", m_viewpointtranstiontime.ToString(DB.nfi));
            writer.WriteAttributeString("ViewPointTransitionZoom", m_viewpointtranstionzoom.ToString(DB.nfi));
            writer.WriteAttributeString("ViewPointButtonAsset", this.ViewPointButtonAsset);
            writer.WriteAttributeString("ViewPointButtonTextColor", this.ViewPointButtonTextColor.ToArgb().ToString());
           
          

            // Written from the shared UndoRedo count, so the saved value is the global setting at
            // the time of saving.
            writer.WriteAttributeString("UndoRedoMaxCount", MaxUndo.ToString());
 
            // Colors are written as ToArgb ints, the same form Load passes to Color.FromArgb.
            writer.WriteAttributeString("Default_Ambient", DefaultAmbient.ToArgb().ToString());
            writer.WriteAttributeString("Default_Diffuse", DefaultDiffuse.ToArgb().ToString());
            writer.WriteAttributeString("Selected_Ambient", SelectedAmbient.ToArgb().ToString());
            writer.WriteAttributeString("Selected_Diffuse", SelectedDiffuse.ToArgb().ToString());
            writer.WriteAttributeString("Wire_Color", WireColor.ToArgb().ToString());
            writer.WriteAttributeString("Clear_Color", ClearColor.ToArgb().ToString());
            writer.WriteAttributeString("Headlight_Color", HeadlightColor.ToArgb().ToString());
            writer.WriteAttributeString("Headlight_PointLight", HeadLightPointLight.ToString());
            writer.WriteAttributeString("FontBeginDecay", FontBeginDecay.ToString(DB.nfi));
            writer.WriteAttributeString("FontEndDecay", FontEndDecay.ToString(DB.nfi));
            // Font values come from the static Font_ fields, so the saved values are the shared
            // ones.
            writer.WriteAttributeString("FontName", FontName);
            writer.WriteAttributeString("FontOutline", FontOutline.ToString());
            writer.WriteAttributeString("FontViewSized", FontViewSized.ToString());
            writer.WriteAttributeString("FontScale", FontScale.ToString(DB.nfi));
            writer.WriteAttributeString("WindowWidth", WindowWidth.ToString());
            writer.WriteAttributeString("WindowHeight", WindowHeight.ToString());
            writer.WriteAttributeString("PanelSize", PanelSize.ToString());
            
            
            writer.WriteAttributeString("ShowLeftToolBar", ShowLeftToolBar.ToString());
            writer.WriteAttributeString("AutoWorkLevel", AutoWorkLevel.ToString());
            // Touch, toolbar and work-level flags are saved as True/False strings.
            writer.WriteAttributeString("WindowsTouchSupport", WindowsTouchSupport.ToString());

            writer.WriteAttributeString("UseAdaptiveDegradation", UseAdaptiveDegradation.ToString());



        }
    }
}
