/*
 * Performs Boolean operations (union, intersection, difference, or cutting only) on polygon meshes
 * whose vertex positions are stored relative to an Offset. Combine first moves both operands to a
 * common offset. It then splits each operand's faces along the other's faces (Split and
 * SplitFace), welding new cut points through AddLinkVertex. Each resulting piece is classified by
 * casting a ray into the other operand's unsplit triangle mesh (FacePosition), and SelectFaces
 * moves the kept pieces into a new object, merging coincident vertices and skipping duplicate
 * faces. The result is stripped of unreferenced vertices and can be exported as a CPUMesh,
 * QuadMesh or MeshBuilder, with larger polygons fanned into triangles. Vertex.index is a scratch
 * field rewritten by many of these methods, so it only means something right after the method that
 * set it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Calbedex.Shared.Geometry3D;

using SlimDX;

using VConfigData;
using VConfigData.DXUtils;
using VConfigData.Graphics3D;
using VConfigData.Graphics3D.GeoTools;

using M = System.Math;

namespace VConfig.Graphics3D.GeoTools
{

    ///<summary>
    ///Constructive Solid Geometry object
    ///</summary>
    public class CSGObject
    {
        /// <summary>
        /// Shared vertex instances; faces hold references to these objects, so moving a vertex
        /// moves every face that uses it.
        /// </summary>
        List<Vertex> vertices = new List<Vertex>();
        /// <summary>
        /// Polygons with three or more vertices, ordered by winding; Split appends new pieces here
        /// while iterating.
        /// </summary>
        List<Face> faces = new List<Face>();

        /// <summary>
        /// Buckets faces by their first vertex so DuplicateFace only compares faces that start at
        /// the same vertex; only AddFaceForDuplicateChecking fills it, and Combine and
        /// CombineSingle clear it once selection is done.
        /// </summary>
        Dictionary<Vertex, List<Face>> firstvertexfacemap;

        /// <summary>
        /// Box around all vertex positions in offset-relative coordinates, refreshed by UpdateAABB;
        /// it is a struct, so it must be Reset before the first Expand.
        /// </summary>
        MyAABB aabb;

        /// <summary>
        /// Optional spatial index over the vertices that narrows neighbour searches; it is only
        /// built above 300 vertices and is dropped whenever positions shift or vertices are copied
        /// in wholesale, because stale entries would give wrong lookups.
        /// </summary>
        PointOctree<Vertex> octree;

        /// <summary>
        /// Vertex positions are relative to this; EnforceOffset keeps Position + Offset unchanged
        /// when it changes.
        /// </summary>
        public Double3 Offset { get; private set; }

        CSGObject()
        {
            this.Offset = Double3.Zero;
            // A default MyAABB is all zeros and would always contain the origin, so it is inverted
            // here so that the first Expand sets both corners.
            aabb.Reset();
        }

        public CSGObject(QuadMesh mesh, Double3 offset)
        {
            this.Offset = offset;
            // Vertices are created in mesh order, so the mesh's face indices A to D can index this
            // list directly.
            foreach (var v in mesh.VertexPositions)
                this.vertices.Add(new Vertex(v));
            foreach (var f in mesh.Faces)
            {
                var nf = new Face();
                nf.vertices.Add(this.vertices[f.A]);
                nf.vertices.Add(this.vertices[f.B]);
                nf.vertices.Add(this.vertices[f.C]);

                // Quads keep their fourth vertex; the face stays a single four-sided polygon
                // rather than two triangles.
                if (f.IsQuad())
                    nf.vertices.Add(this.vertices[f.D]);
                // Plane (Init) and box (InitBB) must be ready before the face can be split or
                // tested for intersection.
                nf.Init();
                nf.InitBB();
                this.faces.Add(nf);
            }
            this.UpdateAABB();
        }

        public AABBox AABB
        {
            get
            {
                return this.aabb.ToAABBox();
            }
        }

        /// <summary>
        /// Moves vertices so that world positions stay the same under the new offset; e.g. Offset
        /// (10,0,0) changed to (4,0,0) gives delta (6,0,0), and a vertex at x = 1 becomes x = 7,
        /// since 1 + 10 = 7 + 4.
        /// </summary>
        public void EnforceOffset(Double3 offset)
        {
            Double3 delta = this.Offset - offset;
            // Skips the rebuild when the offsets already match to within float.Epsilon in squared
            // length.
            if (delta.LengthSq() < float.Epsilon)
                return;

            foreach (var v in this.vertices)
                v.Position += delta;

            foreach (var f in this.faces)
            {
                // Translation changes each face's plane constant, so planes and boxes are
                // recomputed from the moved vertices.
                f.Init();
                f.InitBB();
            }

            this.Offset = offset;
            this.UpdateAABB();
            // Octree positions are now stale, so it is discarded; callers rebuild it when needed.
            this.octree = null;
        }

        /// <summary>
        /// Appends a copy of other's geometry after moving this object onto other's offset; other's
        /// positions are not changed, but its vertices' index fields are overwritten. Copied
        /// vertices are not welded to existing ones, so touching surfaces keep separate vertices.
        /// </summary>
        public void Add(CSGObject other)
        {
            this.EnforceOffset(other.Offset);

            this.vertices.Capacity = other.vertices.Count + this.vertices.Count;
            foreach (var v in other.vertices)
            {
                // Records where other's vertex lands in this list so the face loop below can map
                // face corners to the new copies.
                v.index = this.vertices.Count;
                var v2 = new Vertex(v.Position);
                this.vertices.Add(v2);
            }

            this.faces.Capacity = other.faces.Count + this.faces.Count;
            foreach (var f in other.faces)
            {
                // The face is built from the copied vertices and its plane recomputed, so it
                // shares nothing with other's faces.
                var f2 = new Face(true);
                for (int i = 0; i < f.vertices.Count; i++)
                    f2.vertices.Add(this.vertices[f.vertices[i].index]);
                f2.Init();
                f2.InitBB();
                this.faces.Add(f2);
            }
            this.UpdateAABB();
            this.octree = null;
        }

        /// <summary>
        /// Deep copy of vertices and faces; copied vertices start in state Unknown, the octree and
        /// face map are not carried over, and this object's vertex index fields are overwritten as
        /// a mapping table.
        /// </summary>
        public CSGObject Clone()
        {
            var n = new CSGObject();
            n.Offset = this.Offset;

            n.vertices.Capacity = this.vertices.Count;
            foreach (var v in this.vertices)
            {
                v.index = n.vertices.Count;
                var v2 = new Vertex(v.Position);
                n.vertices.Add(v2);
            }

            n.faces.Capacity = this.faces.Count;
            foreach (var f in this.faces)
            {
                var f2 = new Face(true);
                for (int i = 0; i < f.vertices.Count; i++)
                    f2.vertices.Add(n.vertices[f.vertices[i].index]);
                f2.Init();
                f2.InitBB();
                n.faces.Add(f2);
            }
            n.UpdateAABB();
            return n;
        }

        void BuildOctree()
        {
            // The octree covers the current box, so UpdateAABB must have run after the last
            // position change.
            this.InitOctree(aabb.ToAABBox());
            foreach (Vertex v in this.vertices)
                octree.Add(v, v.Position.ToVector3());
        }

        public int FaceCount
        {
            get
            {
                return this.faces.Count;
            }
        }

        void InitOctree(AABBox box)
        {
            // Cube side is the largest box extent plus 3% and a margin of 10, e.g. a 100 x 50 x 20
            // box gives 113; the third argument is then 0.113, but never below 0.001.
            float maxlen = (M.Max(M.Max(box.width, box.height), box.depth)) * 1.03f + 10;
            octree = new PointOctree<Vertex>(maxlen, box.GetCenter(), M.Max(0.001f, maxlen * 0.001f));
        }

        /// <summary>
        /// Triangulates each polygon as a fan around its first vertex; e.g. a quad a,b,c,d yields
        /// (a,b,c) and (a,c,d).
        /// </summary>
        public CPUMesh ToCPUMesh()
        {
            // Faces reference Vertex objects, so indices are refreshed to list positions before
            // they are written out.
            this.UpdateIndices();

            int faceindices = 0;
            // A polygon with n vertices fans into n - 2 triangles; faces with fewer than three
            // contribute none.
            foreach (var f in faces)
                faceindices += M.Max(f.vertices.Count - 2, 0);

            CPUMesh newmesh = new CPUMesh(this.vertices.Count, faceindices, false, false, false, false, false);
            for (int i = 0; i < this.vertices.Count; i++)
            {
                newmesh.Positions[i] = this.vertices[i].Position.ToVector3();
            }
            int index2 = 0;
            foreach (var f in this.faces)
            {
                for (int i = 2; i < f.vertices.Count; i++)
                {
                    newmesh.Indices[index2++] = f.vertices[0].index;
                    newmesh.Indices[index2++] = f.vertices[i - 1].index;
                    newmesh.Indices[index2++] = f.vertices[i].index;
                }
            }

            return newmesh;
        }

        public QuadMesh ToQuadMesh()
        {
            this.UpdateIndices();

            // Triangles and quads are kept as they are, polygons with more than four vertices are
            // fanned into triangles, and faces with fewer than three vertices are dropped.
            QuadMesh m = new QuadMesh(this.vertices.Count, this.faces.Count);
            for (int i = 0; i < this.vertices.Count; i++)
            {
                m.AddVertex(this.vertices[i].Position);
            }
            foreach (var f in this.faces)
            {
                if (f.vertices.Count == 3)
                    m.AddFace(f.vertices[0].index, f.vertices[1].index, f.vertices[2].index);
                else if (f.vertices.Count == 4)
                    m.AddFace(f.vertices[0].index, f.vertices[1].index, f.vertices[2].index, f.vertices[3].index);
                else if (f.vertices.Count > 4)
                {
                    for (int i = 2; i < f.vertices.Count; i++)
                    {
                        m.AddFace(f.vertices[0].index, f.vertices[i - 1].index, f.vertices[i].index);
                    }
                }
            }
            return m;
        }

        public MeshBuilder ToMeshBuilder()
        {
            this.UpdateIndices();

            // Normals are left zero and texture coordinates 0,0; each polygon is fanned into
            // triangles as in ToCPUMesh.
            MeshBuilder m = new MeshBuilder();

            m.Vertices.Capacity = this.vertices.Count;
            foreach (var v in this.vertices)
            {
                m.Vertices.Add(new CustomVertex.PositionNormalTextured(v.Position.ToVector3(), SlimDX.Vector3.Zero, 0.0f, 0.0f));
            }

            m.Faces.Capacity = this.faces.Count;
            foreach (var f in this.faces)
            {
                for (int i = 2; i < f.vertices.Count; i++)
                {
                    m.Faces.Add(new MeshBuilder.Face(f.vertices[0].index, f.vertices[i - 1].index, f.vertices[i].index));
                }
            }
            m.SetDirty();

            return m;
        }

        void UpdateIndices()
        {
            // Makes index equal to the list position, which the exporters rely on.
            for (int i = 0; i < this.vertices.Count; i++)
                this.vertices[i].index = i;
        }

        /// <summary>
        /// Drops vertices no face references and renumbers the survivors in order, so index
        /// afterwards matches the new list position.
        /// </summary>
        void CleanVertices()
        {
            // -1 marks a vertex as unused until a face is found that references it.
            foreach (var v in this.vertices)
                v.index = -1;

            foreach (var f in this.faces)
                for (int i = 0; i < f.vertices.Count; i++)
                    f.GetVertex(i).index = 0;

            List<Vertex> newvertices = new List<Vertex>(vertices.Count);
            for (int i = 0; i < vertices.Count; i++)
                if (vertices[i].index != -1)
                {
                    vertices[i].index = newvertices.Count;
                    newvertices.Add(vertices[i]);
                }
                else
                {
                    // Removed vertices are also taken out of the octree so later nearby lookups
                    // cannot return them.
                    if (octree != null)
                        octree.Remove(vertices[i]);
                }

            this.vertices = newvertices;
        }

        /// <summary>
        /// Returns an existing Edge vertex within tau of the point, or creates one; this welds the
        /// cut points of neighbouring faces split by the same plane into one shared vertex.
        /// </summary>
        Vertex AddLinkVertex(Double3 vertex, float tau)
        {
            // With an octree only vertices near the point are checked; without one the whole list
            // is scanned.
            var n = this.octree == null ? this.vertices : this.octree.GetNearby(vertex.ToVector3(), tau);
            float tausq = tau * tau;
            foreach (var v in n)
                if (v.state == Vertex.State.Edge && (v.Position - vertex).LengthSq() <= tausq)
                    return v;

            var v2 = new Vertex(vertex);
            this.vertices.Add(v2);
            if (octree != null)
                octree.Add(v2, vertex.ToVector3());
            return v2;
        }

        /// <summary>
        /// Merges a vertex from another object into this one: a vertex in the same state within tau
        /// is reused, otherwise the given instance itself is adopted, not copied. local restricts
        /// the candidates; null means the whole list.
        /// </summary>
        Vertex AddLinkVertex(Vertex vertex, float tau, List<Vertex> local = null)
        {
            var n = local ?? vertices;
            float tausq = tau * tau;
            foreach (var v in n)
                if (v.state == vertex.state && (v.Position - vertex.Position).LengthSq() <= tausq)
                    return v;

            this.vertices.Add(vertex);
            if (octree != null)
                octree.Add(vertex, vertex.Position.ToVector3());
            return vertex;
        }

        /// <summary>
        /// Reports whether a face with the same vertex instances in the same order and an identical
        /// normal is already stored; rotations of the same cycle only match because SelectFaces
        /// rotates every face to start at its lowest-indexed vertex.
        /// </summary>
        bool DuplicateFace(Face face)
        {
            List<Face> fl = this.faces;
            if (this.firstvertexfacemap != null)
            {
                // With a face map, only faces starting at the same vertex are compared; no bucket
                // means no duplicate.
                if (!this.firstvertexfacemap.TryGetValue(face.vertices[0], out fl))
                    return false;
            }
            foreach (var f in fl)
            {
                // Normals are compared exactly, so a face with the same corners but the opposite
                // winding is not treated as a duplicate.
                if (face.vertices.Count == f.vertices.Count && face.normal == f.normal)
                {
                    bool same = true;
                    for (int i = 0; i < face.vertices.Count; i++)
                    {
                        if (!ReferenceEquals(face.vertices[i], f.vertices[i]))
                        {
                            same = false;
                            break;
                        }
                    }
                    if (same)
                        return true;
                }
            }
            return false;
        }

        //Adds a face to the faces list, making sure a face map is built up for duplicate-checking
        void AddFaceForDuplicateChecking(Face face)
        {
            // Degenerate faces with fewer than three vertices are silently discarded.
            if (face.vertices.Count < 3)
                return;

            this.faces.Add(face);

            if (firstvertexfacemap == null)
                firstvertexfacemap = new Dictionary<Vertex, List<Face>>();
            List<Face> newl = null;
            if (!firstvertexfacemap.TryGetValue(face.vertices[0], out newl))
            {
                newl = new List<Face>();
                firstvertexfacemap[face.vertices[0]] = newl;
            }
            newl.Add(face);
        }

        /// <summary>
        /// With no vertices the box stays in its inverted reset state.
        /// </summary>
        void UpdateAABB()
        {
            this.aabb.Reset();
            foreach (var v in this.vertices)
                this.aabb.Expand(v.Position);
        }

        /// <summary>
        /// Cuts a face by the splitter's plane into a part on the positive side, kept in face, and
        /// a part on the negative side, appended to faces. Vertices within tau of the plane are
        /// marked Edge. It returns true in every path.
        /// </summary>
        bool SplitFace(Face face, Face splitter, float tau)
        {
            // Tracks the vertex farthest on the positive side (index) and the most negative
            // distance, to decide whether the face crosses the plane at all.
            double maximumdot = float.MinValue;
            double minimumdot = float.MaxValue;
            int index = 0;
            int vertexcount = face.vertices.Count;

            for (int i = 0; i < vertexcount; i++)
            {
                var fv = face.GetVertex(i);

                double dot = splitter.SignedDistance(fv.Position);
                if (dot > maximumdot)
                {
                    index = i;
                    maximumdot = dot;
                }
                // Vertices lying on the plane are marked Edge so later cuts and merges can reuse
                // them.
                if (dot < tau && dot > -tau)
                    fv.state = Vertex.State.Edge;
                if (dot < minimumdot)
                    minimumdot = dot;
            }

            // Entirely on one side, or only touching within tau: the face is left unchanged.
            if (maximumdot < tau || minimumdot > -tau)
            {
                return true;
            }

            // Walks backwards from the farthest positive vertex until a vertex is not on the
            // positive side; indices may go negative because GetVertex wraps them.
            int start1 = index;
            int sign_start1 = 1;
            while (sign_start1 > 0)
            {
                start1--;
                sign_start1 = splitter.PlaneSide(face.GetVertex(start1).Position, tau);
            }
            int start1p = start1;
            // If that vertex is clearly negative, start1 steps back to the last positive vertex
            // and start1p keeps the negative one, so the crossing edge is (start1, start1p); if it
            // lies on the plane, both stay on it and no new vertex is needed.
            if (sign_start1 < 0)
                start1++;
            // Same walk forwards, giving the second crossing edge (start2, start2p).
            int start2 = index;
            int sign_start2 = 1;
            while (sign_start2 > 0)
            {
                start2++;
                sign_start2 = splitter.PlaneSide(face.GetVertex(start2).Position, tau);
            }
            int start2p = start2;
            if (sign_start2 < 0)
                start2--;

            Vertex v1 = null;
            Vertex v2 = null;

            if (sign_start1 < 0)
            {
                Double3 intersect;
                // A crossing within tau of either end snaps to that existing vertex so that both
                // halves share it; otherwise a welded Edge vertex is created at the crossing.
                switch (splitter.PlaneIntersect(face.GetVertex(start1).Position, face.GetVertex(start1p).Position, out intersect, tau))
                {
                    case -1:
                        start1p = start1;
                        break;
                    case 1:
                        start1 = start1p;
                        break;
                    case 0:
                        v1 = AddLinkVertex(intersect, tau);
                        v1.state = Vertex.State.Edge;
                        break;
                }
            }

            if (sign_start2 < 0)
            {
                Double3 intersect;
                switch (splitter.PlaneIntersect(face.GetVertex(start2).Position, face.GetVertex(start2p).Position, out intersect, tau))
                {
                    case -1:
                        start2p = start2;
                        break;
                    case 1:
                        start2 = start2p;
                        break;
                    case 0:
                        v2 = AddLinkVertex(intersect, tau);
                        v2.state = Vertex.State.Edge;
                        break;
                }
            }

            // Positive half: v1, the run start1..start2, then v2. E.g. square 0..3 with distances
            // +1,+1,-1,-1 gives [v1,0,1,v2] and, below, [v2,2,3,v1].
            List<Vertex> newvertices = new List<Vertex>();
            if (v1 != null) newvertices.Add(v1);

            // The double modulo maps negative indices into 0..n-1; start2 is made exclusive by
            // adding one first.
            start1 = ((start1 % vertexcount) + vertexcount) % vertexcount;
            start2 = ((start2 + 1) % vertexcount + vertexcount) % vertexcount;

            // i can run past vertexcount; only the modulo test ends the loop, and GetVertex wraps
            // the index.
            for (int i = start1; i % vertexcount != start2; i++)
            {
                newvertices.Add(face.GetVertex(i));
            }

            if (v2 != null) newvertices.Add(v2);

            List<Vertex> newvertices2 = new List<Vertex>();
            if (v2 != null) newvertices2.Add(v2);

            // Negative half runs from start2p up to and including start1p.
            start2p = ((start2p % vertexcount) + vertexcount) % vertexcount;
            start1p = ((start1p + 1) % vertexcount + vertexcount) % vertexcount;

            for (int i = start2p; i % vertexcount != start1p; i++)
            {
                newvertices2.Add(face.GetVertex(i));
            }

            if (v1 != null) newvertices2.Add(v1);

            // Snapping can repeat the first vertex later in the list; such repeats (the same
            // instance) are removed so no zero-length edge remains.
            for (int i = newvertices.Count - 1; i > 0; i--)
            {
                if (newvertices[0].Equals(newvertices[i]))
                    newvertices.RemoveAt(i);
            }
            for (int i = newvertices2.Count - 1; i > 0; i--)
            {
                if (newvertices2[0].Equals(newvertices2[i]))
                    newvertices2.RemoveAt(i);
            }

            // If either part would be degenerate the face is left whole; vertices already added by
            // AddLinkVertex stay in the list until CleanVertices removes unreferenced ones.
            if (newvertices.Count < 3 || newvertices2.Count < 3)
                return true;

            // Both halves lie in the original plane, so normal and plane constant are kept and
            // only the boxes are recomputed.
            face.vertices = newvertices;
            face.InitBB();

            var newface = new Face(false);
            newface.normal = face.normal;
            newface.planed = face.planed;
            newface.vertices = newvertices2;
            newface.InitBB();

            // Appending lets the Split loop visit the new piece and cut it by the remaining target
            // faces.
            faces.Add(newface);

            return true;
        }

        /// <summary>
        /// Cuts every face of this object by every intersecting face of target, in place. Returns
        /// false if the face count grows past maxfaces, leaving the object partly split.
        /// </summary>
        bool Split(CSGObject target, int maxfaces, float tau)
        {
            {
                // Objects whose boxes are more than tau apart cannot cut each other.
                if (!this.aabb.Intersect(target.aabb, tau))
                    return true;
            }

            // For each face, the first target face it still has to be tested against; original
            // faces start at 0.
            var al = new List<int>();
            for (int j = 0; j < faces.Count; j++)
                al.Add(0);

            int initialfacecount = faces.Count;

            for (int i = 0; i < faces.Count; i++)
            {
                // Checked on every face so a runaway split aborts early.
                if (faces.Count > maxfaces)
                    return false;
                var face = faces[i];

                if (!face.aabb.Intersect(target.aabb, tau))
                    continue;

                bool splittable = false;

                for (int j = al[i]; j < target.faces.Count; j++)
                {
                    Face target_face = target.faces[j];
                    

                    // After a split, face keeps the positive half with a smaller box and continues
                    // against the later target faces.
                    if (face.Intersect(target_face, tau))
                    {
                        splittable = true;

                        int endpos = faces.Count;

                        // The split itself uses a tolerance a hundred times smaller than the
                        // intersection test.
                        if (!SplitFace(face, target_face, tau * 0.01f))
                        {
                            this.faces.RemoveAt(i);
                            break;
                        }

                        // New pieces were cut from a face already processed against target faces
                        // 0..j, so they resume at j + 1.
                        for (int k = endpos; k < faces.Count; k++)
                        {
                            al.Add(j + 1);
                        }
                    }
                }


            }

            return true;
        }

        /// <summary>
        /// Classifies a face against a triangle mesh by casting a ray along the face normal: 1 when
        /// the hits indicate the face lies inside the target, 2 outside, 3 when a target surface
        /// lies on the face with the same facing, 4 when it lies there with opposite facing.
        /// </summary>
        static int FacePosition(Face f, CPUMesh target, float disttau, float angletau, int idx)
        {
            bool bi = true;
            var cn = f.normal.Normalize().ToVector3();
            // The ray starts disttau behind this point, so a target surface lying exactly on the
            // face is still hit.
            var fc = f.Center.ToVector3();

            // Each pass that sees a grazing hit retries from the midpoint between the centre and
            // the next vertex, going from the last vertex down to vertex 1; the pass with v = 0
            // always returns. The final return is only reached for a face with no vertices.
            for (int v = f.vertices.Count - 1; v >= 0; v--)
            {
                MeshIntersect.IntersectInfo[] r;
                if (target.Intersects(cn, (fc) - cn * disttau, out r, true))
                {
                    // Hits are sorted by distance so that neighbouring hits can be compared below.
                    if (r.Length > 1)
                        r = r.OrderBy((x) => x.Dist).ToArray();

                    int signsum = 0;
                    int signsum2 = 0;

                    MeshIntersect.IntersectInfo lastinters = null;
                    float lastdot = 0;

                    bool hadclose = false;
                    bool hadperp = false;

                    foreach (var inters in r)
                    {
                        // Distance of the hit from the face centre rather than from the ray
                        // origin.
                        float distc = inters.Dist - disttau;
                        int t0i = target.Indices[inters.Id * 3 + 0];
                        int t1i = target.Indices[inters.Id * 3 + 1];
                        int t2i = target.Indices[inters.Id * 3 + 2];
                        // Triangle normal taken from the target's winding, so a positive dot means
                        // the ray leaves the surface through its front.
                        var normal = Vector3.Normalize(Vector3.Cross((target.Positions[t1i] - target.Positions[t0i]), (target.Positions[t2i] - target.Positions[t0i])));
                        float normdot = Vector3.Dot(cn, normal);

                        // A hit whose triangle is nearly parallel to the ray cannot be trusted, so
                        // the pass is retried from another point.
                        if (normdot > -angletau && normdot < angletau)
                        {
                            hadperp |= bi;
                        }

                        // A hit within disttau of the face means a target surface lies on the
                        // face; its facing is tallied separately in signsum2.
                        if (distc < disttau)
                        {
                            hadclose = true;
                            signsum2 += (normdot > 0 ? 1 : -1);
                        }
                        else
                        {
                            // A ray through an edge shared by two triangles hits both at almost
                            // the same distance; when the two hits face the same way and the
                            // triangles share at least two vertex indices, the second hit is
                            // ignored so the crossing counts once.
                            if (lastinters != null && M.Abs(inters.Dist - lastinters.Dist) < disttau)
                            {
                                if (lastdot * normdot > 0)
                                { //both entering or both leaving: check if we're mostly seeing the same corners

                                    int t0iL = target.Indices[lastinters.Id * 3 + 0];
                                    int t1iL = target.Indices[lastinters.Id * 3 + 1];
                                    int t2iL = target.Indices[lastinters.Id * 3 + 2];

                                    int numequal = 0;

                                    if (t0i == t0iL || t0i == t1iL || t0i == t2iL)
                                        numequal += 1;
                                    if (t1i == t0iL || t1i == t1iL || t1i == t2iL)
                                        numequal += 1;
                                    if (t2i == t0iL || t2i == t1iL || t2i == t2iL)
                                        numequal += 1;


                                    if (numequal > 1)
                                        continue;
                                }
                            }
                            lastinters = inters;
                            lastdot = normdot;

                            // +1 for each exit and -1 for each entry; for a closed target with
                            // outward triangles a positive sum means the face started inside.
                            signsum += (normdot > 0 ? 1 : -1);
                        }
                    }


                    if (hadperp && v > 0)
                    {
                        fc = (f.Center + f.GetVertex(v).Position).ToVector3() * 0.5f;
                        continue;
                    }

                    if (hadclose)
                    {
                        // If the surface on the face does not change the sign of the crossing
                        // count, the normal inside/outside answer stands; otherwise the facing of
                        // that surface decides between 3 and 4.
                        if (signsum * (signsum + signsum2) > 0)
                            return signsum <= 0 ? 2 : 1;
                        return signsum2 <= 0 ? 4 : 3;
                    }

                    return signsum <= 0 ? 2 : 1;
                }
                else
                {
                    // No hit at all means the face is outside the target.
                    return 2;
                }
            }
            return 2;
        }

        /// <summary>
        /// Moves this object's faces into dest, keeping those the operation needs given their
        /// position relative to target. The Face instances are reused and rewired to dest's
        /// vertices, so this object is left altered. secondary marks the second operand.
        /// </summary>
        void SelectFaces(CSGObject dest, CPUMesh target, Operation operation, bool secondary, float tau)
        {
            // Maps each of this object's vertices to the vertex dest uses for it after welding.
            Dictionary<Vertex, Vertex> vmap = new Dictionary<Vertex, Vertex>();

            if (dest.octree != null)
            {
                //This list is reused across iterations to avoid allocating lots of garbage
                List<Vertex> nearbyBuffer = new List<Vertex>();
                foreach (var v in this.vertices)
                {
                    dest.octree.GetNearbyNonAlloc(v.Position.ToVector3(), tau, nearbyBuffer);
                    vmap[v] = dest.AddLinkVertex(v, tau, nearbyBuffer);
                }
            }
            else
            {
                foreach (var v in this.vertices)
                {
                    vmap[v] = dest.AddLinkVertex(v, tau, null);
                }
            }

            // Fresh indices give a stable order used to rotate faces below.
            for (int i = 0; i < dest.vertices.Count; i++)
                dest.vertices[i].index = i;

            for (int idx = 0; idx < faces.Count; idx++)
            {
                Face f = faces[idx];
                int lowestindex = dest.vertices.Count;
                int lowestind = -1;
                for (int v = 0; v < f.vertices.Count; v++)
                {
                    f.vertices[v] = vmap[f.vertices[v]];
                    if (f.vertices[v].index < lowestindex)
                    {
                        lowestindex = f.vertices[v].index;
                        lowestind = v;
                    }
                }
                // Rotating each face to start at its lowest-indexed vertex keeps the same cycle
                // but gives a canonical start, which DuplicateFace and the first-vertex map depend
                // on.
                if (lowestind > 0)
                {
                    var ql = new List<Vertex>();
                    for (int v = 0; v < f.vertices.Count; v++)
                        ql.Add(f.vertices[(v + lowestind) % f.vertices.Count]);
                    f.vertices = ql;
                }
            }
            for (int idx = 0; idx < faces.Count; idx++)
            {
                var f = faces[idx];
                if (dest.DuplicateFace(f))
                    continue;

                // Split only removes duplicates; no face is classified or dropped.
                if (operation == Operation.Split)
                {
                    dest.AddFaceForDuplicateChecking(f);
                    continue;
                }
                bool put = false;
                // Classification uses target, the other operand's mesh as it was before splitting.
                int pos = FacePosition(f, target, tau, 0.0001f, idx);

                // Primary operand: union keeps outside faces and same-facing shared faces,
                // intersection keeps inside and same-facing shared, difference keeps outside and
                // opposite-facing shared.
                if (!secondary)
                {
                    switch (operation)
                    {
                        case Operation.Union:
                            put = (pos == 2 || pos == 3);
                            break;
                        case Operation.Intersection:
                            put = (pos == 1 || pos == 3);
                            break;
                        case Operation.Difference:
                            put = (pos == 2 || pos == 4);
                            break;
                    }
                }
                else
                {
                    // Secondary operand never takes shared faces, so a shared surface appears only
                    // once, from the primary.
                    switch (operation)
                    {
                        case Operation.Union:
                            put = (pos == 2);
                            break;
                        case Operation.Intersection:
                            put = (pos == 1);
                            break;
                        case Operation.Difference:
                            // For difference, the second operand's faces inside the first become
                            // walls of the cavity, so their winding is reversed to face outwards.
                            if (pos == 1)
                            {
                                put = true;
                                f.Flip();
                            }
                            break;
                    }
                }
                if (put)
                {
                    dest.AddFaceForDuplicateChecking(f);
                }
            }
        }

        /// <summary>
        /// Axis-aligned box in double precision; Reset leaves it inverted so any Expand sets it.
        /// </summary>
        struct MyAABB
        {
            /// <summary>
            /// Inverted corners: min starts at the largest float and max at the smallest.
            /// </summary>
            internal static Double3 InvalidMax = new Double3(float.MinValue, float.MinValue, float.MinValue);
            internal static Double3 InvalidMin = new Double3(float.MaxValue, float.MaxValue, float.MaxValue);

            public Double3 min;
            public Double3 max;

            public double Width { get { return this.max.X - this.min.X; } }
            public double Height { get { return this.max.Y - this.min.Y; } }
            public double Depth { get { return this.max.Z - this.min.Z; } }

            public AABBox ToAABBox()
            {
                return new AABBox(this.min.ToVector3(), this.max.ToVector3());
            }

            public void Reset()
            {
                this.min = InvalidMin;
                this.max = InvalidMax;
            }

            static Double3 ElementwiseMin(Double3 v1, Double3 v2)
            {
                return new Double3(M.Min(v1.X, v2.X), M.Min(v1.Y, v2.Y), M.Min(v1.Z, v2.Z));
            }
            static Double3 ElementwiseMax(Double3 v1, Double3 v2)
            {
                return new Double3(M.Max(v1.X, v2.X), M.Max(v1.Y, v2.Y), M.Max(v1.Z, v2.Z));
            }

            public void Expand(MyAABB bb2)
            {
                this.min = ElementwiseMin(this.min, bb2.min);
                this.max = ElementwiseMax(this.max, bb2.max);
            }

            public void Expand(Double3 vec)
            {
                this.min = ElementwiseMin(this.min, vec);
                this.max = ElementwiseMax(this.max, vec);
            }

            public bool Intersect(MyAABB b)
            {
                return (this.min.X <= b.max.X && this.max.X >= b.min.X) &&
                    (this.min.Y <= b.max.Y && this.max.Y >= b.min.Y) &&
                    (this.min.Z <= b.max.Z && this.max.Z >= b.min.Z);
            }

            /// <summary>
            /// Same overlap test with both boxes enlarged by tau on every side, so boxes up to tau
            /// apart still count as touching.
            /// </summary>
            public bool Intersect(MyAABB b, float tau)
            {
                return (this.min.X - tau <= b.max.X && this.max.X + tau >= b.min.X) &&
                    (this.min.Y - tau <= b.max.Y && this.max.Y + tau >= b.min.Y) &&
                    (this.min.Z - tau <= b.max.Z && this.max.Z + tau >= b.min.Z);
            }
        }

        class Vertex
        {
            public Vertex(Double3 position)
            {
                this.Position = position;
            }

            /// <summary>
            /// Relative to the owning object's Offset.
            /// </summary>
            public Double3 Position;

            public enum State { Unknown, Inside, Outside, Edge };
            /// <summary>
            /// SplitFace sets Edge for vertices on a cutting plane and for new cut points;
            /// AddLinkVertex only merges vertices in the same state.
            /// </summary>
            public State state = Vertex.State.Unknown;

            /// <summary>
            /// Scratch field used as list position, mapping slot or used-flag by different methods.
            /// </summary>
            public int index = -1;

        }

        /// <summary>
        /// Polygon whose vertices are in winding order, with its plane (normal, planed) and box
        /// cached; Init and InitBB must be called again after its vertices move.
        /// </summary>
        class Face
        {
            public List<Vertex> vertices;

            public Vertex GetVertex(int i)
            {
                // Wraps any index from -256 * Count upward into range; e.g. Count 4 and i = -1
                // gives (-1 + 1024) % 4 = 3.
                return vertices[((i + vertices.Count * 256) % vertices.Count)];
            }

            public Face(bool initvertices = true)
            {
                // false leaves vertices null for callers that assign a list themselves.
                if (initvertices)
                    vertices = new List<Vertex>(3);
            }

            public Double3 normal;
            public double planed;

            public MyAABB aabb;

            public Double3 Center
            {
                get
                {
                    // Plain average of the vertex positions.
                    Double3 c = Double3.Zero;
                    foreach (var v in vertices)
                        c += v.Position;
                    return c * (1.0f / vertices.Count);
                }
            }

            /// <summary>
            /// Normal is the sum of the cross products of the fan triangles, so its direction
            /// follows the winding; planed makes SignedDistance zero at the first vertex.
            /// </summary>
            public void Init()
            {
                this.normal = Double3.Zero;
                for (int i = 2; i < this.vertices.Count; i++)
                {
                    this.normal += Double3.Cross(this.vertices[i - 1].Position - this.vertices[0].Position, this.vertices[i].Position - this.vertices[0].Position);
                }
                this.normal.Normalize();

                this.planed = -Double3.Dot(this.normal, this.vertices[0].Position);
            }

            public void InitBB()
            {
                this.aabb.Reset();
                foreach (var v in this.vertices)
                    this.aabb.Expand(v.Position);
            }

            public void Flip()
            {
                // Reversing the order and negating the plane turns the face round while keeping
                // its position.
                List<Vertex> nl = new List<Vertex>();
                for (int i = this.vertices.Count - 1; i >= 0; i--) nl.Add(this.vertices[i]);
                this.vertices = nl;

                this.normal = -this.normal;
                this.planed = -planed;
            }

            public double SignedDistance(Double3 p)
            {
                return Double3.Dot(this.normal, p) + planed;
            }
            /// <summary>
            /// Returns -1, 0 or 1; points within tau of the plane count as on it.
            /// </summary>
            public int PlaneSide(Double3 p, float tau)
            {
                double dot = SignedDistance(p);
                if (dot < -tau)
                    return -1;
                if (dot > tau)
                    return 1;
                return 0;
            }
            /// <summary>
            /// Finds where segment p1-p2 crosses the plane: returns -1 if the crossing is within
            /// tau of p1, 1 if within tau of p2, else 0 with the point in dest. E.g. distances 2
            /// and -2 over length 4 give time 0.5, so dest is the midpoint.
            /// </summary>
            public int PlaneIntersect(Double3 p1, Double3 p2, out Double3 dest, float tau)
            {
                dest = Double3.Zero;
                Double3 difference = p2 - p1;
                double l = difference.Length();

                double relation = Double3.Dot(this.normal, difference);
                double time = -(Double3.Dot(this.normal, p1) + this.planed) / Double3.Dot(this.normal, difference);
                double dist = time * (l);

                if (dist < tau)
                    return -1;
                if (dist > (l) - tau)
                    return 1;

                dest = p1 + difference * time;
                return 0;
            }


            /// <summary>
            /// Tests whether f's vertices lie on both sides of this plane; with touch, a vertex on
            /// the plane also counts. E.g. sides [1,0,-1] is true either way, while [1,0,1] is only
            /// true with touch.
            /// </summary>
            public bool IsSplitting(Face f, bool touch, float tau)
            {
                int prevval = this.PlaneSide(f.vertices[0].Position, tau);
                for (int i = 1; i < f.vertices.Count; i++)
                {
                    int nextval = this.PlaneSide(f.vertices[i].Position, tau);
                    if (touch && prevval * nextval <= 0)
                        return true;
                    if (!touch && prevval * nextval < 0)
                        return true;

                    // prevval keeps the first non-zero side, so every vertex is compared against
                    // it.
                    if (prevval == 0)
                        prevval = nextval;
                }

                return false;
            }

            /// <summary>
            /// True when the boxes touch within tau, face touches or crosses this plane within tau,
            /// and this face touches or crosses face's plane exactly.
            /// </summary>
            public bool Intersect(Face face, float tau)
            {
                if (!this.aabb.Intersect(face.aabb, tau))
                    return false;
                if (!this.IsSplitting(face, true, tau))
                    return false;
                if (!face.IsSplitting(this, true, 0.0f))
                    return false;

                return true;
            }
        }



        /// <summary>
        /// Split keeps every non-duplicate piece, cutting the operands without discarding anything.
        /// </summary>
        public enum Operation { Union, Intersection, Difference, Split }


        /// <summary>
        /// Returns null if splitting exceeds the face limit. csg1 is moved to csg2's offset in
        /// place and csg2 is split and rewired in place; only csg1 is protected by a clone.
        /// </summary>
        public static CSGObject Combine(CSGObject csg1, CSGObject csg2, Operation operation, float tau, bool bail_out_at_face_explosion)
        {
            csg1.EnforceOffset(csg2.Offset);

            // Meshes for ray classification are built before any splitting, so rays test against
            // the original surfaces.
            var b1 = csg1.ToCPUMesh();
            var b2 = csg2.ToCPUMesh();

            var csg1r = csg1.Clone();

            // The octree speeds up welding of cut points during Split; it is only worth building
            // for larger meshes.
            if (csg1r.vertices.Count > 300)
                csg1r.BuildOctree();
            if (csg2.octree == null && csg2.vertices.Count > 300)
                csg2.BuildOctree();

            // With bail-out, e.g. 200 + 300 faces allows (500 * 10) + 5000 = 10000 faces; without
            // it the limit is 100000000.
            int maxfaces = (bail_out_at_face_explosion ? (csg1.faces.Count + csg2.faces.Count) * 10 + 5000 : 100000000);

            if(!csg1r.Split(csg2, maxfaces, tau))
                return null;

            // csg2 is cut by the original csg1, not by the split clone.
            if (!csg2.Split(csg1, maxfaces, tau))
                return null;

            var foutput = new CSGObject();

            foutput.Offset = csg1.Offset;
            // The output box is set before any vertex exists so that the octree can cover both
            // operands.
            foutput.aabb.Expand(csg1r.aabb);
            foutput.aabb.Expand(csg2.aabb);

            if (csg1r.vertices.Count + csg2.vertices.Count > 300)
                foutput.InitOctree(foutput.aabb.ToAABBox());

            // Primary faces are selected first; coplanar surfaces are only taken from csg1.
            csg1r.SelectFaces(foutput, b2, operation, false, tau);
            csg2.SelectFaces(foutput, b1, operation, true, tau);

            // Dropping the face map makes later DuplicateFace calls scan all faces.
            foutput.firstvertexfacemap = null;

            // Vertices of faces that were not kept are still in the list and are removed here.
            foutput.CleanVertices();
            foutput.UpdateAABB();

            return foutput;
        }

        //Combines
        public static CSGObject CombineSingle(CSGObject csg1, CSGObject csg2, Operation operation, float tau, bool bail_out_at_face_explosion = false)
        {
            // Like Combine, but only csg1 is split by csg2 and only csg1's pieces are selected, so
            // csg2 contributes no faces; csg1 itself is split and rewired in place.
            csg1.EnforceOffset(csg2.Offset);

            // Only csg2's mesh is needed, as the target for classifying csg1's pieces.
            var b2 = csg2.ToCPUMesh();
            
            if (csg1.octree == null && csg1.vertices.Count > 300)
                    csg1.BuildOctree();

            int maxfaces = (bail_out_at_face_explosion ? (csg1.faces.Count + csg2.faces.Count) * 10 + 5000 : 100000000);

            if(!csg1.Split(csg2, maxfaces, tau))
                return null;

            var foutput = new CSGObject();

            // The octree is sized from csg1's box, which still comes from before splitting.
            if (csg1.vertices.Count > 300)
                foutput.InitOctree(csg1.aabb.ToAABBox());

            // Selected as the primary operand, so shared faces follow the primary rules.
            csg1.SelectFaces(foutput, b2, operation, false, tau);

            foutput.Offset = csg1.Offset;
            foutput.firstvertexfacemap = null;

            foutput.CleanVertices();
            foutput.UpdateAABB();

            return foutput;
        }

    }
}
