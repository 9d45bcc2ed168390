/*
 * Computes Boolean combinations (union, intersection, difference, split) of two triangle meshes
 * given as MeshBuilder objects. Each mesh is copied into a pool of shared Vertex objects and
 * polygon Faces that carry plane equations. Combine cuts every face of A along the planes of
 * intersecting faces of B, and then cuts B against an unsplit copy of A. SelectFaces classifies
 * each resulting polygon against the other original mesh with a ray query and keeps or flips it
 * according to the operation, pooling the survivors into a fresh object. ToMeshBuilder drops
 * unreferenced vertices and fan-triangulates the polygons back into a MeshBuilder; UpdateAABB must
 * run before Split, which rejects work by bounding box.
 */
using System;
using System.Collections.Generic;
using VConfigData.DXUtils;
using SlimDX;

namespace VConfig.Graphics3D.GeoTools
{
    public class CSGObjectOld
    {
        /// <summary>
        /// A mesh vertex held by reference by every face that uses it, so a vertex welded by
        /// AddLinkVertex is shared by all those faces; index only has meaning after CleanVertices
        /// has numbered the pool.
        /// </summary>
        private class Vertex
        {
            /// <summary>
            /// Edge is assigned to vertices lying within tolerance of a splitting plane and to
            /// vertices created on a cut; only Edge vertices are candidates for reuse in
            /// AddLinkVertex.
            /// </summary>
            public enum State
            {
                Unknown = 0,
                Inside = 1,
                Outside = 2,
                Edge = 3,
            }

            public CustomVertex.PositionNormalTextured vertex;
            public State state;
            public List<Vertex> neighbours = new List<Vertex>();
            /// <summary>
            /// Stays -1 until CleanVertices assigns the vertex its position in the compacted pool;
            /// ToMeshBuilder uses it as the output vertex index.
            /// </summary>
            public int index = -1;

            public Vertex(CustomVertex.PositionNormalTextured v)
            {
                vertex = v;
            }

            public void MarkRegion(State s)
            {
                state = s;
                foreach (Vertex v in neighbours)
                {
                    if (v.state == State.Unknown)
                        MarkRegion(s);
                }
            }
        }

        /// <summary>
        /// Split keeps every face of the cut object regardless of position; the other operations
        /// choose faces by their FacePosition code in SelectFaces.
        /// </summary>
        public enum Operation
        {
            Union,
            Intersection,
            Difference,
            Split
        }

        /// <summary>
        /// A planar polygon whose vertices are kept in winding order; normal and planed hold the
        /// plane equation dot(normal, p) + planed = 0 and are not recomputed when SplitFace
        /// replaces the vertex list, since both pieces lie in the original plane.
        /// </summary>
        private class Face
        {
            public Vector3 normal;
            public float planed;
            /// <summary>
            /// Built lazily by the aabb property, so faces created in SplitFace without an InitBB
            /// call still get a box on first use.
            /// </summary>
            private AABBox _aabb;

            public Vertex GetVertex(int i)
            {
                // Wraps any index into range, including negatives down to -256 times the count,
                // which SplitFace relies on when it walks backwards: with 3 vertices, i = -1 gives
                // (-1 + 768) % 3 = 2, the last vertex.
                return vertices[(i + vertices.Count * 256) % vertices.Count];
            }

            public AABBox aabb
            {
                get
                {
                    if (_aabb == null)
                        InitBB();
                    return _aabb;
                }
            }
            public Vector3 center
            {
                get
                {
                    Vector3 c = new Vector3();
                    foreach (Vertex v in vertices)
                    {
                        c += v.vertex.Position;
                    }
                    // Arithmetic mean of the vertex positions, used by FacePosition as the first
                    // probe point on the face.
                    return c * (1 / (float)vertices.Count);
                }
            }

            public List<Vertex> vertices = new List<Vertex>();

