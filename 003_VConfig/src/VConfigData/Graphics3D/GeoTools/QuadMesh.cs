/*
 * Keeps a polygon mesh as a list of vertex positions plus faces of three or four vertex indices,
 * where a fourth index of -1 marks a triangle. Editing methods change the two lists and clear or
 * shift the bounding box, which is built lazily from the positions. Cleanup methods rotate each
 * face's index cycle into a fixed form, sort the faces and compact them to drop duplicates, or
 * merge equal positions and re-point face indices. Export splits each quad into triangles (A,B,C)
 * and (C,D,A) for a MeshBuilder or a CPUMesh. Face indices are not checked when added; a bad index
 * only fails when a position is read through it.
 */
using Calbedex.Shared.Geometry3D;
using System;
using System.Collections.Generic;
using System.Linq;
using VConfig.Graphics3D;
using VConfig.Graphics3D.GeoTools;
using VConfigData;
using VConfigData.DXUtils;

namespace VConfigData.Graphics3D.GeoTools
{
    public class QuadMesh
    {
        /// <summary>
        /// Value type holding vertex indices in winding order; D is -1 for a triangle.
        /// </summary>
        public struct Face
        {
            public int A { get; }
            public int B { get; }
            public int C { get; }
            public int D { get; }

            public Face(int a, int b, int c)
            {
                A = a;
                B = b;
                C = c;
                D = -1;
            }

            public Face(int a, int b, int c, int d)
            {
                A = a;
                B = b;
                C = c;
                D = d;
            }

            /// <summary>
            /// A quad is detected only through the -1 sentinel in D, so any face built with d = -1
            /// behaves as a triangle everywhere.
            /// </summary>
            public bool IsQuad()
            {
                return D != -1;
            }

            /// <summary>
            /// Edges follow the winding order, but because Edge equality ignores direction,
            /// repeated edges merge; a face (1,2,1) gives edges 1-2, 2-1 and 1-1, which leaves two
            /// entries.
            /// </summary>
            public HashSet<Edge> GetEdges()
            {
                if (!IsQuad())
                {
                    return new HashSet<Edge>
                    {
                        new Edge(A, B),
                        new Edge(B, C),
                        new Edge(C, A)
                    };
                }
                else
                {
                    return new HashSet<Edge>
                    {
                        new Edge(A, B),
                        new Edge(B, C),
                        new Edge(C, D),
                        new Edge(D, A)
                    };
                }
            }

            /// <summary>
            /// Repeated indices collapse, so a face with a repeated corner reports fewer vertices
            /// than its corner count.
            /// </summary>
            public HashSet<int> GetVertices()
            {
                var vertices = new HashSet<int> { A, B, C };
                if (D != -1) vertices.Add(D);
                return vertices;
            }
        }

        /// <summary>
        /// Undirected pair of vertex indices, used as a hash set key.
        /// </summary>
        public class Edge
        {
            public int V1 { get; }
            public int V2 { get; }

            public Edge(int vertex1, int vertex2)
            {
                V1 = vertex1;
                V2 = vertex2;
            }

            /// <summary>
            /// Matches in either direction, so (1,2) equals (2,1).
            /// </summary>
            public override bool Equals(Object obj)
            {
                var p = obj as Edge;
                return (p != null &&
                    ((V1 == p.V1 && V2 == p.V2) ||
                    (V2 == p.V1 && V1 == p.V2)));
            }

            /// <summary>
            /// Summing before multiplying keeps the hash symmetric to match Equals: (1,2) and (2,1)
            /// both give 1517 * 3 = 4551.
            /// </summary>
            public override int GetHashCode()
            {
                int prime1 = 37, prime2 = 41;
                return prime2 * prime1 * (V1.GetHashCode() + V2.GetHashCode());
            }
        }

        List<Double3> _vertices = new List<Double3>();
        List<Face> _faces = new List<Face>();
        /// <summary>
        /// Cached bounds of the positions; null means it must be rebuilt on next access.
        /// </summary>
        private VConfig.Graphics3D.AABBox _aabb;

