/*
 * A WinForms control base that draws Direct3D 11 output into its own window, owning a swap chain,
 * a depth-stencil texture and view, and a render-target view sized to the control. The constructor
 * registers the control with DB.rendermanager. Resizing or disposing releases those GPU resources,
 * and the next BeginRender rebuilds them at the current size. BeginRender binds this control's
 * targets and saves the previous one, which EndRender restores. Present shows the back buffer,
 * pacing it with MaxFPS and LimitFrameLatency from DisplayOption.
 */
using System;
using System.Windows.Forms;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using VConfig.Data;
using SlimDX;
using VConfigData.DXUtils;
using System.Threading;

namespace Calbedex
{
    /// <summary>
    /// Implements a base control for displaying render fields.
    /// </summary>
    public class RenderableControlBase : BaseControl, IDisposable, IRenderTarget
    {           
        internal SwapChain m_swapchain;
        internal Texture2D m_swapdepthstencil;
        internal DepthStencilView m_swapdepthstencilview;
        internal RenderTargetView m_rendertargetview;
        protected RenderTargetView prev_rt;

        /// <summary>
        /// The constructor sets this to false and OnPaint sets it true through IRenderTarget, so
        /// the control is marked renderable only after it has been painted.
        /// </summary>
        bool m_renderable = true;

        /// <summary>
        /// Get or set whether rendering should take place.
        /// </summary>
        public bool Renderable
        {
            get { return m_renderable; }
            set { m_renderable = value; }
        }

        /// <summary>
        /// Subclasses must override this; the base version throws.
        /// </summary>
        public virtual void Render()
        {
           throw new Exception("TODO - control is missing Render-implementation");
        }
        public RenderableControlBase()
        {
            // Any size change releases the size-dependent resources so BeginRender recreates them
            // at the new width and height.
            this.Resize += new EventHandler(RenderableControl_Resize);
            DB.rendermanager.AddRenderer(this);
            m_renderable = false;
          
         }

        void RenderableControl_Resize(object sender, EventArgs e)
        {
            InvalidateSwapChains();
        }
        
        protected override void Dispose(bool disposing)
        {
            // Unregisters before releasing resources so the render manager no longer holds this
            // control once its views are gone.
            DB.rendermanager.RemoveRenderer(this);
            InvalidateSwapChains();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Left empty so WinForms paints no background over the area the swap chain presents to.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            (this as IRenderTarget).Renderable = true;            
        }


        #region Methods

        void Dispose(IDisposable id)
        {
            // Only disposes the object; callers null their own field afterwards, as
            // InvalidateSwapChains does.
            if (id != null)
                id.Dispose();
            id = null;
        }

        /// <summary>
        /// Reinit the swap chains
        /// </summary>
        public void InvalidateSwapChains()
        {
            Dispose(m_swapchain); m_swapchain = null;
            Dispose(m_swapdepthstencil); m_swapdepthstencil = null;
            Dispose(m_swapdepthstencilview); m_swapdepthstencilview = null;
            Dispose(m_rendertargetview); m_rendertargetview = null;
        }


        protected void InitSwap()
        {
            ViewerCommon.Instance.ForceInit();
            // The shared description from ViewerCommon is the template; only the window handle,
            // mode size and usage are changed for this control.
            SwapChainDescription scdescription = ViewerCommon.Instance.swapChainDesc;
            Texture2D backbuffer;
            scdescription.OutputHandle = this.Handle;

            scdescription.ModeDescription = new ModeDescription(this.Width, this.Height, scdescription.ModeDescription.RefreshRate, scdescription.ModeDescription.Format);
            scdescription.Usage = Usage.RenderTargetOutput;
            m_swapchain = new SwapChain(DB.device.Factory, DB.device, scdescription);
            // IgnoreAll stops DXGI from watching this window's messages, so it does not handle
            // keys such as Alt+Enter for it.
            DB.device.Factory.SetWindowAssociation(this.Handle, WindowAssociationFlags.IgnoreAll);

            // The depth buffer uses the same size and sample description as the swap chain so the
            // two can be bound together; a multisampled texture must have exactly one mip level.
            m_swapdepthstencil = new Texture2D(DB.device, new Texture2DDescription
            {
                Width = this.Width,
                Height = this.Height,
                ArraySize = 1,
                BindFlags = BindFlags.DepthStencil,
                CpuAccessFlags = CpuAccessFlags.None,
                MipLevels = scdescription.SampleDescription.Count > 1 ? 1 : 0,
                SampleDescription = scdescription.SampleDescription,
                Format = Format.D24_UNorm_S8_UInt
            });
            m_swapdepthstencilview = new DepthStencilView(DB.device, m_swapdepthstencil);
            backbuffer = Resource.FromSwapChain<Texture2D>(m_swapchain, 0);
            m_rendertargetview = new RenderTargetView(DB.device, backbuffer);
            // Only the local back-buffer reference is released; the render-target view keeps its
            // own reference to the resource.
            backbuffer.Dispose();
        }