            public void Init()
            {
                // Sums the cross products of a triangle fan from vertex 0; each term is twice a
                // fan triangle's area along the normal, so the sum is an area-weighted normal for
                // the whole polygon. Fewer than three vertices leave it zero.
                normal = new Vector3();
                //inefficient
                for (int i = 2; i < vertices.Count; i++)
                {
                    normal += Vector3.Cross(vertices[i - 1].vertex.Position - vertices[0].vertex.Position,
                        vertices[i].vertex.Position - vertices[0].vertex.Position);
                }
                normal.Normalize();
                // Chosen so that SignedDistance of vertex 0 is zero; points on the normal's side
                // get positive distances.
                planed = -Vector3.Dot(normal, vertices[0].vertex.Position);
            }

            public void InitBB()
            {

                // Reuses the existing box after a split changes the vertex list, resetting it
                // rather than allocating a new one.
                if (_aabb == null)
                    _aabb = new AABBox();
                else
                    _aabb.Reset();

                foreach (Vertex v in vertices)
                {
                    _aabb.Expand(v.vertex.Position);
                }
            }

            /// <summary>
            /// Reverses winding and negates the plane so the face points the other way; the
            /// bounding box needs no change because the vertex set is the same. SelectFaces uses
            /// this on kept faces of the second object in a difference.
            /// </summary>
            public void Flip()
            {
                List<Vertex> nv = new List<Vertex>();
                for (int i = vertices.Count - 1; i >= 0; i--)
                {
                    nv.Add(vertices[i]);
                }
                vertices = nv;
                normal = -normal;
                planed = -planed;
            }

            public float SignedDistance(Vector3 p)
            {
                return Vector3.Dot(normal, p) + planed;
            }

            /// <summary>
            /// Classifies a point as behind (-1), in front (1) or on (0) the plane, where on means
            /// within tau of it in either direction.
            /// </summary>
            public int PlaneSide(Vector3 p, float tau)
            {
                float d = SignedDistance(p);
                if (d < -tau)
                    return -1;
                else if (d > tau)
                    return 1;
                else
                    return 0;
            }

            /// <summary>
            /// Finds where segment a-b crosses the plane and builds a full vertex there. t * ablen
            /// is the crossing's distance from a, so a crossing within tau of a returns -1 and one
            /// within tau of b returns 1, leaving dest as a default vertex so the caller reuses the
            /// endpoint; otherwise position, normal (renormalized) and texture coordinates are
            /// blended and 0 is returned. Example: a at distance 2 and b at -2 give t = -2 / -4 =
            /// 0.5, the midpoint.
            /// </summary>
            public int PlaneIntersect(CustomVertex.PositionNormalTextured a, CustomVertex.PositionNormalTextured b,
                out CustomVertex.PositionNormalTextured dest, float tau)
            {
                dest = new CustomVertex.PositionNormalTextured();

                Vector3 ab = b.Position - a.Position;
                float ablen = ab.Length();

                float t = -(Vector3.Dot(normal, a.Position) + planed) / Vector3.Dot(normal, ab);
                if (t * ablen < tau)
                    return -1;
                else if (t * ablen > ablen - tau)
                    return 1;

                dest.Position = a.Position + ab * t;
                dest.Normal = a.Normal * (1 - t) + b.Normal * t;
                dest.Normal.Normalize();
                dest.Tu = a.Tu * (1 - t) + b.Tu * t;
                dest.Tv = a.Tv * (1 - t) + b.Tv * t;

                return 0;
            }

            /// <summary>
            /// Reports whether f's vertices fall on both sides of this plane. sq holds the side of
            /// the first vertex and is replaced by later ones while it is still 0. With touch, a
            /// product of 0 also counts, so a vertex on the plane makes it true; without touch, two
            /// strictly opposite sides are needed. Example with touch: sides 1 then 0 give 1 * 0 =
            /// 0, so true.
            /// </summary>
            public bool IsSplitting(Face f, bool touch, float tau)
            {
                int sq = PlaneSide(f.vertices[0].vertex.Position, tau);
                for (int i = 1; i < f.vertices.Count; i++)
                {
                    int sc = PlaneSide(f.vertices[i].vertex.Position, tau);
                    if ((touch && sq * sc <= 0) || (!touch && sq * sc < 0))
                    {
                        return true;
                    }
                    if (sq == 0)
                        sq = sc;
                }
                return false;
            }

