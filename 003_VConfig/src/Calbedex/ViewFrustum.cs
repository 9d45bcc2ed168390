/*
 * Models a camera view volume as six outward-facing planes and eight corner points, and uses them
 * to cull points, spheres and axis-aligned boxes. The shape is set first: perspective extents or a
 * projection matrix go through SetFrustum, and box sizes go through SetOrtho, which also records
 * the mode. SetView then builds the basis, corners, normals and plane offsets, so a change of
 * shape takes effect only after the next SetView. Inside, OffsetInside and BoxIntersecting all
 * read those shared plane fields, and the visual-list helpers run OffsetInside on each visual's
 * bounding sphere. ZoomAll is static and builds top-down ortho view and projection matrices that
 * frame a scene.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;
using VConfigData;
using Calbedex.Shared.Geometry3D;

namespace Calbedex
{
    public class ViewFrustum
    {
        /// <summary>
        /// Result of BoxIntersecting: Inside when the box lies within every plane, Outside when it
        /// is ruled out, and Intersecting when it straddles at least one plane and survives the
        /// corner test.
        /// </summary>
        public enum IntersectStatus{ Inside, Outside, Intersecting }
        ViewMode view_mode;
        double left, right;
        double bottom, top;
        double near, far;
        /// <summary>
        /// Factor that turns near-rectangle extents into far-rectangle extents in
        /// UpdatePerspective. It is far/near from the extents overload, a left-edge ratio from the
        /// matrix overload, and 1 for ortho.
        /// </summary>
        double nearfarscale;

        public Calbedex.Shared.Geometry3D.Double3 eye;
        public Calbedex.Shared.Geometry3D.Double3 lookat;
        public Calbedex.Shared.Geometry3D.Double3 up;
        /// <summary>
        /// The first row holds the corners at the near distance and the second row the corners at
        /// the far distance. Each corner combines one up extent (top or bottom) with one right
        /// extent (left or right), as built in UpdatePerspective and UpdateOrtho.
        /// </summary>
        Calbedex.Shared.Geometry3D.Double3 ntr, ntl, nbl, nbr;
        Calbedex.Shared.Geometry3D.Double3 ftr, ftl, fbl, fbr;
        /// <summary>
        /// Unit normals of the six planes, pointing out of the volume.
        /// </summary>
        Calbedex.Shared.Geometry3D.Double3 normal_near, normal_far, normal_left, normal_right, normal_top, normal_bottom;
        /// <summary>
        /// Plane offsets paired with the normals: a point p lies outside a plane when Dot(normal,
        /// p) exceeds that plane's offset.
        /// </summary>
        double near_d, far_d, left_d, right_d, top_d, bottom_d;

        float ortho_size_x, ortho_size_y;
        /// <summary>
        /// Orthonormal camera basis, rebuilt by CalcNormalized on each SetView.
        /// </summary>
        Calbedex.Shared.Geometry3D.Double3 nforward, nup, nright;

        public double GetAspectRatio()
        {
            // Width over height of the near rectangle; e.g. left -1, right 1, bottom -0.5 and top
            // 0.5 give 2.
            return (right - left) / (top - bottom);
        }
        public float GetOrthoWidth()
        {
            return ortho_size_x;
        }
        public float GetOrthoHeight()
        {
            return ortho_size_y;
        }
        public void GetFarPlane(out Vector3 oftl, out Vector3 oftr, out Vector3 ofbl, out Vector3 ofbr)
        {
            // Converts the far corners to single-precision vectors, so the values are rounded to
            // float.
            oftl = ftl.ToVector3();
            oftr = ftr.ToVector3();
            ofbl = fbl.ToVector3();
            ofbr = fbr.ToVector3();
        }

        public void SetFrustum(double left, double right, double bottom, double top, double near, double far)
        {
            this.left = left;
            this.right = right;
            this.bottom = bottom;
            this.top = top;
            this.near = near;
            this.far = far;
            // Far extents are the near extents scaled by far/near; e.g. near 1 and far 100 turn a
            // right extent of 0.5 into 50 at the far plane. Corners are not rebuilt until SetView
            // runs.
            nearfarscale = far / near;
            view_mode = ViewMode.Perspective;
        }

        public void SetFrustum(Matrix proj)
        {
            Matrix proj_inverse = proj;
            // Unprojecting clip-space points through the inverse recovers the view-space frustum:
            // depth 0 gives the near plane and depth 1 the far plane.
            proj_inverse.Invert();

            double left = Vector3.TransformCoordinate(new Vector3(-1, 0, 0), proj_inverse).X;
            double right = Vector3.TransformCoordinate(new Vector3(1, 0, 0), proj_inverse).X;
            double bottom = Vector3.TransformCoordinate(new Vector3(0, -1, 0), proj_inverse).Y;
            double top = Vector3.TransformCoordinate(new Vector3(0, 1, 0), proj_inverse).Y;
            double near = Vector3.TransformCoordinate(new Vector3(0, 0, 0), proj_inverse).Z;
            double far = Vector3.TransformCoordinate(new Vector3(0, 0, 1), proj_inverse).Z;
            // Left edge at the far plane, used below to derive the far/near scale from the
            // projection itself.
            double nearextra = Vector3.TransformCoordinate(new Vector3(-1, 0, 1), proj_inverse).X;
            // The negated comparisons send NaN, infinities and any far not strictly between -1e10
            // and 0 to a far of -1e10. The far left edge is then extrapolated linearly from the
            // near one.
            if (!(far > -1e10) || !(far < 0))
            {
                far = -1e10;
                nearextra = left * far / near;
            }
            //Viewfrustum uses the wrong sign here
            SetFrustum(left, right, bottom, top, -near, -far);
            // Replaces the far/near scale set by the call above with the ratio of far to near left
            // edges; e.g. a left of -0.5 at the near plane and -50 at the far plane give 100.
            nearfarscale = nearextra / left;
        }

        public void SetOrtho(float ortho_size_x, float ortho_size_y, float near, float far)
        {
            this.ortho_size_x = ortho_size_x;
            this.ortho_size_y = ortho_size_y;
            this.near = near;
            this.far = far;
            // The ortho far rectangle is the same size as the near one, so no scaling is applied.
            nearfarscale = 1;
            view_mode = ViewMode.Ortho;
        }

        public void SetView(Calbedex.Shared.Geometry3D.Double3 eye, Calbedex.Shared.Geometry3D.Double3 lookat, Calbedex.Shared.Geometry3D.Double3 up)
        {
            // The cross length of two unit vectors is the sine of their angle. Below 1e-4 the
            // right vector in CalcNormalized would be near zero, so up.X is nudged by 0.01 to keep
            // the basis usable.
            if (Double3.Cross(Double3.Normalize(lookat - eye), Double3.Normalize(up)).Length() < 1e-4)
                up.X += 0.01;

            this.eye = eye;
            this.lookat = lookat;
            this.up = up;

            // Mode comes from the last SetFrustum or SetOrtho call, so one of them must run before
            // SetView for the corners to match the intended shape.
            if (view_mode == ViewMode.Perspective)
                UpdatePerspective();
            else
                UpdateOrtho();
        }

        public void SetView(Matrix view)
        {
            Matrix view_inverse = view;
            view_inverse.Invert();

            // The eye is the inverse view applied to the view-space origin.
            Calbedex.Shared.Geometry3D.Double3 _eye = Vector3.TransformCoordinate(new Vector3(0, 0, 0), view_inverse).ToDouble3();
            // View space looks down -Z, so the transformed -Z direction added to the eye gives a
            // look-at point. The lengths 100 and 10 do not matter, because CalcNormalized
            // normalizes the vectors.
            Calbedex.Shared.Geometry3D.Double3 _lookat = Vector3.TransformNormal(new Vector3(0, 0, -100), view_inverse).ToDouble3() + _eye;
            Calbedex.Shared.Geometry3D.Double3 _up = Vector3.TransformNormal(new Vector3(0, 10, 0), view_inverse).ToDouble3();

            SetView(_eye, _lookat, _up);
        }

        void CalcNormalized()
        {
            // Right is forward × up. Up is then recomputed as right × forward, so it is exactly
            // perpendicular to forward even when the given up was tilted.
            nforward = lookat - eye;
            nforward.Normalize();

            nup = up;
            nup.Normalize();

            nright = Double3.Cross(nforward, nup);
            nright.Normalize();

            nup = Double3.Cross(nright, nforward);
            nup.Normalize();
        }

        void UpdateOrtho()
        {
            CalcNormalized();

            // Half sizes centre the rectangle on the view axis. The near face sits at the eye
            // itself and the far face lies far along forward; the stored near value is not used
            // here.
            float width = ortho_size_x / 2;
            float height = ortho_size_y / 2;
            ntr = eye + nright * width + nup * height;
            ntl = eye - nright * width + nup * height;
            nbr = eye + nright * width - nup * height;
            nbl = eye - nright * width - nup * height;
            ftr = eye + nright * width + nup * height + nforward * far;
            ftl = eye - nright * width + nup * height + nforward * far;
            fbr = eye + nright * width - nup * height + nforward * far;
            fbl = eye - nright * width - nup * height + nforward * far;

            // Ortho planes are parallel to the basis axes, so their normals are the basis vectors
            // themselves, pointing out of the box.
            normal_near = -nforward;
            normal_far = nforward;
            normal_left = -nright;
            normal_right = nright;
            normal_bottom = -nup;
            normal_top = nup;

            // Each offset is the dot of the normal with a corner on that face. Two corners on the
            // same plane give the same value, and Max takes the larger if rounding separates them.
            near_d = Math.Max(Double3.Dot(normal_near, nbl), Double3.Dot(normal_near, ntr));
            far_d = Math.Max(Double3.Dot(normal_far, fbl), Double3.Dot(normal_far, ftr));
            left_d = Math.Max(Double3.Dot(normal_left, nbl), Double3.Dot(normal_left, ftl));
            right_d = Math.Max(Double3.Dot(normal_right, nbr), Double3.Dot(normal_right, ftr));
            top_d = Math.Max(Double3.Dot(normal_top, ntl), Double3.Dot(normal_top, ftr));
            bottom_d = Math.Max(Double3.Dot(normal_bottom, nbl), Double3.Dot(normal_bottom, fbr));
        }

        void UpdatePerspective()
        {
            CalcNormalized();
            
            // Near corners sit near along forward, shifted by the signed top/bottom extent along
            // up and the signed left/right extent along right.
            ntr = nforward * near + nup * top + nright * right + eye;
            ntl = nforward * near + nup * top + nright * left + eye;
            nbr = nforward * near + nup * bottom + nright * right + eye;
            nbl = nforward * near + nup * bottom + nright * left + eye;
            Calbedex.Shared.Geometry3D.Double3 fc = nforward * far + eye;
            // Far corners scale the same extents by nearfarscale; e.g. top 0.4 with a scale of 100
            // puts the far top edge 40 units above the far centre.
            ftr = fc + nup * nearfarscale * top + nright * nearfarscale * right;
            ftl = fc + nup * nearfarscale * top + nright * nearfarscale * left;
            fbr = fc + nup * nearfarscale * bottom + nright * nearfarscale * right;
            fbl = fc + nup * nearfarscale * bottom + nright * nearfarscale * left;

            normal_near = -nforward;
            normal_far = nforward;
            // The edge order in each cross product makes the normal point outward when right >
            // left, top > bottom and far > near. The left plane then gives -right, the right plane
            // +right, bottom gives -up and top gives +up.
            normal_left = Double3.Cross((ftl - ntl), (nbl - ntl));
            normal_left.Normalize();
            normal_right = Double3.Cross((nbr - ntr), (ftr - ntr));
            normal_right.Normalize();
            normal_bottom = Double3.Cross((nbl - nbr), (fbr - nbr));
            normal_bottom.Normalize();
            normal_top = Double3.Cross((ntr - ntl), (ftl - ntl));
            normal_top.Normalize();

            near_d = Math.Max(Double3.Dot(normal_near, nbl), Double3.Dot(normal_near, ntr));
            far_d = Math.Max(Double3.Dot(normal_far, fbl), Double3.Dot(normal_far, ftr));
            left_d = Math.Max(Double3.Dot(normal_left, nbl), Double3.Dot(normal_left, ftl));
            right_d = Math.Max(Double3.Dot(normal_right, nbr), Double3.Dot(normal_right, ftr));
            top_d = Math.Max(Double3.Dot(normal_top, ntl), Double3.Dot(normal_top, ftr));
            bottom_d = Math.Max(Double3.Dot(normal_bottom, nbl), Double3.Dot(normal_bottom, fbr));
        }

        /// <summary>
        /// A point is inside when Dot(normal, p) is at most the offset for all six planes; the
        /// method returns false at the first plane the point lies beyond.
        /// </summary>
        bool Inside(Calbedex.Shared.Geometry3D.Double3 point)
        {
            if (Double3.Dot(normal_near, point) > near_d)
                return false;
            if (Double3.Dot(normal_far , point) > far_d)
                return false;

            if (Double3.Dot(normal_left , point) > left_d)
                return false;
            if (Double3.Dot(normal_right, point) > right_d)
                return false;
            if (Double3.Dot(normal_top  , point) > top_d)
                return false;
            if (Double3.Dot(normal_bottom, point) > bottom_d)
                return false;

            return true;
        }

        /// <summary>
        /// Tests a sphere against planes pushed outward by offset. A positive offset accepts points
        /// up to that distance outside, and a negative one demands they be that far inside. Each
        /// plane passes through one of its corners moved offset along the normal.
        /// </summary>
        public bool OffsetInside(Calbedex.Shared.Geometry3D.Double3 point,double offset)
        {
            if (Double3.Dot(normal_near,point-(nbr+normal_near*offset)) > 0)
                return false;

            if (Double3.Dot(normal_far , point - (fbr + normal_far * offset)) > 0)
                return false;

            // When the near distance is above 5, the side planes pass through near corners.
            // Otherwise each reference point slides along its side edge between the near and far
            // corners.
            if (Math.Abs(near) > 5)
            {
                if (Double3.Dot(normal_left, point - (nbl + normal_left * offset)) > 0)
                    return false;
                if (Double3.Dot(normal_right, point - (nbr + normal_right * offset)) > 0)
                    return false;
                if (Double3.Dot(normal_top, point - (ntr + normal_top * offset)) > 0)
                    return false;
                if (Double3.Dot(normal_bottom, point - (nbr + normal_bottom * offset)) > 0)
                    return false;
            }
            else
            {
                //Interpolation should also be good if tiny near distances
                double near_interp = Math.Min(1, (point.Dist(eye) - near) / (far - near));
                // near_interp is the point's distance past near as a fraction of the depth, capped
                // at 1 but not clamped below 0. E.g. near 1, far 101 and a point 51 from the eye
                // give 0.5, putting the reference midway between the near and far corners.
                double far_interp = 1 - near_interp;

                if (Double3.Dot(normal_left, point - ((fbl * near_interp) + (nbl * far_interp) + normal_left * offset)) > 0)
                    return false;
                if (Double3.Dot(normal_right, point - ((fbr * near_interp) + (nbr * far_interp) + normal_right * offset)) > 0)
                    return false;
                if (Double3.Dot(normal_top, point - ((ftr * near_interp) + (ntr * far_interp) + normal_top * offset)) > 0)
                    return false;
                if (Double3.Dot(normal_bottom, point - ((fbr * near_interp) + (nbr * far_interp) + normal_bottom * offset)) > 0)
                    return false;
            }

            // Refinement that runs only when far is below 10000. A point beyond the far face and
            // also past a side plane is accepted only within offset of the far edge chosen below.
            if (far < 10000)
            {
                if (Double3.Dot(normal_far, point - fbr) > 0)
                {
                    // Both ends start at the same corner. If no side plane is crossed they stay
                    // equal, so e_len is zero, the edge check is skipped and the point passes.
                    Calbedex.Shared.Geometry3D.Double3 lep = fbr; //closest edge point
                    Calbedex.Shared.Geometry3D.Double3 rep = fbr; //closest edge point
                    if (Double3.Dot(normal_left, point - fbl) > 0)
                    {
                        lep = fbl;
                        rep = ftl;
                    }
                    else if (Double3.Dot(normal_right, point - fbr) > 0)
                    {
                        rep = ftr;
                    }
                    // A top or bottom crossing replaces or adjusts the edge chosen from the
                    // left/right tests.
                    if (Double3.Dot(normal_top, point - ftl) > 0)
                    {
                        lep = ftl;
                        rep = ftr;
                    }
                    else if (Double3.Dot(normal_bottom, point - fbl) > 0)
                    {
                        rep = fbl;
                    }
                    double e_len = lep.Dist(rep);
                    if (e_len > 0)
                    {
                        // Cross-product length over edge length is the distance from the point to
                        // the line through both corners; e.g. a point 3 off an edge 4 long gives
                        // 12 / 4 = 3.
                        double dist = Double3.Cross(point - lep, point - rep).Length() / e_len;
                        if (dist > offset)
                            return false;
                    }
                }
            }

            return true;
        }

        //my version uses the knowledge about a box being axis-aligned
        public bool BoxVisible(AABB box)
        {
            //Box normally dont rotate, it makes no sense in a map, but a tiger that is rotated is sortof a box in our case
            if (BoxIntersecting(box) == IntersectStatus.Outside)
                return false;
            // Any result other than Outside, Intersecting included, counts as visible.
            return true;
        }
        public bool BoxInside(AABB box)
        {
            // Converts to AABBox and requires all eight box corners to pass Inside.
            return BoxInside(new AABBox(box.Min.ToVector3(), box.Max.ToVector3()));
        }
        public IntersectStatus BoxIntersecting(AABB box)
        {
            return BoxIntersecting(new AABBox(box.Min.ToVector3(),box.Max.ToVector3()));
        }
        public bool BoxVisible(AABBox box)
        {
            //Box normally dont rotate, it makes no sense in a map, but a tiger that is rotated is sortof a box in our case
            if (BoxIntersecting(box) == IntersectStatus.Outside)
                return false;
            return true;
        }
        public IntersectStatus BoxIntersecting(AABBox box)
        {
            // Normals and offsets are listed in matching order, so index i pairs each plane with
            // its offset.
            Calbedex.Shared.Geometry3D.Double3[] normals = new Calbedex.Shared.Geometry3D.Double3[]{ normal_near, normal_far, normal_left, normal_right, normal_top, normal_bottom };
            double[] offsets = new double[] { near_d, far_d, left_d, right_d, top_d, bottom_d };
            bool intersecting = false;
            
            //Test all side aginst box
            Calbedex.Shared.Geometry3D.Double3 res_p = box.min.ToDouble3();
            // Twice the centre equals min + max, so res_n - p below is the box corner opposite p.
            Calbedex.Shared.Geometry3D.Double3 res_n = box.GetCenter().ToDouble3() *2;

            for (int i = 0; i < 6; i++)
            {
                //cache values for N and P so no recalculations are needed for every test
                Calbedex.Shared.Geometry3D.Double3 p = res_p;
                // Per axis, picks the coordinate that minimizes Dot(normal, p): min for a
                // non-negative component and max for a negative one, giving the corner deepest
                // inside this plane.
                if (normals[i].X < 0)
                    p.X = box.max.X;
                if (normals[i].Y < 0)
                    p.Y = box.max.Y;
                if (normals[i].Z < 0)
                    p.Z = box.max.Z;

                // If even that corner is not below the offset, the whole box is outside this
                // plane. A box just touching the plane, or a NaN, also yields Outside.
                if (!(Double3.Dot(normals[i], p) < offsets[i]))
                    return IntersectStatus.Outside;

                // If the opposite corner lies beyond the plane, the box straddles it.
                if (Double3.Dot(normals[i], res_n-p) > offsets[i])
                    intersecting = true;
            }

            //Test all corners are beyond planes against boxes if intersecting
            if (intersecting)
            {
                // Plane tests alone can report Intersecting for a box outside near a frustum edge.
                // If all eight frustum corners lie beyond the same box face, the two cannot
                // overlap, so the result becomes Outside.
                Calbedex.Shared.Geometry3D.Double3[] points = { nbr, ntr, ntl, nbl, fbr, ftr, ftl, fbl };

                int outside = 0;
                foreach (Calbedex.Shared.Geometry3D.Double3 p in points)
                {
                    if (p.X > box.max.X)
                        outside++;
                }
                if (outside == 8)
                    return IntersectStatus.Outside;

                outside = 0;
                foreach (Calbedex.Shared.Geometry3D.Double3 p in points)
                {
                    if (p.X < box.min.X)
                        outside++;
                }
                if (outside == 8)
                    return IntersectStatus.Outside;

                outside = 0;
                foreach (Calbedex.Shared.Geometry3D.Double3 p in points)
                {
                    if (p.Y > box.max.Y)
                        outside++;
                }
                if (outside == 8)
                    return IntersectStatus.Outside;

                outside = 0;
                foreach (Calbedex.Shared.Geometry3D.Double3 p in points)
                {
                    if (p.Y < box.min.Y)
                        outside++;
                }
                if (outside == 8)
                    return IntersectStatus.Outside;

                outside = 0;
                foreach (Calbedex.Shared.Geometry3D.Double3 p in points)
                {
                    if (p.Z > box.max.Z)
                        outside++;
                }
                if (outside == 8)
                    return IntersectStatus.Outside;

                outside = 0;
                foreach (Calbedex.Shared.Geometry3D.Double3 p in points)
                {
                    if (p.Z < box.min.Z)
                        outside++;
                }
                if (outside == 8)
                    return IntersectStatus.Outside;
            }

            // Inside only when no plane was straddled.
            if (!intersecting)
                return IntersectStatus.Inside;
            else
                return IntersectStatus.Intersecting;
        }
        public bool BoxInside(AABBox box)
        {
            // One failing corner makes the result false.
            foreach (Vector3 v in box.GetCorners())
            {
                if (!Inside(v.ToDouble3()))
                    return false;
            }
            return true;
        }
        public List<IVisual> GetVisible(List<VarInstance> vars)
        {
            List<IVisual> visuals = new List<IVisual>();
            // FindIVisuals fills the list passed by ref from the given variables.
            Tools.FindIVisuals(vars, ref visuals);
            List<IVisual> vis_list = new List<IVisual>();
            foreach (IVisual ivis in visuals)
            {
                Calbedex.Shared.Geometry3D.Double3 dCenter = ivis.GetWCenter().ToDouble3();
                float size = ivis.GetWRadius();
                // Keeps visuals whose bounding sphere (world centre and radius) reaches into the
                // frustum, with the radius as the outward tolerance.
                if (OffsetInside(dCenter, size))
                    vis_list.Add(ivis);
            }
            return vis_list;
        }
        public bool IsAllVisible(List<IVisual> ivisuals)
        {
            foreach (IVisual ivisual in ivisuals)
            {
                Calbedex.Shared.Geometry3D.Double3 dCenter = ivisual.GetWCenter().ToDouble3();
                float size = ivisual.GetWRadius();
                // Stops at the first sphere fully outside; an empty list gives true.
                if (!OffsetInside(dCenter, size))
                    return false;
            }
            return true;
        }
        public bool IsAllIncluded(List<IVisual> ivisuals)
        {
            foreach (IVisual ivisual in ivisuals)
            {
                Calbedex.Shared.Geometry3D.Double3 dCenter = ivisual.GetWCenter().ToDouble3();
                float size = ivisual.GetWRadius();
                // A negative offset requires the whole sphere inside. Visuals with zero or
                // negative radius are skipped and so count as included.
                if (size > 0)
                {
                    if (!OffsetInside(dCenter, -size))
                        return false;
                }
            }
            return true;
        }
        public static void ZoomAll(Scene scene, float aspectratio, out Matrix viewmatrix, out Matrix projectionmatrix)
        {
            List<IVisual> ivisuals = new List<IVisual>();
            // Gathers every visual reachable from the scene's item class variables.
            Tools.FindIVisuals(scene.item_class.Variables, ref ivisuals);

            VConfig.Graphics3D.AABBox sum_box = new VConfig.Graphics3D.AABBox();
            foreach (IVisual vis in ivisuals)
            {
                // Each local box is rotated about Y by the in-plane angle, shifted by the world
                // centre minus the local box centre, and merged into sum_box.
                float rotation = vis.GetRotationInPlane();
                Matrix R = Matrix.RotationY(rotation);
                VConfig.Graphics3D.AABBox r_box = new VConfig.Graphics3D.AABBox();
                r_box.ExpandTransformed(vis.GetLocalAABBox(), R);
                r_box.min += vis.GetWCenter() - vis.GetLocalAABBox().GetCenter();
                r_box.max += vis.GetWCenter() - vis.GetLocalAABBox().GetCenter();

                sum_box.Expand(r_box);
            }

            Vector3 center = (sum_box.min + sum_box.max) * 0.5f;
            // The camera sits 20 above the box centre looking straight down at height 0 with -Z as
            // up. Screen width then follows world X and screen height follows world Z.
            Vector3 camera_pos = new Vector3(center.X, 20, center.Z);
            Vector3 target_pos = new Vector3(center.X, 0, center.Z);
            Vector3 up = new Vector3(0, 0, -1);

            viewmatrix = Matrix.LookAtRH(camera_pos, target_pos, up);

            float size_x = sum_box.max.X - sum_box.min.X;
            float size_z = sum_box.max.Z - sum_box.min.Z;

            // Grows whichever extent is short so that width over height equals aspectratio; e.g.
            // width 10, depth 4 and aspect 2 give fy 5 > 4, so depth becomes 5.
            float fy = size_x / aspectratio;
            if (fy > size_z)
                size_z = size_x / aspectratio;
            else
                size_x = size_z * aspectratio;

            // Adds a 20% margin, so the example gives 12 by 6. The 0 to 30 depth range spans from
            // the camera down to 10 below height 0.
            projectionmatrix = Matrix.OrthoRH(size_x * 1.2f, size_z * 1.2f, 0f, 30f);
        }
    }
}
