/*
 * Sweeps a closed 2D profile along a 3D polyline and appends the resulting tube, with flat end
 * caps, to a MeshBuilder as vertices and triangles. Extrude walks the path in order. The first and
 * last points each get a doubled ring and a cap. Each interior point goes through GenerateTurn,
 * which adds one mitered ring or a chain of rings along a rounded arc. AddRing places each ring
 * aligned to the one before it and records its frame, and ConnectSection stitches the newest ring
 * to the previous one, so rings must be added strictly in path order.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using SlimDX.Direct3D9;using Calbedex.Shared;
using Calbedex.Shared.Geometry2D;
using VConfigData.DXUtils;
using VConfig.Shared;
using VConfigData;

namespace VConfig.Graphics3D.GeoTools
{
    public class ExtrusionEngine
    {
        /// <summary>
        /// When true, arc rings in turns are single so neighbouring sections share vertices; when
        /// false each ring is doubled so every section has its own copies.
        /// </summary>
        protected bool smoothNormals=true;
        protected float turnRadius=0.5f;
        /// <summary>
        /// Largest bend, in degrees, covered by one arc segment; the default 360 always gives zero
        /// segments, because a bend is at most 180 degrees, and so a sharp mitered corner.
        /// </summary>
        protected float maxAngle = 360f;

        /// <summary>
        /// When set, each turn also gets unsheared rings on both legs at the unscaled tangent
        /// distance, giving straight stubs around the arc.
        /// </summary>
        protected bool sockets;
        public bool Sockets { set { sockets = value; } }
        /// <summary>
        /// Cross-section points in the ring's local XY plane; their order is both the ring vertex
        /// order and the input to the cap triangulation, and Extrude needs at least three.
        /// </summary>
        protected Vector2[] profile;


        public Vector2[] Profile { set { profile = value; } }
        public float TurnRadius { set { turnRadius = value; } }
        public bool SmoothNormals { set { smoothNormals = value; } }
        public float MaxAngle { set { maxAngle = value; } }

        /// <summary>
        /// One frame per ring in creation order: rows are the local x, y and z axes, then the
        /// origin. It includes the alignment rotation but not the miter shear.
        /// </summary>
        protected List<Matrix> ringTransforms;
        protected List<Matrix> shearRingTransforms;


        protected Vector3[] path;
        protected MeshBuilder mesh;
        /// <summary>
        /// Tells the next AddRing to choose the reference profile vertex instead of aligning to a
        /// previous ring.
        /// </summary>
        protected bool firstRing;

        /// <summary>
        /// Angle in the profile plane of the reference vertex; later rings are rotated so that this
        /// vertex keeps this angle.
        /// </summary>
        protected float profileRotationBase;
        protected int profileRotationIndex;

        /// <summary>
        /// Resets the recorded frames on every call. Offsets are taken from the end of target's
        /// lists, so target may already hold geometry.
        /// </summary>
        public void Extrude(Vector3[] path, MeshBuilder target)
        {
            this.path = path;
            mesh = target;
            firstRing = true;
            ringTransforms = new List<Matrix>();
            shearRingTransforms = new List<Matrix>();

            // Runs before the validity check, so profile must already be set.
            CreateProfileMesh();


            int l = path.Length;

            //check if valid solid
            if (l < 2 || profile == null || profile.Length < 3) return;

            for (int i = 0; i < l; i++)
            {
                Vector3 v = path[i];
                if (i == 0)
                {
                    Vector3 vn = path[i + 1];
                    // Both directions are equal, so this ring gets no shear. It is doubled so the
                    // cap uses the first copy and the second copy opens the first side section.
                    AddRing(v, (vn - v), (vn - v), true);
                    Close(false,true);

                }
                else if (i == l - 1)
                {
                    Vector3 vp = path[i - 1];
                    AddRing(v, (v - vp), (v - vp), true);
                    // Joins the ring left open by the previous step to the first copy of this
                    // double ring; the second copy is capped with reversed winding so it faces
                    // away from the start cap.
                    ConnectSection(true);
                    Close(true,false);

                }
                else
                {
                    // Each turn relies on the last profile.Length vertices of the mesh being the
                    // ring still open.
                    GenerateTurn(path[i-1],v,path[i+1]);
                }
            }
            // Vertices were added directly to the public lists, so the cached bounding box must be
            // marked stale here.
            target.SetDirty();
        }

        public Matrix[] GetRingTransforms(bool withshear)
        {
            if (withshear) return shearRingTransforms.ToArray();
            else return ringTransforms.ToArray();
        }

        /// <summary>
        /// Walks the polyline through the ring origins and emits a frame every distbetween units;
        /// lenleft is the distance still to go. Example with distbetween 1, origins at x 0 and 2.5,
        /// and no restart: samples fall at 0, 1 and 2, and lenleft 0.5 carries on. Each pass
        /// consumes lenleft, so distbetween is expected to be positive.
        /// </summary>
        public Matrix[] GetRunningTransforms(float distbetween, bool restartAtRings)
        {
            List<Matrix> list = new List<Matrix>();

            if (ringTransforms.Count<2) return list.ToArray();

            // Starting at the first origin makes the first segment zero-length, so that pass only
            // adjusts lenleft.
            Vector3 prevtrans = Vector3.TransformCoordinate(new Vector3(), ringTransforms[0]);

            float lenleft = 0;
            foreach (Matrix M in ringTransforms)
            {
                if (restartAtRings) lenleft = distbetween;
                Vector3 vec = Vector3.TransformCoordinate(new Vector3(), M);
                Vector3 dir = vec - prevtrans;
                float dirlen = dir.Length();
                dir.Normalize();
                while (lenleft < dirlen)
                {
                    prevtrans += dir * lenleft;
                    dirlen -= lenleft;
                    lenleft = distbetween;
                    // M already translates to vec, so appending a translation by prevtrans - vec
                    // moves its origin to the sample point and keeps M's rotation.
                    Matrix tempM = Matrix.Translation(prevtrans-vec);
                    list.Add(M*tempM);
                }
                prevtrans = vec;
                lenleft -= dirlen;

            }
            // With restart, the end ring itself is added when the last step left distance pending.
            if (restartAtRings && lenleft>0) list.Add(ringTransforms[ringTransforms.Count-1]);
            

            return list.ToArray();

        }

        /// <summary>
        /// Points run counter-clockwise, offset by half a step; slices 4 gives 45, 135, 225 and 315
        /// degrees.
        /// </summary>
        public static Vector2[] CylinderProfile(float radius, int slices)
        {
            Vector2[] prof=new Vector2[slices];
            
            for(int i=0;i<slices;i++)
            {
                float rot=(float)((i+0.5)*Math.PI*2/slices);
                prof[i].X=(float)Math.Cos(rot)*radius;
                prof[i].Y=(float)Math.Sin(rot)*radius;
            }

            return prof;
        }

        /// <summary>
        /// z follows dir1, and for a real bend y is normal to the plane of dir1 and dir2. The shear
        /// moves local z by shear times local x, tilting the ring into the plane halfway between
        /// the two directions. For a 90 degree bend, shear is -tan 45 = -1, so a point at x 0.5
        /// moves to z -0.5.
        /// </summary>
        protected void AddRing(Vector3 center, Vector3 dir1, Vector3 dir2, bool doublering)
        {
            dir1.Normalize();
            dir2.Normalize();

            Vector3 newx, newy;
            Vector3 newz = dir1;

            // Parallel directions span no plane, so world Y serves as up, or world X when Y is
            // within about 37 degrees of the path direction.
            if (dir1 == dir2 || Vector3.Cross(dir1, dir2) == Vector3.Zero)
            {
                newy = new Vector3(0, 1, 0);
                if (Math.Abs(Vector3.Dot(newy, newz)) > 0.8f) newy = new Vector3(1, 0, 0);
                newx = Vector3.Cross(newy, newz);
                newx.Normalize();
                newy = Vector3.Cross(newz, newx);
                newy.Normalize();
            }
            else
            {
                newy = Vector3.Cross(newz, dir2);
                newy.Normalize();
                newx = Vector3.Cross(newy, newz);
                newx.Normalize();
            }


            Matrix M = Matrix.Identity;

            M.M11 = newx.X; M.M12 = newx.Y; M.M13 = newx.Z;
            M.M21 = newy.X; M.M22 = newy.Y; M.M23 = newy.Z;
            M.M31 = newz.X; M.M32 = newz.Y; M.M33 = newz.Z;
            M.M41 = center.X; M.M42 = center.Y; M.M43 = center.Z;

            float angle = 0;
            float dot = Vector3.Dot(dir1, dir2);
            // Near-straight and near-reversed bends get no shear; as the half angle nears 90
            // degrees, tan grows without bound.
            if (dot < 0.99 && dot > -0.99)
                angle = (float)Math.Acos(dot)*0.5f;
            float shear = -(float)Math.Tan(angle);

            Matrix shearM = Matrix.Identity;
            shearM.M13 = shear;
            shearM = shearM * M;

            if (firstRing)
            {
                
                // Reference is the profile vertex farthest from the origin; the strict comparison
                // keeps the first one on ties.
                float ds,dsbest=0;
                for (int i = 0; i < profile.Length; i++)
                {
                    ds = profile[i].LengthSquared();
                    if (ds > dsbest)
                    {
                        profileRotationIndex = i;
                        dsbest = ds;
                    }
                }
                profileRotationBase = (float)Math.Atan2(profile[profileRotationIndex].Y, profile[profileRotationIndex].X);

                firstRing = false;
            }
            else
            {
                // snap the ring to a consistent position around the previous one
                CustomVertex.PositionNormalTextured vert = mesh.Vertices[mesh.Vertices.Count -profile.Length + profileRotationIndex];
                
                // The previous ring's reference vertex has the same profile index within the last
                // profile.Length vertices. Its angle in the new unsheared frame, minus the base
                // angle, is the twist that lines the rings up.
                Vector3 vertpos = vert.Position;

                Matrix invM = M;
                invM.Invert();
                vertpos = Vector3.TransformCoordinate(vertpos, invM);
                float angle6 = (float)Math.Atan2(vertpos.Y, vertpos.X) - profileRotationBase;

                Matrix rotM = Matrix.RotationZ(angle6);

                // Pre-multiplying rotates within the profile plane, so both matrices get the same
                // twist.
                M = rotM * M;
                shearM = rotM * shearM;

            }



            // A double ring writes the same positions twice: one copy ends the previous section or
            // cap, the other starts the next.
            for (int j = 0; j < (doublering?2:1); j++)
            {
                for (int i = 0; i < profile.Length; i++)
                {
                    Vector3 vec = Vector3.TransformCoordinate(new Vector3(profile[i].X,profile[i].Y,0),shearM);
                    mesh.Vertices.Add(new CustomVertex.PositionNormalTextured(vec, new Vector3(), 0, 0));
                }
            }
            ringTransforms.Add(M);
            shearRingTransforms.Add(shearM);

        }

        /// <summary>
        /// Joins two consecutive rings with two triangles per profile edge; the last edge wraps to
        /// vertex 0. With oneback the rings sit one ring further back. Example with 4-point rings,
        /// 12 vertices and oneback: vertices 0–3 join 4–7, and 8–11 stay open.
        /// </summary>
        protected void ConnectSection(bool oneback)
        {
            int v0=profile.Length;
            int startindex = mesh.Vertices.Count - v0 * 2;
            if (oneback) startindex -= v0;
            for (int i=0;i<v0;i++)
            {
                int a = i;
                int b = i+v0;
                int d = ((i+1)%v0)+v0;
                int c = (i+1)%v0;
                mesh.Faces.Add(new MeshBuilder.Face(a + startindex, d + startindex, b + startindex));
                mesh.Faces.Add(new MeshBuilder.Face(a + startindex, c + startindex, d + startindex));
            }
        }


        private Vector3 GetNormal(int a, int b, int c)
        {
            return Vector3.Cross(mesh.Vertices[b].Position - mesh.Vertices[a].Position, mesh.Vertices[c].Position - mesh.Vertices[a].Position);
        }
        private bool IsPointsInside(int a, int b, int c, int first, int last)
        {
            return false;
        }

        int[] profilemesh;

        /// <summary>
        /// The triangulation is read as index triples into the profile, which Close offsets onto a
        /// ring.
        /// </summary>
        private void CreateProfileMesh()
        {
            var vectors = new Double2[profile.Length];
            for (int i = 0; i < profile.Length; i++)
            {
                vectors[i] = profile[i].ToDouble2();
            }
            var mesher = new Mesher2D();
            profilemesh = mesher.CreateMesh(vectors);

        }

        /// <summary>
        /// Caps the last ring, or the one before it with oneback; flip swaps two indices to reverse
        /// the winding.
        /// </summary>
        protected void Close(bool flip,bool oneback)
        {
            int v0 = profile.Length;
            int startindex = mesh.Vertices.Count - v0;
            if (oneback) startindex -= v0;


            for (int i = 0; i < profilemesh.Length; i += 3)
            {
                MeshBuilder.Face face = new MeshBuilder.Face(profilemesh[i] + startindex, profilemesh[i + 1] + startindex, profilemesh[i + 2] + startindex);
                if (flip)
                {
                    int temp = face.b;
                    face.b = face.c;
                    face.c = temp;
                }
                mesh.Faces.Add(face);
            }
        }


        /// <summary>
        /// Splits the arc that touches both legs into num chords. It places a ring at each chord
        /// start and a final ring where the arc meets the outgoing leg, each mitered between its
        /// neighbours. With num 0 a single ring sits at v, mitered between the legs.
        /// </summary>
        protected virtual void GenerateTurn(Vector3 vp, Vector3 v, Vector3 vn)
        {
            Vector3 dir1 = v - vp;
            Vector3 dir2 = vn - v;
            dir1.Normalize();
            dir2.Normalize();
            float angle = (float)Math.Acos(Math.Max(-1f, Math.Min(1f, Vector3.Dot(dir1, dir2))));
            // Example: maxAngle 30 and a 90 degree bend give num 3.
            int num = (int)Math.Floor(angle / (maxAngle*Math.PI / 180));

            //lets build a circular arc in the border!
            float r = turnRadius;
            // Distance from the corner to where the arc touches each leg.
            float rp = (float)Math.Tan(angle * 0.5) * r;
            float socketr = rp;
            // Shrinks the radius to fit the chords. With turnRadius 0.5, a 90 degree bend and num
            // 3, r = 0.5 / (1 + 0.2618) ≈ 0.396, and rp comes out the same.
            if (num > 0)
            {

                //now we need to scale a bit to get the line segment containing the arc.
                r = rp / (float)(Math.Tan(angle*0.5) + angle * 0.5f / num);
                rp = (float)Math.Tan(angle * 0.5) * r;

            }

            if (sockets)
            {
                AddRing(v-dir1*socketr,dir1,dir1,false);
                ConnectSection(false);
            }


            // Arc frame: x runs along the incoming leg, z is normal to the bend plane, and y
            // points into the turn. A straight-through point gives a zero cross product, but then
            // num is 0 and this frame goes unused.
            Vector3 newx = dir1;
            Vector3 newz = Vector3.Cross(dir1, dir2);
            newz.Normalize();
            Vector3 newy = Vector3.Cross(newz, newx);
            newy.Normalize();


            // The arc centre is chosen so that local (0, -r) lands on the incoming tangent point.
            Vector3 pc = v - newx * rp + newy * r;

            Matrix tempM = Matrix.Identity;

            tempM.M11 = newx.X; tempM.M12 = newx.Y; tempM.M13 = newx.Z;
            tempM.M21 = newy.X; tempM.M22 = newy.Y; tempM.M23 = newy.Z;
            tempM.M31 = newz.X; tempM.M32 = newz.Y; tempM.M33 = newz.Z;
            tempM.M41 = pc.X; tempM.M42 = pc.Y; tempM.M43 = pc.Z;

            if (num==0) rp=0;

            Vector3 prevdir = newx;
            for (int i = 0; i < num; i++)
            {
                // At theta equal to the full bend, the point lands on v + dir2 * rp.
                float theta = i * angle / num;
                float theta2 = (i + 1) * angle / num;

                Vector3 ppointA = new Vector3(
                    (float)Math.Sin(theta) * r,
                    -(float)Math.Cos(theta) * r,
                    0
                );
                Vector3 ppointB = new Vector3(
                    (float)Math.Sin(theta2) * r,
                    -(float)Math.Cos(theta2) * r,
                    0
                );

                ppointA = Vector3.TransformCoordinate(ppointA, tempM);
                ppointB = Vector3.TransformCoordinate(ppointB, tempM);

                // Add ring 1 of the segment
                AddRing(ppointA, prevdir, ppointB - ppointA, !smoothNormals);

                // Advance prevdir for next segment
                prevdir = ppointB - ppointA;

                ConnectSection(!smoothNormals);
            }


            // Mitered between the last chord, or dir1 when num is 0, and dir2.
            AddRing(v + dir2 * rp, prevdir, dir2,!smoothNormals);
            ConnectSection(!smoothNormals);

            if (sockets)
            {
                AddRing(v + dir2 * socketr, dir2, dir2, false);
                ConnectSection(false);
            }




        }


    }
}