            /// <summary>
            /// Cheap box rejection first; then each plane must cut or touch the other face, the
            /// reverse test using zero tolerance.
            /// </summary>
            public bool Intersect(Face face, float tau)
            {
                if (!aabb.Intersect(face.aabb))
                    return false;
                else
                    return IsSplitting(face, true, tau) && face.IsSplitting(this, true, 0);
            }
        }
        #region Private

        /// <summary>
        /// Vertex pool shared by the faces; cut vertices are appended here by AddLinkVertex, and
        /// unreferenced entries are only removed by CleanVertices.
        /// </summary>
        private List<Vertex> vertices = new List<Vertex>();
        private List<Face> faces = new List<Face>();
        /// <summary>
        /// Box of the whole object, filled by UpdateAABB; Split uses it for early rejection, and
        /// SplitFace does not update it.
        /// </summary>
        private AABBox aabb = new AABBox();
        #endregion

        private CSGObjectOld()
        {
        }

        /// <summary>
        /// Each triangle becomes a three-vertex face referencing the pool entry at its index, so
        /// triangles sharing an index share one Vertex object.
        /// </summary>
        private CSGObjectOld(MeshBuilder mesh)
        {
            foreach (CustomVertex.PositionNormalTextured v in mesh.Vertices)
            {
                vertices.Add(new Vertex(v));
            }
            foreach (MeshBuilder.Face f in mesh.Faces)
            {
                Face ff = new Face();
                ff.vertices.Add(vertices[f.a]);
                ff.vertices.Add(vertices[f.b]);
                ff.vertices.Add(vertices[f.c]);
                ff.Init();
                faces.Add(ff);
            }
        }

        /// <summary>
        /// Fan-triangulates each polygon from its first vertex, so a face with n vertices yields n
        /// - 2 triangles; the indices come from CleanVertices, which must run first.
        /// </summary>
        private MeshBuilder ToMeshBuilder()
        {
            CleanVertices();
            MeshBuilder dest = new MeshBuilder();

            foreach (Vertex v in vertices)
            {
                dest.Vertices.Add(v.vertex);
            }
            foreach (Face f in faces)
            {
                for (int i = 2; i < f.vertices.Count; i++)
                {
                    dest.Faces.Add(new MeshBuilder.Face(f.vertices[0].index, f.vertices[i - 1].index, f.vertices[i].index));
                }
            }
            dest.SetDirty();
            return dest;
        }

        /// <summary>
        /// Compacts the pool to the vertices some face references and renumbers them. Example: pool
        /// A, B, C with B unused ends as A = 0, C = 1 with B removed.
        /// </summary>
        private void CleanVertices()
        {
            foreach (Vertex v in vertices)
            {
                v.index = -1;
            }
            foreach (Face f in faces)
            {
                for (int i = 0; i < f.vertices.Count; i++)
                {
                    // 0 here only flags the vertex as used; the real index is assigned in the next
                    // loop.
                    f.GetVertex(i).index = 0;
                }
            }
            // i only advances when an entry is kept, because RemoveAt shifts the following entries
            // down.
            for (int i = 0; i < vertices.Count; )
            {
                if (vertices[i].index != -1)
                    vertices[i].index = i++;
                else
                    vertices.RemoveAt(i);
            }
        }