        /// <summary>
        /// Built on first read by expanding an empty box over every position as a Vector3; the
        /// cached instance itself is returned, so callers share it.
        /// </summary>
        public VConfig.Graphics3D.AABBox AABB
        {
            get
            {
                if (_aabb == null)
                {
                    _aabb = new VConfig.Graphics3D.AABBox();
                    foreach (var v in _vertices)
                    {
                        _aabb.Expand(v.ToVector3());
                    }
                }

                return _aabb;
            }
        }

        /// <summary>
        /// Adds the four corners as vertices 0 to 3 and one quad over them in argument order.
        /// </summary>
        public static QuadMesh Quad(Double3 a, Double3 b, Double3 c, Double3 d)
        {
            var mesh = new QuadMesh(4, 1);
            mesh.AddVertex(a);
            mesh.AddVertex(b);
            mesh.AddVertex(c);
            mesh.AddVertex(d);
            mesh.AddFace(0, 1, 2, 3);
            return mesh;
        }

        public QuadMesh() { }

        /// <summary>
        /// Only preallocates list storage; both counts start at zero.
        /// </summary>
        public QuadMesh(int expectedNoOfVertices, int expectedNumberOfFaces)
        {
            _vertices.Capacity = expectedNoOfVertices;
            _faces.Capacity = expectedNumberOfFaces;
        }

        public IEnumerable<Double3> VertexPositions => _vertices.AsEnumerable();
        public IEnumerable<Face> Faces => _faces.AsEnumerable();

        public int VertexCount => _vertices.Count;
        public int FaceCount => _faces.Count;

        /// <summary>
        /// Each quad counts as two triangles, so three quads and one triangle give 7.
        /// </summary>
        public int TriangleCount()
        {
            int result = 0;
            foreach (Face f in _faces)
            {
                result += f.IsQuad() ? 2 : 1;
            }
            return result;
        }

        /// <summary>
        /// Indices of the added faces are shifted by this mesh's vertex count before appending, so
        /// with 4 existing vertices an incoming face (0,1,2) becomes (4,5,6).
        /// </summary>
        public void AddMesh(QuadMesh mesh)
        {
            var offset = _vertices.Count;
            foreach (Double3 v in mesh.VertexPositions)
            {
                _vertices.Add(v);
            }

            foreach (Face f in mesh.Faces)
            {
                if (f.IsQuad())
                {
                    _faces.Add(new Face(offset + f.A, offset + f.B, offset + f.C, f.D + offset));
                }
                else
                {
                    _faces.Add(new Face(offset + f.A, offset + f.B, offset + f.C));
                }
            }

            // New positions may lie outside the cached box.
            _aabb = null;
        }

        /// <summary>
        /// Returns the new vertex's index, for use in AddFace.
        /// </summary>
        public int AddVertex(Double3 position)
        {
            int result = _vertices.Count;
            _vertices.Add(position);
            _aabb = null;
            return result;
        }

        /// <summary>
        /// Faces do not affect the bounding box, so the cache is kept.
        /// </summary>
        public void AddFace(int a, int b, int c)
        {
            _faces.Add(new Face(a, b, c));
        }

        public void AddFace(int a, int b, int c, int d)
        {
            _faces.Add(new Face(a, b, c, d));
        }

        public Double3 VertexPositionAt(int index)
        {
            return _vertices[index];
        }

        /// <summary>
        /// Overwrites a position in place; every face using this index follows it.
        /// </summary>
        public void MoveVertexTo(int index, Double3 pos)
        {
            _vertices[index] = pos;
            _aabb = null;
        }

        /// <summary>
        /// A translation keeps the box's size, so a cached box is shifted rather than discarded.
        /// </summary>
        public void Translate(Double3 translation)
        {
            for (int i = 0; i < _vertices.Count; i++)
            {
                _vertices[i] = _vertices[i] + translation;
            }

            if (_aabb != null)
            {
                _aabb.min = _aabb.min + translation.ToVector3();
                _aabb.max = _aabb.max + translation.ToVector3();
            }
        }

