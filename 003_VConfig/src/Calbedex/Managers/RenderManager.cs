/*
 * Tracks render targets through weak references, so registering a target does not keep it alive.
 * Each target is added at most once, and events fire on add and on remove. RenderAll drops
 * references whose targets have been collected and passes every target marked Renderable to
 * RenderSingle. RenderSingle blocks re-entry with IsRendering and runs BeginRender, Render,
 * EndRender and then Present. Shared DB flags (ShuttingDown, stop_rendering, device) decide
 * whether lookups and rendering run at all.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using VConfig.Data;
using VConfig.Graphics3D;

namespace Calbedex.Managers
{
	#region Old render manager

	public class RenderManager
	{
        /// <summary>
        /// Set at the start of each RenderSingle call that gets past the re-entry guard.
        /// </summary>
        internal DateTime lastrendertime;

        /// <summary>
        /// RenderSingle handles this type separately: it waits 200 ms and skips the EndRender
        /// cleanup that other exceptions get.
        /// </summary>
        public class DeviceNotReadyException : Exception
        {
            public DeviceNotReadyException()
            {
            }
        }

        /// <summary>
        /// An entry whose target has been collected stays here with a null Target until
        /// RemoveGhostEntries or Clear removes it.
        /// </summary>
        internal List<System.WeakReference> Renderers = new List<System.WeakReference>();

		/// <summary>
		/// Counts dead entries too, so it can be false when no live target remains.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				return Renderers.Count == 0;
			}
		}

		public delegate void RendererAddedHandler(object o, EventArgs e);
        public event RendererAddedHandler RendererAdded;
		
        public delegate void RendererRemovedHandler(object o, EventArgs e);
        public event RendererRemovedHandler RendererRemoved;

		/// <summary>
		/// Iterates over a copy because RemoveRenderer changes Renderers. A dead entry passes null,
		/// and null == null matches the first dead entry, so dead entries are removed as well.
		/// During DB.ShuttingDown the lookup returns null and nothing is removed, but a
		/// RendererRemoved event still fires for each entry.
		/// </summary>
		public void Clear()
		{
			foreach(WeakReference reference in new List<WeakReference>(Renderers))
			{
				RemoveRenderer(reference.Target as IRenderTarget);
			}
		}

		/// <summary>
		/// The check compares targets by reference. Adding the same target twice throws, and then
		/// RendererAdded does not fire.
		/// </summary>
		public void AddRenderer(IRenderTarget in_renderer)
		{
            // Only add it once
            if (!ContainsRenderer(in_renderer))
            {
                Renderers.Add(new WeakReference(in_renderer));
                if (RendererAdded != null)
                    RendererAdded(in_renderer, new EventArgs());
            }
            else
            {
                throw new Exception("renderer already added");
            }
		}

		/// <summary>
		/// RendererRemoved fires even when the target was not registered.
		/// </summary>
		public void RemoveRenderer(IRenderTarget in_renderer)
		{
            if (ContainsRenderer(in_renderer))
            {
                Renderers.Remove(GetRendererReference(in_renderer));
            }


            if (RendererRemoved != null)
                RendererRemoved(in_renderer, new EventArgs());
        }

		/// <summary>
		/// The dead entries are gathered first and removed afterwards, because removing from a List
		/// inside its own foreach throws InvalidOperationException.
		/// </summary>
		protected void RemoveGhostEntries()
		{
            // Added because throwing an exception while removing
            // elements of an ArrayList in a foreach statement doesn't work.
            ArrayList dead_entries = new ArrayList();
            foreach (WeakReference weak in Renderers)
            {
                if (!weak.IsAlive)
                {
                    dead_entries.Add(weak);
                }
            }

            foreach (WeakReference weak in dead_entries)
            {
                Renderers.Remove(weak);
            }
		}

		/// <summary>
		/// Returns the first entry whose Target is the same object as in_render. It returns null
		/// while DB.ShuttingDown is set, and also when enumeration throws, so ContainsRenderer and
		/// RemoveRenderer then see no match.
		/// </summary>
		protected WeakReference GetRendererReference(IRenderTarget in_render)
		{
            if (DB.ShuttingDown) return null;
            try
            {
                foreach (WeakReference weak in Renderers)
                    if (weak.Target == in_render)
                        return weak;
            }
            catch
            {
            }

			return null;
		}

		public bool ContainsRenderer(IRenderTarget in_render)
		{
			return GetRendererReference(in_render) != null;
		}

		/// <summary>
		/// Drops dead entries first, because their Target is null and the cast below would give
		/// null.
		/// </summary>
		public void DisableAll()
		{
			RemoveGhostEntries();

			foreach(WeakReference reference in Renderers)
			{
				(reference.Target as IRenderTarget).Renderable = false;
			}
		}

		#region New stuff

		protected bool IsRendering = false;
		protected bool BusyRendering = false;

		protected IRenderTarget last_used_renderer = null;
		public IRenderTarget LastUsedRenderer
		{
			get
			{
				return last_used_renderer;
			}
		}

        /// <summary>
        /// True only from the start of a render until EndRender finishes. BusyRendering is cleared
        /// before Present, so this is false during Present.
        /// </summary>
        public bool IsBusyRendering()
        {
            return BusyRendering && IsRendering;
        }

        /// <summary>
        /// A call made while another is in progress returns at once without rendering or updating
        /// DB time.
        /// </summary>
        public void RenderSingle(IRenderTarget in_renderer)
        {
            // This function is not re-entrant.  Never allow it to be called again until it
            // returns, otherwise fun things will result.
            if (IsRendering)
                return;

            DB.UpdateTime();
            try
            {
                IsRendering = true;
                BusyRendering = true;
                lastrendertime = DateTime.Now;

                last_used_renderer = in_renderer;
                // Each pass starts with DB.SceneRenderer holding no lights from the previous pass.
                DB.SceneRenderer.ClearLights();

                in_renderer.BeginRender();
                in_renderer.Render();
                in_renderer.EndRender();

                // Cleared before Present so that IsBusyRendering reports false while presenting.
                BusyRendering = false;

                in_renderer.Present();
            }
            catch (DeviceNotReadyException)
            {
                // This exception is thrown if the device has been lost.
                // Deep breath, calm person, sleep for 200ms, come back, and it should work.
                System.Threading.Thread.Sleep(200);
                // return IsRendering as false with this method.
            }
            catch (Exception)
            {
                // If it wasn't from the device not being ready, then we need to end the render properly
                // so that it won't get confused.
                try
                {
                    // EndRender is called again to close the pass. Its own failure is ignored, and
                    // the original exception is not rethrown.
                    in_renderer.EndRender();
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Runs on every path, including the 200 ms wait, so the next RenderSingle call is
                // never blocked.
                BusyRendering = false;
                IsRendering = false;
            }
        }

		/// <summary>
		/// Returns true when at least one Renderable target was handed to RenderSingle, even if
		/// that call returned early or failed. It returns false without rendering when
		/// DB.stop_rendering is set or DB.device is null, after dead entries have already been
		/// removed.
		/// </summary>
		public bool RenderAll()
		{
			RemoveGhostEntries();
            if (DB.stop_rendering || DB.device == null) return false;

			bool result = false;
			foreach(WeakReference reference in Renderers)
			{
				IRenderTarget renderer = reference.Target as IRenderTarget;
				if(renderer.Renderable)
				{
					RenderSingle(renderer);
					result = true;
				}
			}

			return result;
		}

		#endregion
	}

	#endregion
}