        /// <summary>
        /// Welds a new cut vertex to an existing Edge vertex when position, normal and texture
        /// coordinates all match within tau, so cutting an edge shared by two neighbouring faces
        /// produces one shared vertex rather than two; otherwise the vertex is appended to the
        /// pool.
        /// </summary>
        private Vertex AddLinkVertex(CustomVertex.PositionNormalTextured vertex, float tau)
        {
            float tau2 = tau * tau;
            foreach (Vertex v in vertices)
            {
                if (v.state != Vertex.State.Edge)
                    continue;
                if ((v.vertex.Position - vertex.Position).LengthSquared() > tau2)
                    continue;
                if (Math.Abs(v.vertex.Tu - vertex.Tu) > tau)
                    continue;
                if (Math.Abs(v.vertex.Tv - vertex.Tv) > tau)
                    continue;
                if ((v.vertex.Normal - vertex.Normal).LengthSquared() > tau2)
                    continue;
                return v;
            }

            Vertex nv = new Vertex(vertex);
            vertices.Add(nv);
            return nv;
        }

        private void UpdateAABB()
        {
            aabb.Reset();
            foreach (Vertex v in vertices)
            {
                aabb.Expand(v.vertex.Position);
            }
        }

        /// <summary>
        /// Cuts face along the splitter's plane: the part on the positive side stays in face and
        /// the part on the negative side becomes a new face appended to faces. Vertices within tau
        /// of the plane are marked Edge along the way.
        /// </summary>
        private bool SplitFace(Face face, Face splitter)
        {
            const float tau = 0.0001f;

            // D tracks the largest signed distance and maxindex its vertex; D2 tracks the
            // smallest.
            float D = Single.MinValue;
            float D2 = -D;
            int maxindex = 0;

            int verts = face.vertices.Count;

            for (int i = 0; i < verts; i++)
            {
                float d = splitter.SignedDistance(face.GetVertex(i).vertex.Position);

                if (d > D)
                {
                    maxindex = i;
                    D = d;
                }

                if (d < tau && d > -tau)
                {
                    face.GetVertex(i).state = Vertex.State.Edge;
                }

                if (d < D2)
                {
                    D2 = d;
                }
            }

            // If no vertex is clearly above or none clearly below the plane, the face is left as
            // it is.
            if (D < tau || D2 > -tau)
            {
                //Face does not cross the splitter
                return true;
            }

            //Find verts
            int startindex = maxindex;
            // Walks backwards from the farthest positive vertex until one is not strictly
            // positive; this ends because the check above guarantees a vertex below -tau. If that
            // vertex is negative, startindex steps back to the last positive one and sindex1 keeps
            // the negative one; if it lies on the plane, both point at it and it joins both
            // halves.
            int p = 1;
            do
                p = splitter.PlaneSide(face.GetVertex(--startindex).vertex.Position, tau);
            while (p > 0);
            int sindex1 = startindex;
            if (p < 0)
                startindex++;

            // Same walk forwards, leaving endindex on the last vertex of the positive run and
            // eindex1 on the first vertex after it.
            int endindex = maxindex;
            int n = 1;
            do
                n = splitter.PlaneSide(face.GetVertex(++endindex).vertex.Position, tau);
            while (n > 0);
            int eindex1 = endindex;
            if (n < 0)
                endindex--;

            Vertex nvert0 = null;
            Vertex nvert1 = null;

            // A crossing edge needs a vertex on the plane. A crossing within tau of the positive
            // end makes that vertex shared by both halves; one within tau of the negative end
            // moves the negative vertex into the positive half; otherwise a welded link vertex is
            // created.
            if (p < 0)
            {
                //Link vertex on clipping plane
                CustomVertex.PositionNormalTextured nv;
                switch (splitter.PlaneIntersect(face.GetVertex(startindex).vertex, face.GetVertex(sindex1).vertex, out nv, tau))
                {
                    case -1:
                        sindex1 = startindex;
                        break;
                    case 1:
                        startindex = sindex1;
                        break;
                    case 0:
                        nvert0 = AddLinkVertex(nv, tau);
                        nvert0.state = Vertex.State.Edge;
                        break;
                }
            }

            // Same handling for the edge leaving the positive run.
            if (n < 0)
            {
                CustomVertex.PositionNormalTextured nv;
                switch (splitter.PlaneIntersect(face.GetVertex(endindex).vertex, face.GetVertex(eindex1).vertex, out nv, tau))
                {
                    case -1:
                        eindex1 = endindex;
                        break;
                    case 1:
                        endindex = eindex1;
                        break;
                    case 0:
                        nvert1 = AddLinkVertex(nv, tau);
                        nvert1.state = Vertex.State.Edge;
                        break;
                }
            }

            //Combine vertices
            List<Vertex> fv0 = new List<Vertex>();
            if (nvert0 != null)
                fv0.Add(nvert0);
            // fv0 is the positive piece in original winding order: entry cut vertex, the run
            // startindex..endindex, then the exit cut vertex; endindex becomes an exclusive stop.
            // Example for a triangle with distances +1, -1, -1: maxindex is 0, the walks stop at
            // -1 and 1, so fv0 = [nvert0, v0, nvert1] and fv1 = [nvert1, v1, v2, nvert0].
            startindex = ((startindex % verts) + verts) % verts;
            endindex = (((endindex + 1) % verts) + verts) % verts;
            for (int i = startindex; i % verts != endindex; i++)
            {
                fv0.Add(face.GetVertex(i));
            }
            if (nvert1 != null)
                fv0.Add(nvert1);

            List<Vertex> fv1 = new List<Vertex>();
            if (nvert1 != null)
                fv1.Add(nvert1);
            // fv1 is the negative piece, running from eindex1 round to sindex1 and closed by the
            // two cut vertices in the opposite order.
            eindex1 = ((eindex1 % verts) + verts) % verts;
            sindex1 = (((sindex1 + 1) % verts) + verts) % verts;
            for (int i = eindex1; i % verts != sindex1; i++)
            {
                fv1.Add(face.GetVertex(i));
            }
            if (nvert0 != null)
                fv1.Add(nvert0);

            // Removes later entries equal to the first vertex so the polygon does not repeat it.
            for (int i = fv0.Count - 1; i > 0; i--)
            {
                if (fv0[0].Equals(fv0[i]))
                    fv0.RemoveAt(i);
            }

            for (int i = fv1.Count - 1; i > 0; i--)
            {
                if (fv1[0].Equals(fv1[i]))
                    fv1.RemoveAt(i);
            }

            // If either piece has fewer than three vertices, no cut is made and the face keeps its
            // original vertices.
            if (fv0.Count < 3 || fv1.Count < 3)
                return true;



            face.vertices.Clear();
            foreach (Vertex v in fv0)
            {
                face.vertices.Add(v);
            }
            // Refreshes the box for the reduced face; the new face gets its box lazily.
            face.InitBB();

            Face nface = new Face();
            // Both pieces lie in the original plane, so the plane equation is copied rather than
            // recomputed.
            nface.normal = face.normal;
            nface.planed = face.planed;
            foreach (Vertex v in fv1)
            {
                nface.vertices.Add(v);
            }
            // Appending lets Split's loop reach the new face later and test it against the
            // remaining target faces.
            faces.Add(nface);

            return true;
        }