        public virtual void BeginRender()
        {
            // Swap-chain resources are created lazily here after a resize or first use.
            if (m_swapchain == null) InitSwap();
            // ClearState resets all bound pipeline state so this control's pass starts from
            // defaults.
            DB.device.ImmediateContext.ClearState();

            // Saves render target slot 0 so EndRender can put it back.
            prev_rt = DeviceHelper.GetRenderTargetView(0);
            DeviceHelper.SetRenderTargets(m_swapdepthstencilview, m_rendertargetview);
            DB.device.ImmediateContext.Rasterizer.SetViewports(new Viewport(0, 0, this.Width, this.Height, 0.0f, 1.0f));
        }

        public virtual void EndRender()
        {
            DeviceHelper.SetRenderTargets(null, prev_rt);
        }

        /// <summary>
        /// Shared by all instances, so frame pacing and latency limiting apply across every
        /// control's Present together, not per window.
        /// </summary>
        static double LastPresent = -1;
        static Query query = null;

        public virtual void Present()
        {
            try
            {
                float fps = DisplayOption.GetMaxFPS();
                if (fps > 0)
                {
                    double dDur = 1.0 / fps;
                    double Current = DXUtil.Timer(DirectXTimer.GetAbsoluteTime);
                    // At 50 fps, dDur is 0.02. If the last present was at 10.000 and Current is
                    // 10.005, diff is 0.015, so the thread sleeps 15 ms. Because the new time is
                    // below 10.030, LastPresent steps to 10.020, which keeps a steady cadence; a
                    // frame later than 1.5 frames resets to Current instead. On the first call
                    // LastPresent is -1, so there is no wait.
                    double diff = (dDur - (Current - LastPresent));

                    //Wait
                    if (LastPresent > 0 && diff > 1f / 1000f)
                    {
                        System.Threading.Thread.Sleep((int)(diff * 1000));
                        Current = DXUtil.Timer(DirectXTimer.GetAbsoluteTime);
                    }
                    //Lock
                    if (Current < LastPresent + dDur * 1.5)
                        LastPresent += dDur;
                    else
                        LastPresent = Current;
                }

                if (DisplayOption.GetLimitFrameLatency())
                {
                    if (query != null)
                    {
                        int cnt = 0;
                        // Polls up to 20 times, 10 ms apart, so waiting for the previous frame's
                        // query is capped at about 200 ms.
                        while (cnt++ < 20 && DB.device.ImmediateContext.IsDataAvailable(query) == false)
                        {
                            System.Threading.Thread.Sleep(10);
                        }
                        query.Dispose();
                    }

                    // An event query ended here completes once the GPU reaches this point in the
                    // command stream, so the next Present can wait for this frame's work.
                    query = new Query(DB.device, new QueryDescription
                    {
                        Flags = QueryFlags.None,
                        Type = QueryType.Event
                    });

                    DB.device.ImmediateContext.End(query);
                }

                // A sync interval of 0 presents without waiting for vertical blank.
                m_swapchain.Present(0, PresentFlags.None);
            }
            catch (SlimDX.Direct3D11.Direct3D11Exception ex)
            {
                // Both SlimDX exception types are turned into the render manager's
                // DeviceNotReadyException.
                throw new Managers.RenderManager.DeviceNotReadyException();
            }
            catch (SlimDX.SlimDXException ex)
            {
                throw new Managers.RenderManager.DeviceNotReadyException();
            }
        }
        #endregion
    }
}
