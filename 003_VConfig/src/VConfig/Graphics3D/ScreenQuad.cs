/*
 * ScreenQuad keeps a vertex buffer that covers the whole viewport, either as a four-vertex strip
 * or as one oversized triangle. Its texture coordinates are scaled to a source region of umax by
 * vmax, and per-corner vectors are stored as normals. It draws either through a shader signature
 * using GetWorldViewProj, or through the scene renderer, whose camera it swaps out and then
 * restores. SnapLines3D holds snapping options and the per-axis, free-line and wall snap results,
 * which Clear resets.
 */
using System;
using SlimDX.Direct3D11;
using SlimDX;
using Buffer11 = SlimDX.Direct3D11.Buffer;
using VConfigData.DXUtils;
using SlimDX.D3DCompiler;
using VConfig.Data;
using Calbedex.Graphics3D;

namespace VConfig.Graphics3D
{
    public class ScreenQuad
    {
        SimpleVertexBuffer vb;
        Matrix WorldViewProj;

        bool TriangleMode;

        float umax;
        float vmax;
        public float UMax { get { return umax; } }
        public float VMax { get { return vmax; } }

        Matrix MyWorld = Matrix.Identity;
        /// <summary>
        /// A 2 by 2 orthographic box maps x and y in -1..1 straight onto the viewport, so the quad
        /// corners land on the screen corners.
        /// </summary>
        Matrix MyProjection = Matrix.OrthoRH(2, 2, 0, 1);
        Matrix MyView = Matrix.LookAtRH(new Vector3(0, 0, 0), new Vector3(0, 0, -0.5f), new Vector3(0, 1, 0));

        /// <summary>
        /// Builds the buffer with zero corner vectors; only DrawFF with arguments supplies real
        /// ones.
        /// </summary>
        public ScreenQuad(float p_umax, float p_vmax, bool trianglemode = false)
        {
            TriangleMode = trianglemode;
            umax = p_umax;
            vmax = p_vmax;
            vb = new SimpleVertexBuffer(4);
            Vector3 v = new Vector3();
            UpdateVB(v, v, v, v);

            WorldViewProj = MyWorld * MyView * MyProjection;
        }

        public void DoDispose()
        {
            vb = null;
        }

        public Matrix GetWorldViewProj()
        {
            return WorldViewProj;
        }

        /// <summary>
        /// Rebuilding here also resets the corner normals to zero.
        /// </summary>
        public void UpdateSrcTextureSize(float p_umax, float p_vmax)
        {
            umax = p_umax;
            vmax = p_vmax;

            Vector3 v = new Vector3();
            UpdateVB(v, v, v, v);
        }

        void UpdateVB(Vector3 ntl, Vector3 ntr, Vector3 nbl, Vector3 nbr)
        {
            // A new buffer is made on every call, so only the latest call's size and corner
            // vectors apply.
            vb = new SimpleVertexBuffer(4);

            if (TriangleMode)
            {
                // One triangle with corners (-2,-2), (-2,4), (4,-2) contains the whole -1..1
                // square. Its coordinates extrapolate u = 0.5·umax·(x+1), v = 0.5·vmax·(1−y): at
                // x=-2 u is -0.5·umax and at x=4 it is 2.5·umax. Inside the screen, u therefore
                // still runs 0..umax and v runs 0..vmax, as in the four-vertex mode.
                vb.AddPosition(new Vector3(-2, -2, 0));
                vb.AddPosition(new Vector3(-2, 4, 0));
                vb.AddPosition(new Vector3(4, -2, 0));
                vb.AddTCoord(new Vector2(-umax * 0.5f, vmax * 1.5f));
                vb.AddTCoord(new Vector2(-umax * 0.5f, -vmax * 1.5f));
                vb.AddTCoord(new Vector2(umax * 2.5f, vmax * 1.5f));

                // Corner vectors are extrapolated the same way from the bottom-left corner along
                // the bottom and left edges, so interpolated values inside the screen match the
                // quad's.
                vb.AddNormal(nbl - ((nbr - nbl) * 0.5f) - (ntl - nbl) * 0.5f);
                vb.AddNormal(nbl + (ntl - nbl) * 2.5f - (nbr - nbl) * 0.5f);
                vb.AddNormal(nbl + (nbr - nbl) * 2.5f - (ntl - nbl) * 0.5f);


            }
            else
            {

                // The order bottom-right, bottom-left, top-right, top-left forms two triangles as
                // a strip; v is 0 at the top and vmax at the bottom.
                vb.AddPosition(new Vector3(1, -1, 0));
                vb.AddPosition(new Vector3(-1, -1, 0));
                vb.AddPosition(new Vector3(1, 1, 0));
                vb.AddPosition(new Vector3(-1, 1, 0));


                vb.AddTCoord(new Vector2(umax, vmax));
                vb.AddTCoord(new Vector2(0, vmax));
                vb.AddTCoord(new Vector2(umax, 0));
                vb.AddTCoord(new Vector2(0, 0));

                vb.AddNormal(nbr);
                vb.AddNormal(nbl);
                vb.AddNormal(ntr);
                vb.AddNormal(ntl);
            }
        }