        /// <summary>
        /// Cuts every face of this object by each target face it intersects. faceoffsets[i] is the
        /// first target face that face i still has to be tested against: original faces start at 0,
        /// and pieces made while cutting by target face j start at j + 1, since their parent was
        /// already cut by the earlier ones. faces.Count is re-read each pass, so appended pieces
        /// are handled in the same loop. Returns false once the face count exceeds maxfaces,
        /// leaving the object partly split.
        /// </summary>
        private bool Split(CSGObjectOld target, int maxfaces)
        {
            if (!aabb.Intersect(target.aabb))
                return true;

            List<int> faceoffsets = new List<int>();
            for (int i = 0; i < faces.Count; i++)
            {
                faceoffsets.Add(0);
            }

            for (int i = 0; i < faces.Count; i++)
            {
                if (faces.Count > maxfaces)
                    return false;

                Face self = faces[i];
                if (!self.aabb.Intersect(target.aabb))
                    continue;

                for (int j = faceoffsets[i]; j < target.faces.Count; j++)
                {

                    Face other = target.faces[j];
                    if (!self.Intersect(other, 0.001f))
                        continue;

                    // Faces appended by SplitFace from here on are the new pieces whose offsets
                    // are recorded below.
                    int foffold = faces.Count;
                    if (!SplitFace(self, other))
                    {
                        faces.RemoveAt(i);
                        break;
                    }

                    for (int k = foffold; k < faces.Count; k++)
                    {
                        faceoffsets.Add(j + 1);
                    }

                }

            }
            return true;
        }