        /// <summary>
        /// A general transform can change the box's shape, so the cache is cleared instead of being
        /// moved.
        /// </summary>
        public void Transform(Double4x4 transformation)
        {
            for (int i = 0; i < _vertices.Count; i++)
            {
                _vertices[i] = transformation.TransformCoordinate(_vertices[i]);
            }

            _aabb = null;
        }

        /// <summary>
        /// Uses only the first three corners, taking the cross product of B-A and C-A, so a quad's
        /// D is ignored and the result depends on winding.
        /// </summary>
        public Double3 FaceNormal(Face face)
        {
            var p1 = _vertices[face.A];
            var p2 = _vertices[face.B];
            var p3 = _vertices[face.C];
            return Double3.Cross(p2 - p1, p3 - p1).Normalize();
        }

        /// <summary>
        /// Adds the signed volume of the tetrahedron from origin to each triangle; for origin
        /// (0,0,0) and triangle (1,0,0),(0,1,0),(0,0,1) the cross product is (1,1,1), the dot with
        /// p1 is 1, and the volume is 1/6. The sign follows the face winding.
        /// </summary>
        public double VolumeEstimate(Double3 origin)
        {
            double totalVolume = 0;

            foreach (var face in Faces)
            {
                var p1 = _vertices[face.A];
                var p2 = _vertices[face.B];
                var p3 = _vertices[face.C];

                Double3 dir = Double3.Cross(p2 - p1, p3 - p1);
                totalVolume += Double3.Dot(p1 - origin, dir) / 6.0;

                // The quad's second triangle is (A,C,D), so the split runs along the same A–C
                // diagonal the export methods use.
                if (face.IsQuad())
                {
                    var p4 = _vertices[face.D];

                    dir = Double3.Cross(p3 - p1, p4 - p1);
                    totalVolume += Double3.Dot(p1 - origin, dir) / 6.0;
                }
            }

            return totalVolume;
        }

        /// <summary>
        /// Swapping the first pair and the last pair reverses the winding: (0,1,2) becomes (1,0,2)
        /// and (0,1,2,3) becomes (1,0,3,2).
        /// </summary>
        private Face FlipOrientation(Face face)
        {
            if (face.IsQuad())
            {
                return new Face(face.B, face.A, face.D, face.C);
            }
            else
            {
                return new Face(face.B, face.A, face.C);
            }
        }

        public void FlipOrientation(int faceID)
        {
            _faces[faceID] = FlipOrientation(_faces[faceID]);
        }

        public void FlipOrientation()
        {
            for (int i = 0; i < FaceCount; i++)
            {
                FlipOrientation(i);
            }
        }

        /// <summary>
        /// The loop bound is the original count, so only the original faces are copied reversed and
        /// the appended copies are not flipped again; vertices are shared, so the bounding box
        /// stays valid.
        /// </summary>
        public void MakeDoubleSided()
        {
            var n = FaceCount;

            _faces.Capacity = 2 * n;
            for (int i = 0; i < n; i++)
            {
                _faces.Add(FlipOrientation(_faces[i]));
            }
        }

        /// <summary>
        /// Rotates the index cycle so the smallest index comes first without changing winding, for
        /// example (5,2,7) becomes (2,7,5); a face whose A is already smallest and whose B is not
        /// also smallest is returned unchanged.
        /// </summary>
        private Face SortIndices(Face face)
        {
            int minIndex = Math.Min(face.A, Math.Min(face.B, face.IsQuad() ? Math.Min(face.C, face.D) : face.C));

            if (face.B == minIndex)
            {
                if (face.IsQuad())
                {
                    return new Face(face.B, face.C, face.D, face.A);
                }
                else
                {
                    return new Face(face.B, face.C, face.A);
                }
            }
            else if (face.C == minIndex)
            {
                if (face.IsQuad())
                {
                    return new Face(face.C, face.D, face.A, face.B);
                }
                else
                {
                    return new Face(face.C, face.A, face.B);
                }
            }
            else if (face.D == minIndex)
            {
                return new Face(face.D, face.A, face.B, face.C);
            }
            else
            {
                return face;
            }
        }

