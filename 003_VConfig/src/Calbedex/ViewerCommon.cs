/*
 * A lazily created singleton that, the first time Instance is read, builds the Direct3D 11 device
 * through InitilizeGraphics, stores it in DB.device and clears the immediate context state.
 * Drawing flows from DrawElementInstance, which composes the element transform into
 * DB.SceneRenderer.World and culls by bounding sphere, into DrawNode, which recurses through the
 * instance tree pushing and popping world matrices, and DrawInstanceNode, which draws each mesh
 * with a material chosen by selection state. It also keeps cursors loaded from embedded resources,
 * a pending cursor applied by CommitCursor, and a pick-ray helper.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Xml.Serialization;


using VConfig.ModelUtil;

using SlimDX;
using SlimDX.Direct3D9;

using VConfig.Data;
using VConfig.Graphics3D;
using VConfig.Gui;

using VConfig.Content;
using VConfigData;
using VConfigData.DXUtils;


namespace Calbedex
{
    public class ViewerCommon
    {
        /// <summary>
        /// Order matters: DB.device must be assigned before SetDefaultState reads it. The
        /// constructor is protected and is run by the Nested holder.
        /// </summary>
        protected ViewerCommon()
        {
            DB.device = InitilizeGraphics();
            SetDefaultState();
        } 

        protected void SetDefaultState()
        {
            DB.device.ImmediateContext.ClearState();
        }

        /// <summary>
        /// Empty; calling it through Instance still forces the singleton, and with it the device,
        /// to be created.
        /// </summary>
        public void ForceInit()
        {
        } 
        public delegate void dRenderImplementation(RendererBase.matrixpair matpair);

        /// <summary>
        /// When DeviceHelper reports the device not ready, the delegate is not called and the frame
        /// is skipped without notice.
        /// </summary>
        public void RenderSafe(dRenderImplementation renderimpl, RendererBase.matrixpair matpair)
        {
            if (VConfigData.DXUtils.DeviceHelper.IsDeviceReady())
            {
                renderimpl(matpair);

            }
        }

        #region Renderengine
 

        public SlimDX.Direct3D11.Device InitilizeGraphics()
        {
            // The static default material is copied from DB.MaterialDefault before any device
            // work, so it is set even if device creation later fails.
            def_item_mtrl = new ItemMaterial(false);
            def_item_mtrl.Ambient = DB.MaterialDefault.Ambient.ToColor();
            def_item_mtrl.Diffuse = DB.MaterialDefault.Diffuse.ToColor();
            def_item_mtrl.Specular = DB.MaterialDefault.Specular.ToColor();
            def_item_mtrl.Power = (int)DB.MaterialDefault.Power;

            int iAdapter = 0;

            SlimDX.Direct3D11.Device device = null;
            adapter = null;

            SlimDX.Direct3D11.DeviceCreationFlags device_flags = SlimDX.Direct3D11.DeviceCreationFlags.None;

            try
            {
                var factory = new SlimDX.DXGI.Factory();
                
                DisplayOption.InitializeOptions();

                // The configured adapter index; -1 requests a message box listing every adapter by
                // index, description and supported feature level, after which index 0 is used.
                iAdapter = ((DisplayOption)VConfig.Data.Options.GetValue("DisplayOptions")).D3DAdapter;

                // List adapters if requested
                if (iAdapter == -1)
                {
                    string all_adapters = "Available adapters:\n";

                    for (int i = 0; i < factory.GetAdapterCount(); i++)
                    {
                        var local_adapter = factory.GetAdapter(i);
                        all_adapters += i + ":" + local_adapter.Description.Description
                            + " (" + SlimDX.Direct3D11.Device.GetSupportedFeatureLevel(local_adapter) + ")"
                            + "\n";
                    }

                    System.Windows.Forms.MessageBox.Show(all_adapters);
                    iAdapter = 0;
                }

                // An index past the end, such as 2 when only adapters 0 and 1 exist, is reported
                // and replaced by 0.
                if (iAdapter >= factory.GetAdapterCount())
                {
                    Tools.CallError("D3D adapter " + iAdapter + " not found, falling back to default", 123109, ErrorLevel.Error);
                    iAdapter = 0;
                }

                adapter = factory.GetAdapter(iAdapter);
                // The match is only reported, as the message says, for the software renderer;
                // creation continues with this adapter.
                if (adapter.Description.VendorId == 0x1414)
                {
                    Tools.CallError("D3D adapter " + iAdapter + " is the microsoft software renderer", 12351, ErrorLevel.Error);
                }

                ViewerCommon.AdapterVendorID = adapter.Description.VendorId;

                #region Display setup

                try
                {
                    // The description is only filled in and stored in swapChainDesc: a 1x1
                    // windowed mode at 60 Hz with no output window, one buffer and one sample. No
                    // swap chain is created in this method.
                    int i_ref = 60;
                    int i_width = 1;
                    int i_height = 1;
                    swapChainDesc = new SlimDX.DXGI.SwapChainDescription();

                    swapChainDesc.BufferCount = 1;
                    swapChainDesc.IsWindowed = true;
                    swapChainDesc.Flags = SlimDX.DXGI.SwapChainFlags.AllowModeSwitch;

                    swapChainDesc.ModeDescription = new SlimDX.DXGI.ModeDescription(
                                                                    i_width,
                                                                    i_height,
                                                                    new SlimDX.Rational(i_ref, 1),
                                                                    SlimDX.DXGI.Format.R8G8B8A8_UNorm);

                    swapChainDesc.OutputHandle = IntPtr.Zero;
                    swapChainDesc.SampleDescription = new SlimDX.DXGI.SampleDescription(1, 0);
                    swapChainDesc.SwapEffect = SlimDX.DXGI.SwapEffect.Discard;
                    swapChainDesc.Usage = SlimDX.DXGI.Usage.BackBuffer | SlimDX.DXGI.Usage.UnorderedAccess;

                    // The device is created from the adapter alone; nothing in swapChainDesc is
                    // passed to it.
                    device = new SlimDX.Direct3D11.Device(adapter, device_flags);

                    #region AntiAliasing / Multisampling

                    if (DisplayOption.AntiAliasing == true)
                    {
                        // find supported levels. first is whichever is the best, lets go through that.
                        for (int level = 8; level > 0; level -= 2)
                        {
                            // Tries 8, 6, 4 and 2 samples in that order and keeps the first count
                            // with any quality level, at quality 0; hardware supporting only 4 and
                            // 2 gets SampleDescription(4, 0). If none pass, (1, 0) stays.
                            if (device.CheckMultisampleQualityLevels(
                                swapChainDesc.ModeDescription.Format, level) > 0)
                            {
                                swapChainDesc.SampleDescription = new SlimDX.DXGI.SampleDescription(level, 0);

                                break;
                            }
                        }
                    }

                    #endregion

                }
                catch (Exception e)
                {
                    // Any exception in the block above, including one from the multisample check
                    // after the device was made, leads to a second device on the same adapter with
                    // no creation flags; swapChainDesc keeps the fields already set.
                    Console.WriteLine("## ERROR: displaydevice-setup failed - trying fallback. Error:\n" + e.ToString());
                    device = new SlimDX.Direct3D11.Device(adapter, SlimDX.Direct3D11.DeviceCreationFlags.None);
                }

                #endregion
            }
            catch (Exception e)
            {
                // Reached when creating the factory, reading options, choosing the adapter or the
                // fallback device throws; the error is shown, logged, and the current thread is
                // aborted.
                string error = "All displaydevice-fallbacks failed - exiting!\n Error:\n" + e.ToString();
                System.Windows.Forms.MessageBox.Show("error: "+error);
                Console.WriteLine("## ERROR: " + error);
                System.Threading.Thread.CurrentThread.Abort();
            }

            SlimDX.Configuration.EnableObjectTracking = false;
            return device;
        }

        #endregion

        /// <summary>
        /// The first three use stock cursors; the other four stay null until their property first
        /// loads them.
        /// </summary>
        private Cursor _cursor_default = Cursors.Default;
        private Cursor _cursor_move = Cursors.Hand;
        private Cursor _cursor_wait = Cursors.WaitCursor;
        private Cursor _cursor_select_area = null;
        private Cursor _cursor_select_dragging = null;
        private Cursor _cursor_select = null;
        private Cursor _cursor_empty = null;

        static ViewerCommon() { }
        
        /// <summary>
        /// The instance is built by the runtime's one-time initialization of Nested, which first
        /// happens when this getter runs, so the device is created on first access and only once.
        /// </summary>
        public static ViewerCommon Instance
        {
            get
            {
                return Nested.instance;
            }
        }
        private class Nested
        {
            // Explicit static constructor to tell C# compiler
            // not to mark type as beforefieldinit
            static Nested() { }

            internal static readonly ViewerCommon instance = new ViewerCommon();
        }


        public SlimDX.DXGI.SwapChainDescription swapChainDesc;

        public SlimDX.DXGI.Adapter adapter;

        public static int AdapterVendorID;

        public Cursor cursor_default
        {
            get
            {
                return _cursor_default;
            }
        }

        public Cursor cursor_move
        {
            get
            {
                return _cursor_move;
            }
        }

        public Cursor cursor_wait
        {
            get
            {
                return _cursor_wait;
            }
        }

        public Cursor cursor_select_area
        {
            get
            {
                // Loaded from the embedded cursor resource on first read and cached, so later
                // reads return the same Cursor object; the three properties below follow the same
                // pattern.
                if (this._cursor_select_area == null)
                {
                    System.Reflection.Assembly ass = this.GetType().Assembly;
                    Stream stream = ass.GetManifestResourceStream("VConfigData.Gui.Cursors.arrow_sel_area.cur");
                    this._cursor_select_area = new Cursor(stream);
                }
                return this._cursor_select_area;
            }
        }

        public Cursor cursor_select_dragging
        {
            get
            {
                if (this._cursor_select_dragging == null)
                {
                    System.Reflection.Assembly ass = this.GetType().Assembly;
                    Stream stream = ass.GetManifestResourceStream("VConfigData.Gui.Cursors.arrow_r.cur");
                    this._cursor_select_dragging = new Cursor(stream);
                }
                return this._cursor_select_dragging;
            }
        }

        public Cursor cursor_select
        {
            get
            {
                if (this._cursor_select == null)
                {
                    System.Reflection.Assembly ass = this.GetType().Assembly;
                    Stream stream = ass.GetManifestResourceStream("VConfigData.Gui.Cursors.cross_rl.cur");
                    this._cursor_select = new Cursor(stream);
                }
                return this._cursor_select;
            }
        }

        public Cursor cursor_empty
        {
            get
            {
                if (this._cursor_empty == null)
                {
                    System.Reflection.Assembly ass = this.GetType().Assembly;
                    Stream stream = ass.GetManifestResourceStream("VConfigData.Gui.Cursors.cross_empty.cur");
                    this._cursor_empty = new Cursor(stream);
                }
                return this._cursor_empty;
            }
        }



        public static ItemMaterial def_item_mtrl = null;
        public ElementInstance mouse_over = null;

        #region Cursor Handling

        Cursor cursor = null;

        public void SetCursor(Cursor cursor)
        {
            this.cursor = cursor;
        }


        /// <summary>
        /// Cursors must not be changed too often, so this method should be called periodically to invoke the changing of the cursor
        /// </summary>
        /// <param name="in_control"></param>
        public void CommitCursor(System.Windows.Forms.Control in_control)
        {
            // Assigning only on a difference avoids touching the control on each periodic call
            // while the cursor is unchanged.
            if (in_control.Cursor != this.cursor)
            {
                in_control.Cursor = this.cursor;
            }
        }


        #endregion

        #region Initialize/Finish draw


		public void InitializeElementInstance(ElementInstance ei)
		{
		}

		public void InitializeElementInstance(System.Collections.Generic.List<VConfig.Data.ElementInstance> element_instances)
		{
			foreach (ElementInstance ei in element_instances)
			{
				InitializeElementInstance(ei);
			}
		}

        public void PrepareDraw()
        {
        }

        #endregion

        #region Drawing

        #region ElementInstance

        public void DrawElementInstance(ElementInstance ei, ViewFrustum view_frustum, bool is_selected)
        {          
            SceneGraphUtil.PrepareElementInstance(ei);

            // The element transform is multiplied onto the current world and written back without
            // a push, so World stays changed after this returns and every node drawn below starts
            // from it.
            DB.SceneRenderer.World = ei.transform.GetMatrix() * DB.SceneRenderer.World;
            ei.world_transformation = DB.SceneRenderer.World;

            bool inside_view_frustum = false;

            // A null frustum turns culling off; otherwise the element is drawn only when its
            // world-space bounding sphere, center plus radius, passes OffsetInside.
            if (view_frustum == null)
            {
                inside_view_frustum = true;
            }
            else
            {
                var center = ei.GetWCenter().ToDouble3();
                float radius = ei.GetWRadius();
                if (view_frustum.OffsetInside(center, radius))
                    inside_view_frustum = true;
            }
            if (inside_view_frustum == true)
            {
                DrawNode(ei.scene_instance_root, is_selected);
            }
        }

        public void DrawInstanceNode(InstanceNode node, bool is_selected)
        {
            if (node.geometry != null)
            {
                if (node.ParentElementInstance == null || node.ParentElementInstance.Renderable())
                {
                    // While the view point is changing, unselected nodes draw just a filled
                    // bounding box with the default material and return before the mesh and wire
                    // box; selected nodes keep full drawing.
                    if (DB.ViewPointChanged && !is_selected)
                    {
                        var temp_mtrl = new VConfigData.DXUtils.FFHelpers.State();
                        temp_mtrl.Material = DB.MaterialDefault;
                        temp_mtrl.Apply(true);

                        node.geometry.bbox.DrawFilled();

                        return;
                    }
                    // Geometry whose type is not Normal is drawn only when the current scene shows
                    // auxiliary items.
                    if ((DB.CurrentScene != null && DB.CurrentScene.show_auxiliary.visible) ||
                        (node.geometry.GeometryType == GeometryTypeEnum.Normal))
                    {
                        ItemMaterial mtrl = node.Material.item_material;

                        // Selected nodes all share ItemMaterial.default_selected, refreshed from
                        // DB.MaterialSelected on each draw, so the node's own material is ignored;
                        // unselected nodes without a material fall back to default_unselected.
                        if (is_selected)
                        {
                            mtrl = ItemMaterial.default_selected;
                            mtrl.SetFromFFMaterial(DB.MaterialSelected);
                        }
                        else
                        {
                            if (mtrl == null)
                                mtrl = ItemMaterial.default_unselected;
                        }

                        mtrl.Draw(node.geometry.GetOrCreateGPUMesh(), DB.device.ImmediateContext, null);
                    }

                    // The wire box is drawn when the element, the geometry or the node asks for
                    // it, whether or not the mesh was drawn above.
                    if ((node.ParentElementInstance != null && node.ParentElementInstance.show_bounding_box) ||
                        node.geometry.ShowBoundingBox || node.show_bounding_box)
                    {
                        node.geometry.bbox.DrawWire();
                    }
                }
            }            
        }



        public void DrawNode(InstanceBase in_node, bool is_selected)
        {
            DrawNode(in_node, false, is_selected);
        }

        public void DrawNode(InstanceBase in_node, bool only_set_transform, bool is_selected)
        {
            if (!in_node.Visible.Value)
                return;

            // Example: with World W and node transform T, T * W is pushed, children compose onto
            // it, and the pop after the loop restores W for the next sibling; with
            // only_set_transform true the subtree's transforms are updated without drawing.
            Matrix localmat = in_node.transform * DB.SceneRenderer.World;
            DB.SceneRenderer.PushWorld(localmat);
            in_node.world_transformation = localmat;
            
            if (!only_set_transform)
            {
                if (in_node is InstanceNode)
                    DrawInstanceNode(in_node as InstanceNode, is_selected);
            }

            foreach (InstanceBase n in in_node.Children)
            {
                DrawNode(n, only_set_transform, is_selected);
            }         

            DB.SceneRenderer.PopWorld();
        }

        #endregion

        #endregion

        #region Helpers
        public static long LastRender = 0;
        /// <summary>
        /// Builds a pick ray from a screen pixel: the pixel is mapped to [-1, 1], divided by the
        /// projection scale terms, and carried through the inverse of World * View. Example: the
        /// center pixel, x = 400 of 800 and y = 300 of 600, gives (0, 0, 1), so the direction is
        /// the negated third row of the inverse and the origin is its translation row.
        /// </summary>
        public static void GetPickRay(int x, int y, int view_width, int view_height, Matrix MatProj, Matrix MatView, Matrix MatWorld, out Vector3 RayDir, out Vector3 RayOrig)
        {
            Vector3 vClosestPoint;
            vClosestPoint.X = -((((2.0f * x) / view_width) - 1) / MatProj.M11);
            vClosestPoint.Y = (((2.0f * y) / view_height) - 1) / MatProj.M22;
            vClosestPoint.Z = 1.0f;
            Matrix comb = MatWorld * MatView;
            comb = Matrix.Invert(comb);

            RayDir.X = -(vClosestPoint.X * comb.M11 + vClosestPoint.Y * comb.M21 + vClosestPoint.Z * comb.M31);
            RayDir.Y = -(vClosestPoint.X * comb.M12 + vClosestPoint.Y * comb.M22 + vClosestPoint.Z * comb.M32);
            RayDir.Z = -(vClosestPoint.X * comb.M13 + vClosestPoint.Y * comb.M23 + vClosestPoint.Z * comb.M33);


            RayOrig.X = comb.M41;
            RayOrig.Y = comb.M42;
            RayOrig.Z = comb.M43;
        }

        #endregion

    }

}