        /// <summary>
        /// Classifies face f against the target mesh by passing the face normal and a point on f,
        /// first its centroid, to targetMesh.Intersects. Each hit counts +1 when the hit triangle's
        /// normal points the same way as f's and -1 otherwise; a hit with Dist within tau sets
        /// boundingIntersect. The result is (boundingIntersect ? 2 : 0) + (insidecount &gt; 0 ? 1 :
        /// 2), so a touching hit with a net count of 1 gives 2 + 1 = 3. No hit at all gives 2.
        /// </summary>
        private int FacePosition(Face f, MeshBuilder target, CPUMesh targetMesh, float tau)
        {
            bool firstpass = true;

            Vector3 lpos = f.normal;
            Vector3 lneg = f.center;


            for (int current = f.vertices.Count - 1; current >= 0; current--)
            {


                if (targetMesh.Intersects(lpos, lneg, out MeshIntersect.IntersectInfo[] isectinfo, true))
                {
                    int insidecount = 0;
                    bool boundingIntersect = false;
                    bool normalIntersect = false;
                    foreach (MeshIntersect.IntersectInfo isect in isectinfo)
                    {
                        boundingIntersect |= (isect.Dist > -tau && isect.Dist < tau);
                        // Unnormalized normal of the hit target triangle from its corner
                        // positions; only its sign against f.normal matters, except in the
                        // near-zero test below, which therefore depends on triangle size.
                        Vector3 normal = Vector3.Cross(
                            target.Vertices[target.Faces[isect.Id].b].Position - target.Vertices[target.Faces[isect.Id].a].Position,
                            target.Vertices[target.Faces[isect.Id].c].Position - target.Vertices[target.Faces[isect.Id].a].Position
                            );
                        float angleval = Vector3.Dot(f.normal, normal);
                        if (angleval > -tau && angleval < tau)
                        {
                            normalIntersect |= firstpass;
                        }
                        insidecount += angleval > 0 ? 1 : -1;
                    }
                    // A hit triangle nearly perpendicular to f makes the count unreliable, so the
                    // probe point moves halfway between the centroid and another vertex and the
                    // query repeats; once current reaches 0 the last count is used, so there is at
                    // most one pass per vertex.
                    if (normalIntersect && current > 0)
                    {
                        lneg = (f.center + f.GetVertex(current).vertex.Position) * 0.5f;
                    }
                    else
                    {
                        return (boundingIntersect ? 2 : 0) + (insidecount > 0 ? 1 : 2);
                    }
                }
                else
                {
                    return 2;
                }
            }
            return 2;
        }