        /// <summary>
        /// After rotation, equal faces sort next to each other; comparing D last puts a triangle (D
        /// = -1) before a quad sharing its A, B and C.
        /// </summary>
        private void SortFaces()
        {
            for (int i = 0; i < FaceCount; i++)
            {
                _faces[i] = SortIndices(_faces[i]);
            }

            _faces.Sort(delegate (Face x, Face y)
            {
                int cmp = x.A.CompareTo(y.A);
                if (cmp == 0) cmp = x.B.CompareTo(y.B);
                if (cmp == 0) cmp = x.C.CompareTo(y.C);
                if (cmp == 0) cmp = x.D.CompareTo(y.D);
                return cmp;
            });
        }

        /// <summary>
        /// Compacts the sorted list in place, keeping the first face of each run of equal faces;
        /// faces (1,2,3), (2,3,1), (4,5,6) become (1,2,3), (4,5,6). Face order changes to sorted
        /// order even when nothing is removed.
        /// </summary>
        public void RemoveDuplicates()
        {
            // With fewer than two faces there is nothing to compare, and the order is left as it
            // is.
            if (FaceCount < 2) return;

            SortFaces();

            int nTargetPos = 1;

            Face faceLast = _faces[0];

            for (int i = 1; i < FaceCount; i++)
            {
                Face face = _faces[i];

                if (face.A != faceLast.A || face.B != faceLast.B || face.C != faceLast.C || face.D != faceLast.D)
                {
                    _faces[nTargetPos++] = face;
                    faceLast = face;
                }
            }

            // Drops the tail left behind by the compaction.
            _faces.RemoveRange(nTargetPos, FaceCount - nTargetPos);
        }


        /// <summary>
        /// After rotation, reverses the cycle where needed so the second index is smaller than the
        /// last; (1,2,3) and (1,3,2) both become (1,2,3), and (0,3,2,1) becomes (0,1,2,3).
        /// Surviving faces may therefore end up with flipped winding.
        /// </summary>
        public void RemoveDuplicatesRegardlessOfOrientation()
        {
            for (int i = 0; i < FaceCount; i++)
            {
                _faces[i] = SortIndices(_faces[i]);
                if (_faces[i].IsQuad())
                {
                    if (_faces[i].D < _faces[i].B)
                    {
                        _faces[i] = new Face(_faces[i].A, _faces[i].D, _faces[i].C, _faces[i].B);
                    }
                }
                else
                {
                    if (_faces[i].C < _faces[i].B)
                    {
                        _faces[i] = new Face(_faces[i].A, _faces[i].C, _faces[i].B);
                    }
                }
            }

            RemoveDuplicates();
        }

        /// <summary>
        /// Reads a quad as triangles (A,B,C) and (C,D,A). A quad whose B and D differ is returned
        /// whole unless both halves repeat an index; when B equals D, the half without repeats is
        /// returned, so (0,1,2,1) gives (0,1,2). A triangle is kept only if all three indices
        /// differ; otherwise the result is null.
        /// </summary>
        public Face? GetNonDegeneratePart(Face face)
        {
            var hasDuplicateFirst = (face.A == face.B || face.A == face.C || face.B == face.C);

            if (face.IsQuad())
            {
                var hasDuplicateSecond = (face.C == face.D || face.C == face.A || face.D == face.A);

                if (hasDuplicateFirst && hasDuplicateSecond)
                {
                    // Degenerate
                }
                else if (face.B != face.D)
                {
                    // Quad
                    return face;
                }
                else if (!hasDuplicateFirst)
                {
                    // First tri
                    return new Face(face.A, face.B, face.C);
                }
                else if (!hasDuplicateSecond)
                {
                    // Second tri
                    return new Face(face.C, face.D, face.A);
                }
            }
            else if (!hasDuplicateFirst)
            {
                return face;
            }

            return null;
        }

