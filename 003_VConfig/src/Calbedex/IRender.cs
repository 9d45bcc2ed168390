/*
 * Render plugin contracts, both built on PluginRender. IRender is initialised with a control, a
 * scene renderer and a scene. It receives pre-render, render and post-render calls with the view
 * frustum and eye position, and a call to warm up a future view point. IComplexRender adds
 * interactive creation, where each step returns a Mode so the implementation decides which editor
 * state follows. It also adds ray intersection tests.
 */
using SlimDX;
using System.Windows.Forms;
using VConfig.Data;

namespace Calbedex
{
	public interface IComplexRender : PluginRender, IRender
	{
		void InitLoad(Scene scene);
		bool CreatePrepare(ItemClassInitializer icp);
		Mode CreateDrop(ItemClassInitializer icp, ISceneRenderer scene_render, Vector3 hit_point_snap);
		Mode CreateBegin(ItemClassInitializer icp, ISceneRenderer scene_render, MouseEventArgs e, Vector3 hit_point_snap, Vector3 RayDir, Vector3 RayOrig);
		Mode CreateClick(MouseEventArgs e, Vector3 hit_point_snap, Vector3 RayDir, Vector3 RayOrig);
		void CreateMouseDrag(MouseEventArgs e, System.Drawing.Point mouse_down_pos, Vector3 hit_point, Vector3 hit_point_snap, Vector3 ray_dir, Vector3 ray_orig);
		Mode CreateMouseUp();
		void CreateEnd();

		/// <summary>
		/// Both tests pass dist by ref, so an implementation can hand back a hit distance.
		/// </summary>
		bool Intersect(Vector3 RayOrig, Vector3 RayDir, ref float dist);
		bool IntersectDown(Vector3 RayOrig, ref float dist);
	}

	public interface IRender : PluginRender
	{
		void Init(Control control, ISceneRenderer scene_render, Scene scene);
		void PreRender(ViewFrustum vf, Vector3 eye, bool Is2DRender);
		void Render(ViewFrustum vf, Vector3 eye, double lastlevel, double curlevel, bool Is2DRender);
		void PostRender();
		void WarmUpFutureViewPoint(ViewFrustum vf);
	}
} // namespace Calbedex