        public SimpleVertexBuffer GetVB()
        {
            return vb;
        }

        public void Draw(ShaderSignature signature)
        {
            vb.Draw(VConfigData.DXUtils.PrimitiveMode.TriangleStrip, signature, VConfig.Data.DB.device.ImmediateContext);
        }
        public void DrawFF(Vector3 ntl, Vector3 ntr, Vector3 nbl, Vector3 nbr)
        {
            UpdateVB(ntl, ntr, nbl, nbr);
            DrawFF();
        }
        public void DrawFF()
        {
            // View and projection are saved first and restored after the draw, and the world push
            // is paired with a pop, so the scene camera is unchanged for later drawing.
            var vw = VConfig.Data.DB.SceneRenderer.View;
            var pr = VConfig.Data.DB.SceneRenderer.Projection;

            VConfig.Data.DB.SceneRenderer.PushWorld(MyWorld);
            VConfig.Data.DB.SceneRenderer.View = MyView;
            VConfig.Data.DB.SceneRenderer.Projection = MyProjection;

            FFHelpers.Draw(vb, new FFHelpers.State(), VConfigData.DXUtils.PrimitiveMode.TriangleStrip, VConfig.Data.DB.device.ImmediateContext);

            VConfig.Data.DB.SceneRenderer.PopWorld();
            VConfig.Data.DB.SceneRenderer.View = vw;
            VConfig.Data.DB.SceneRenderer.Projection = pr;
        }
    }

    public class SnapLines3D
    {
        public bool snap2objectboundaries = true;
        public bool snap2objectcenters;
        public bool snap2snappoints;
        public bool snap2snaplines;
        public bool snap2snapwalls;
        public float snap_spacing;

        public bool snap_x;
        public float snap_dist_x;
        public float x;
        public Point2D line_x;
        public bool snap_z;
        public float snap_dist_z;
        public float z;
        public Point2D line_z;

        public bool snap_y;
        public float snap_dist_y;
        public float y;
        public Point2D line_y_a;
        public Point2D line_y_b;

        public bool snap_free;
        public Vector3 snap_free_offset;
        public Vector3 line_free_a;
        public Vector3 line_free_b;
        public LineSnapItem snap_free_snapitem;
        
        public bool snap_wall;
        public Vector3 snap_wall_offset;
        public WallSnapItem snap_wall_snapitem;

        public GridSnap grid_snap;

        public SnapLines3D(GridSnap grid_snap, float snap_spacing)
        {
            this.snap_spacing = snap_spacing;
            this.grid_snap = grid_snap;
            snap_dist_x = snap_spacing;
            snap_dist_y = snap_spacing;
            snap_dist_z = snap_spacing;
        }
        /// <summary>
        /// Resets the per-axis results to the constructor's state and drops the free and wall
        /// results; the snap2 options, grid_snap, line endpoints and offsets keep their values.
        /// </summary>
        public void Clear()
        {
            snap_x = false;
            snap_dist_x = snap_spacing;
            x = 0;

            snap_z = false;
            snap_dist_z = snap_spacing;
            z = 0;

            snap_y = false;
            snap_dist_y = snap_spacing;
            y = 0;


            snap_free = false;
            snap_wall = false;
            snap_free_snapitem = null;
            snap_wall_snapitem = null;
        }
    }
}