        /// <summary>
        /// Maps every vertex to the first vertex with an equal position, using Double3's equality
        /// and hash; welds[i] holds old-to-new index pairs.
        /// </summary>
        public void Weld(bool removeDegeneratePolygons = false)
        {
            var welds = new int[VertexCount];

            var weldMap = new Dictionary<Double3, int>();
            var newVertices = new List<Double3>();

            for (int i = 0; i < VertexCount; i++)
            {
                int weldIndex = 0;

                if (!weldMap.TryGetValue(_vertices[i], out weldIndex))
                {
                    weldIndex = newVertices.Count;
                    weldMap[_vertices[i]] = weldIndex;
                    newVertices.Add(_vertices[i]);
                }

                welds[i] = weldIndex;
            }

            // Integer arithmetic: with 100 vertices the limit is 90, so 91 unique positions return
            // early and leave the mesh untouched, while 90 proceed. When degenerate removal is
            // requested, the weld always runs.
            if (VertexCount * 9 / 10 < newVertices.Count && !removeDegeneratePolygons)
            {
                // Less than 10% vertices is removed, so not worth it.
                return;
            }

            // The set of distinct positions does not change, so the cached bounding box is still
            // correct and is kept.
            _vertices = newVertices;

            List<Face> newFaces = new List<Face>();
            for (int i = 0; i < FaceCount; i++)
            {
                var a = welds[_faces[i].A];
                var b = welds[_faces[i].B];
                var c = welds[_faces[i].C];

                var face = _faces[i].IsQuad() ? new Face(a, b, c, welds[_faces[i].D]) : new Face(a, b, c);

                // Without removal, faces are rewritten in place with welded indices, keeping their
                // count and order.
                if (!removeDegeneratePolygons)
                {
                    _faces[i] = face;
                }
                else
                {
                    var nonDegeneratePart = GetNonDegeneratePart(face);
                    if (nonDegeneratePart != null)
                    {
                        newFaces.Add(nonDegeneratePart.Value);
                    }
                }
            }

            // With removal, the list is replaced by only the faces that kept a non-degenerate
            // part.
            if (removeDegeneratePolygons)
            {
                _faces = newFaces;
            }
        }

        /// <summary>
        /// Faces are structs and are copied by value; the box is cloned so the two meshes do not
        /// share a cached instance.
        /// </summary>
        public QuadMesh Clone()
        {
            var clone = new QuadMesh();
            clone._vertices.AddRange(_vertices);
            clone._faces.AddRange(_faces);
            clone._aabb = _aabb?.Clone();
            return clone;
        }

        /// <summary>
        /// Vertices get a zero normal and texture coordinates (0,0); face capacity is set to the
        /// face count, which is lower than the triangle count when quads exist.
        /// </summary>
        public MeshBuilder ToMeshBuilder()
        {
            var meshBuilder = new MeshBuilder();
            meshBuilder.Vertices.Capacity = _vertices.Count;
            foreach (var v in VertexPositions)
            {
                meshBuilder.Vertices.Add(new DXUtils.CustomVertex.PositionNormalTextured(v.ToVector3(), default(SlimDX.Vector3), 0, 0));
            }

            meshBuilder.Faces.Capacity = _faces.Count;
            foreach (var face in Faces)
            {
                meshBuilder.Faces.Add(new MeshBuilder.Face(face.A, face.B, face.C));
                if (face.IsQuad())
                {
                    meshBuilder.Faces.Add(new MeshBuilder.Face(face.C, face.D, face.A));
                }
            }
                
            meshBuilder.SetDirty();
            return meshBuilder;
        }

        /// <summary>
        /// The index array holds three entries per triangle, with quads counted twice; quad
        /// (0,1,2,3) writes 0,1,2 then 2,3,0.
        /// </summary>
        public CPUMesh ToCPUMesh()
        {
            int N = 0;
            foreach (Face f in Faces)
            {
                N += f.IsQuad() ? 2 : 1;
            }

            var outMesh = new CPUMesh(VertexCount, N);
            int i = 0;
            foreach (var v in VertexPositions)
            {
                outMesh.Positions[i++] = v.ToVector3();
            }

            int j = 0;
            foreach (Face f in Faces)
            {
                outMesh.Indices[j++] = f.A;
                outMesh.Indices[j++] = f.B;
                outMesh.Indices[j++] = f.C;

                if (f.IsQuad())
                {
                    outMesh.Indices[j++] = f.C;
                    outMesh.Indices[j++] = f.D;
                    outMesh.Indices[j++] = f.A;
                }
            }

            return outMesh;
        }


    }
}