        /// <summary>
        /// Moves this object's vertices and the faces chosen for the operation into dest,
        /// classifying each face against the other object's original mesh. Vertices are all copied;
        /// those not used by a kept face are removed later by CleanVertices. The secondary operand
        /// drops the codes 3 and 4 that the primary may keep for union and intersection, so a
        /// shared surface is emitted once, and for difference keeps faces with code 1 flipped.
        /// </summary>
        private void SelectFaces(CSGObjectOld dest, MeshBuilder target, Operation operation, bool secondary)
        {
            const float tau = 0.0001f;

            foreach (Vertex v in vertices)
            {
                dest.vertices.Add(v);
            }

            // Built once per call and reused for every face's ray query.
            CPUMesh targetMesh = target.GenerateCPUMesh(false, false);

            foreach (Face f in faces)
            {
                bool ins = false;
                // Split keeps every face, so the result is this object cut along the other's
                // surface.
                if (operation == Operation.Split)
                {
                    ins = true;
                }
                else
                {
                    int pos = FacePosition(f, target, targetMesh, tau);
                    if (pos == 1 || pos == 2)
                    {
                        for (int i = 0; i < f.vertices.Count; i++)
                        {
                            if (f.GetVertex(i).state == Vertex.State.Unknown)
                                f.GetVertex(i).MarkRegion(pos == 1 ? Vertex.State.Inside : Vertex.State.Outside);
                        }
                    }

                    if (!secondary)
                    {
                        switch (operation)
                        {
                            case Operation.Union:
                                if (pos == 2 || pos == 3)
                                {
                                    ins = true;
                                }
                                break;
                            case Operation.Intersection:
                                if (pos == 1 || pos == 3)
                                {
                                    ins = true;
                                }
                                break;
                            case Operation.Difference:
                                if (pos == 2 || pos == 4)
                                {
                                    ins = true;
                                }
                                break;
                        }
                    }
                    else
                    {
                        switch (operation)
                        {
                            case Operation.Union:
                                if (pos == 2)
                                {
                                    ins = true;
                                }
                                break;
                            case Operation.Intersection:
                                if (pos == 1)
                                {
                                    ins = true;
                                }
                                break;
                            case Operation.Difference:
                                if (pos == 1)
                                {
                                    ins = true;
                                    f.Flip();
                                }
                                break;
                        }
                    }
                }
                if (ins)
                {
                    dest.faces.Add(f);
                }
            }
        }

        public static MeshBuilder Combine(MeshBuilder am, MeshBuilder bm, Operation operation)
        {
            // Runs with bail-out off, so the face limit is 100000000.
            return Combine(am, bm, operation, false);
        }
        // last parameter for true allows uneven invalid meshbuilders to fail
        public static MeshBuilder Combine(MeshBuilder am, MeshBuilder bm, Operation operation, bool bail_out_at_face_explosion)
        {
            // Returns null when either split exceeds its face limit. With bail-out on the limit is
            // ten times the starting face count plus 5000, so 1000 triangles allow 15000 faces.
            CSGObjectOld a = new CSGObjectOld(am);
            CSGObjectOld b = new CSGObjectOld(bm);
            a.UpdateAABB();
            b.UpdateAABB();



            // B is split against a fresh unsplit copy of A, because splitting a has already
            // replaced and added faces in a.
            CSGObjectOld a2 = new CSGObjectOld(am);
            a2.UpdateAABB();

            if (!a.Split(b, bail_out_at_face_explosion ? (a.faces.Count*10) + 5000 : 100000000))
            {
                return null;
            }

            if (!b.Split(a2, bail_out_at_face_explosion ? (b.faces.Count * 10) + 5000 : 100000000))
            {
                return null;
            }

            CSGObjectOld fdest = new CSGObjectOld();
            // Each side is classified against the other's original MeshBuilder, not its split
            // copy; both sides add to the same fdest pool.
            a.SelectFaces(fdest, bm, operation, false);
            b.SelectFaces(fdest, am, operation, true);
            MeshBuilder ret = fdest.ToMeshBuilder();

            return ret;
        }
        // last parameter for true allows uneven invalid meshbuilders to fail
        public static MeshBuilder CombineSingle(MeshBuilder am, MeshBuilder bm, Operation operation, bool bail_out_at_face_explosion = false)
        {
            // Like Combine but only A is split and selected, so the result holds A's share of the
            // operation and none of B's faces.
            CSGObjectOld a = new CSGObjectOld(am);
            CSGObjectOld b = new CSGObjectOld(bm);
            a.UpdateAABB();
            b.UpdateAABB();

            if (!a.Split(b, bail_out_at_face_explosion ? (a.faces.Count * 10) + 5000 : 100000000))
            {
                return null;
            }

            CSGObjectOld fdest = new CSGObjectOld();
            a.SelectFaces(fdest, bm, operation, false);
            MeshBuilder ret = fdest.ToMeshBuilder();

            return ret;
        }
    }
}
