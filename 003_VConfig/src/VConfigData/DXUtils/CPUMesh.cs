using System;
using System.Collections.Generic;
using System.Linq;
using SlimDX;
using VConfig.Graphics3D;

namespace VConfigData.DXUtils
{
    /// <summary>
    /// Triangle mesh held in memory: one entry per vertex in each channel, three indices per face and one ID per face.
    /// </summary>
    public partial class CPUMesh
    {
        /// <summary>
        /// A run of the index buffer [IdLow, IdHigh) and the box of its vertices.
        /// </summary>
        public class SubSet
        {
            public AABBox BBox;
            public int IdLow;
            public int IdHigh;
        }

        /// <summary>Faces per subset made by OrderSubSets.</summary>
        public const int SubSetFaces = 4096;

        public Vector3[] Positions;
        public Vector3[] Normals;
        public Vector2[] TCoords1;
        public Vector2[] TCoords2;
        public uint[] Colors;
        public int[] Indices;
        public int[] FaceIDs;

        public CPUMesh()
        {
        }

        public CPUMesh(int vertexcount, int facecount)
            : this(vertexcount, facecount, false, false, false, false, false)
        {
        }

        public CPUMesh(int vertexcount, int facecount, bool normals, bool tcoords1, bool tcoords2, bool colors, bool faceids)
        {
            Positions = new Vector3[vertexcount];
            Indices = new int[facecount * 3];
            if (normals) Normals = new Vector3[vertexcount];
            if (tcoords1) TCoords1 = new Vector2[vertexcount];
            if (tcoords2) TCoords2 = new Vector2[vertexcount];
            if (colors) Colors = new uint[vertexcount];
            if (faceids) FaceIDs = new int[facecount];
        }

        public bool Intersects(Vector3 raydir, Vector3 rayorig, ref float dist, bool allowthreads)
        {
            return MeshIntersect.Intersects(Positions, Indices, raydir, rayorig, ref dist, allowthreads);
        }

        /// <param name="faceid">index of the face hit</param>
        public bool Intersects(Vector3 raydir, Vector3 rayorig, ref float dist, out int faceid, bool allowthreads)
        {
            return MeshIntersect.Intersects(Positions, Indices, raydir, rayorig, ref dist, out faceid, allowthreads);
        }

        public bool Intersects(Vector3 raydir, Vector3 rayorig, out MeshIntersect.IntersectInfo[] infos, bool allowthreads)
        {
            return MeshIntersect.Intersects(Positions, Indices, raydir, rayorig, out infos, allowthreads);
        }

        static T[] Pick<T>(T[] source, IList<int> from)
        {
            if (source == null) return null;
            var result = new T[from.Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = source[from[i]];
            return result;
        }

        /// <summary>
        /// Keeps the vertices listed in from (a vertex may be listed more than once), in that order.
        /// </summary>
        void PickVertices(IList<int> from)
        {
            Positions = Pick(Positions, from);
            Normals = Pick(Normals, from);
            TCoords1 = Pick(TCoords1, from);
            TCoords2 = Pick(TCoords2, from);
            Colors = Pick(Colors, from);
        }

        float CornerAngle(int corner)
        {
            int f = corner - corner % 3;
            Vector3 p = Positions[Indices[corner]];
            Vector3 e1 = Positions[Indices[f + (corner + 1) % 3]] - p, e2 = Positions[Indices[f + (corner + 2) % 3]] - p;
            float l = e1.Length() * e2.Length();
            return l > 0 ? (float)Math.Acos(Math.Max(-1f, Math.Min(1f, Vector3.Dot(e1, e2) / l))) : 0;
        }

        /// <summary>
        /// Sets a normal on each vertex from the faces around its position whose normals lie within creaseangle (degrees)
        /// of the face at hand, weighted by their angle at the vertex; a vertex shared by faces across a crease is split.
        /// </summary>
        public void CalculateNormals(float creaseangle)
        {
            int corners = Indices.Length;
            var facenormals = new Vector3[corners / 3];
            for (int f = 0; f < facenormals.Length; f++)
            {
                Vector3 a = Positions[Indices[f * 3]];
                facenormals[f] = Vector3.Cross(Positions[Indices[f * 3 + 1]] - a, Positions[Indices[f * 3 + 2]] - a);
            }

            var atposition = new Dictionary<Vector3, List<int>>();
            for (int c = 0; c < corners; c++)
            {
                List<int> list;
                if (!atposition.TryGetValue(Positions[Indices[c]], out list))
                    atposition[Positions[Indices[c]]] = list = new List<int>();
                list.Add(c);
            }

            float coscrease = (float)Math.Cos(creaseangle * Math.PI / 180.0);
            var cornernormals = new Vector3[corners];
            foreach (var list in atposition.Values)
            {
                foreach (int c in list)
                {
                    Vector3 own = Vector3.Normalize(facenormals[c / 3]);
                    Vector3 sum = new Vector3();
                    foreach (int d in list)
                    {
                        if (d != c && d / 3 == c / 3) continue;
                        Vector3 other = Vector3.Normalize(facenormals[d / 3]);
                        if (Vector3.Dot(own, other) >= coscrease)
                            sum += other * CornerAngle(d);
                    }
                    cornernormals[c] = sum.Length() > 0 ? Vector3.Normalize(sum) : own;
                }
            }

            var from = Enumerable.Range(0, Positions.Length).ToList();
            var normals = new List<Vector3>(new Vector3[Positions.Length]);
            var assigned = new bool[Positions.Length];
            var copies = new Dictionary<int, List<int>>();
            for (int c = 0; c < corners; c++)
            {
                int v = Indices[c];
                Vector3 n = cornernormals[c];
                if (!assigned[v])
                {
                    assigned[v] = true;
                    normals[v] = n;
                    continue;
                }
                if ((normals[v] - n).LengthSquared() < 1e-10f)
                    continue;
                List<int> list;
                if (!copies.TryGetValue(v, out list))
                    copies[v] = list = new List<int>();
                // copies are numbered after the original vertices, so 0 means none with this normal yet
                int copy = list.Find(x => (normals[x] - n).LengthSquared() < 1e-10f);
                if (copy == 0)
                {
                    copy = from.Count;
                    from.Add(v);
                    normals.Add(n);
                    list.Add(copy);
                }
                Indices[c] = copy;
            }
            if (from.Count != Positions.Length)
                PickVertices(from);
            Normals = normals.ToArray();
        }

        class VertexComparer : IEqualityComparer<int>
        {
            readonly CPUMesh m;
            public VertexComparer(CPUMesh mesh) { m = mesh; }

            public bool Equals(int a, int b)
            {
                return m.Positions[a] == m.Positions[b]
                    && (m.Normals == null || m.Normals[a] == m.Normals[b])
                    && (m.TCoords1 == null || m.TCoords1[a] == m.TCoords1[b])
                    && (m.TCoords2 == null || m.TCoords2[a] == m.TCoords2[b])
                    && (m.Colors == null || m.Colors[a] == m.Colors[b]);
            }

            public int GetHashCode(int a)
            {
                Vector3 p = m.Positions[a];
                return p.X.GetHashCode() ^ (p.Y.GetHashCode() * 397) ^ (p.Z.GetHashCode() * 7919);
            }
        }

        /// <summary>
        /// Merges vertices that are equal in every channel.
        /// </summary>
        public void Weld()
        {
            var first = new Dictionary<int, int>(new VertexComparer(this));
            var from = new List<int>();
            var remap = new int[Positions.Length];
            for (int v = 0; v < Positions.Length; v++)
            {
                int n;
                if (!first.TryGetValue(v, out n))
                {
                    n = from.Count;
                    first.Add(v, n);
                    from.Add(v);
                }
                remap[v] = n;
            }
            if (from.Count == Positions.Length) return;
            for (int i = 0; i < Indices.Length; i++)
                Indices[i] = remap[Indices[i]];
            PickVertices(from);
        }

        /// <summary>
        /// Removes the vertices no face uses, keeping the order of the others.
        /// </summary>
        public void CleanUnusedVertices()
        {
            var remap = new int[Positions.Length];
            foreach (int i in Indices)
                remap[i] = 1;
            var from = new List<int>();
            for (int v = 0; v < remap.Length; v++)
            {
                if (remap[v] != 0)
                {
                    remap[v] = from.Count;
                    from.Add(v);
                }
            }
            if (from.Count == Positions.Length) return;
            for (int i = 0; i < Indices.Length; i++)
                Indices[i] = remap[Indices[i]];
            PickVertices(from);
        }

        /// <summary>
        /// Turns each face so that its lowest index comes first (keeping its winding), sorts the faces
        /// and removes faces that occur more than once.
        /// </summary>
        public void OrderAndCleanDuplicateFaces()
        {
            int count = Indices.Length / 3;
            TurnFacesLowestFirst();
            var order = Enumerable.Range(0, count).ToArray();
            var idx = Indices;
            Array.Sort(order, (x, y) =>
            {
                int n = idx[x * 3].CompareTo(idx[y * 3]);
                if (n == 0) n = idx[x * 3 + 1].CompareTo(idx[y * 3 + 1]);
                if (n == 0) n = idx[x * 3 + 2].CompareTo(idx[y * 3 + 2]);
                if (n == 0) n = x.CompareTo(y);
                return n;
            });
            var keep = new List<int>(count);
            foreach (int f in order)
            {
                if (keep.Count > 0)
                {
                    int l = keep[keep.Count - 1];
                    if (idx[l * 3] == idx[f * 3] && idx[l * 3 + 1] == idx[f * 3 + 1] && idx[l * 3 + 2] == idx[f * 3 + 2])
                        continue;
                }
                keep.Add(f);
            }
            PickFaces(keep);
        }

        void PickFaces(IList<int> faces)
        {
            var indices = new int[faces.Count * 3];
            for (int i = 0; i < faces.Count; i++)
            {
                indices[i * 3] = Indices[faces[i] * 3];
                indices[i * 3 + 1] = Indices[faces[i] * 3 + 1];
                indices[i * 3 + 2] = Indices[faces[i] * 3 + 2];
            }
            Indices = indices;
            FaceIDs = Pick(FaceIDs, faces);
        }

        /// <summary>
        /// Puts the meshes, each transformed by its matrix, into one mesh. A channel that only some of them have is filled
        /// with zeros for the others. With allowshallowcopy a single untransformed mesh is handed back as it is.
        /// </summary>
        public static CPUMesh Combine(List<KeyValuePair<Matrix, CPUMesh>> meshes, bool allowshallowcopy)
        {
            if (allowshallowcopy && meshes.Count == 1 && meshes[0].Key == Matrix.Identity)
                return meshes[0].Value;

            int verts = meshes.Sum(x => x.Value.Positions.Length);
            int faces = meshes.Sum(x => x.Value.Indices.Length / 3);
            var result = new CPUMesh(verts, faces,
                meshes.Any(x => x.Value.Normals != null), meshes.Any(x => x.Value.TCoords1 != null), meshes.Any(x => x.Value.TCoords2 != null),
                meshes.Any(x => x.Value.Colors != null), meshes.Any(x => x.Value.FaceIDs != null));

            int voffset = 0, ioffset = 0;
            foreach (var kvp in meshes)
            {
                CPUMesh m = kvp.Value;
                bool identity = kvp.Key == Matrix.Identity;
                for (int i = 0; i < m.Positions.Length; i++)
                {
                    result.Positions[voffset + i] = identity ? m.Positions[i] : Vector3.TransformCoordinate(m.Positions[i], kvp.Key);
                    if (m.Normals != null)
                        result.Normals[voffset + i] = identity ? m.Normals[i] : Vector3.Normalize(Vector3.TransformNormal(m.Normals[i], kvp.Key));
                }
                if (m.TCoords1 != null) Array.Copy(m.TCoords1, 0, result.TCoords1, voffset, m.Positions.Length);
                if (m.TCoords2 != null) Array.Copy(m.TCoords2, 0, result.TCoords2, voffset, m.Positions.Length);
                if (m.Colors != null) Array.Copy(m.Colors, 0, result.Colors, voffset, m.Positions.Length);
                if (m.FaceIDs != null) Array.Copy(m.FaceIDs, 0, result.FaceIDs, ioffset / 3, m.Indices.Length / 3);
                for (int i = 0; i < m.Indices.Length; i++)
                    result.Indices[ioffset + i] = m.Indices[i] + voffset;
                voffset += m.Positions.Length;
                ioffset += m.Indices.Length;
            }
            return result;
        }

        /// <summary>
        /// Makes a mesh of the given faces with only the vertices they use.
        /// </summary>
        CPUMesh SubMesh(IList<int> faces)
        {
            var remap = new Dictionary<int, int>();
            var from = new List<int>();
            var result = new CPUMesh();
            result.Indices = new int[faces.Count * 3];
            for (int i = 0; i < faces.Count; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int v = Indices[faces[i] * 3 + k], n;
                    if (!remap.TryGetValue(v, out n))
                    {
                        remap[v] = n = from.Count;
                        from.Add(v);
                    }
                    result.Indices[i * 3 + k] = n;
                }
            }
            result.Positions = Pick(Positions, from);
            result.Normals = Pick(Normals, from);
            result.TCoords1 = Pick(TCoords1, from);
            result.TCoords2 = Pick(TCoords2, from);
            result.Colors = Pick(Colors, from);
            result.FaceIDs = Pick(FaceIDs, faces);
            return result;
        }

        int CountVertices(IList<int> faces, int[] stamp, ref int mark)
        {
            mark++;
            int count = 0;
            foreach (int f in faces)
            {
                for (int k = 0; k < 3; k++)
                {
                    int v = Indices[f * 3 + k];
                    if (stamp[v] != mark)
                    {
                        stamp[v] = mark;
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Divides faces into spatial leaves: a group is halved at the median of its face centers along its longest side
        /// until it has at most leaffaces faces and maxvertices vertices, has fewer than minfaces faces or maxdepth is reached.
        /// The leaves come out in spatial order.
        /// </summary>
        void Partition(List<int> faces, int leaffaces, int maxvertices, int minfaces, int depth, int maxdepth, int[] stamp, ref int mark, List<List<int>> leaves)
        {
            if (faces.Count < minfaces || depth >= maxdepth || (faces.Count <= leaffaces && CountVertices(faces, stamp, ref mark) <= maxvertices))
            {
                leaves.Add(faces);
                return;
            }
            var centers = new Vector3[faces.Count];
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            for (int i = 0; i < faces.Count; i++)
            {
                int f = faces[i];
                centers[i] = (Positions[Indices[f * 3]] + Positions[Indices[f * 3 + 1]] + Positions[Indices[f * 3 + 2]]) / 3f;
                lo = Vector3.Minimize(lo, centers[i]);
                hi = Vector3.Maximize(hi, centers[i]);
            }
            Vector3 ext = hi - lo;
            var keys = new float[faces.Count];
            for (int i = 0; i < faces.Count; i++)
                keys[i] = (ext.X >= ext.Y && ext.X >= ext.Z) ? centers[i].X : (ext.Y >= ext.Z ? centers[i].Y : centers[i].Z);
            var sorted = faces.ToArray();
            Array.Sort(keys, sorted);
            int half = sorted.Length / 2;
            Partition(sorted.Take(half).ToList(), leaffaces, maxvertices, minfaces, depth + 1, maxdepth, stamp, ref mark, leaves);
            Partition(sorted.Skip(half).ToList(), leaffaces, maxvertices, minfaces, depth + 1, maxdepth, stamp, ref mark, leaves);
        }

        /// <summary>
        /// Splits the mesh into meshes of at most maxfaces faces and maxvertices vertices. The faces are divided into
        /// spatial leaves (see Partition) which are then gathered, in order, into the meshes.
        /// A mesh within both limits is handed back as it is.
        /// </summary>
        public List<CPUMesh> Split(int maxfaces, int maxvertices, int maxdepth, int leaffaces, int minfaces)
        {
            int count = Indices.Length / 3;
            if (count <= maxfaces && Positions.Length <= maxvertices)
                return new List<CPUMesh>() { this };

            var leaves = new List<List<int>>();
            var stamp = new int[Positions.Length];
            int mark = 0;
            Partition(Enumerable.Range(0, count).ToList(), Math.Min(leaffaces, maxfaces), maxvertices, minfaces, 0, maxdepth, stamp, ref mark, leaves);

            var result = new List<CPUMesh>();
            var group = new List<int>();
            int groupverts = 0;
            foreach (var leaf in leaves)
            {
                var parts = new List<List<int>>() { leaf };
                if (leaf.Count > maxfaces || CountVertices(leaf, stamp, ref mark) > maxvertices)
                {
                    // a leaf left too large at the depth limit is cut into runs that surely fit
                    int run = Math.Max(1, Math.Min(maxfaces, maxvertices / 3));
                    parts.Clear();
                    for (int start = 0; start < leaf.Count; start += run)
                        parts.Add(leaf.GetRange(start, Math.Min(run, leaf.Count - start)));
                }
                foreach (var part in parts)
                {
                    int verts = CountVertices(part, stamp, ref mark);
                    if (group.Count > 0 && (group.Count + part.Count > maxfaces || groupverts + verts > maxvertices))
                    {
                        result.Add(SubMesh(group));
                        group = new List<int>();
                        groupverts = 0;
                    }
                    group.AddRange(part);
                    groupverts += verts;
                }
            }
            if (group.Count > 0)
                result.Add(SubMesh(group));
            return result;
        }

        AABBox FaceBox(IList<int> faces)
        {
            var box = new AABBox();
            foreach (int f in faces)
                for (int k = 0; k < 3; k++)
                    box.Expand(Positions[Indices[f * 3 + k]]);
            return box;
        }

        /// <summary>
        /// Returns the subsets of the index buffer with their boxes. With reorder the faces are first put in spatial
        /// groups of at most SubSetFaces faces, each group a run of the index buffer; without, the whole buffer is one subset.
        /// </summary>
        public List<SubSet> OrderSubSets(bool reorder)
        {
            int count = Indices.Length / 3;
            var all = Enumerable.Range(0, count).ToList();
            if (!reorder || count <= SubSetFaces)
                return new List<SubSet>() { new SubSet() { BBox = FaceBox(all), IdLow = 0, IdHigh = Indices.Length } };

            var leaves = new List<List<int>>();
            int mark = 0;
            Partition(all, SubSetFaces, int.MaxValue, 1, 0, 64, new int[Positions.Length], ref mark, leaves);

            var result = new List<SubSet>();
            var order = new List<int>(count);
            foreach (var leaf in leaves)
            {
                result.Add(new SubSet() { BBox = FaceBox(leaf), IdLow = order.Count * 3, IdHigh = (order.Count + leaf.Count) * 3 });
                order.AddRange(leaf);
            }
            PickFaces(order);
            return result;
        }

        /// <summary>
        /// Numbers the vertices in the order the faces first use them and turns each face to start at its lowest index,
        /// so that the index stream grows slowly and packs well.
        /// </summary>
        public void OptimizeForZip()
        {
            var remap = Enumerable.Repeat(-1, Positions.Length).ToArray();
            var from = new List<int>(Positions.Length);
            for (int i = 0; i < Indices.Length; i++)
            {
                int v = Indices[i];
                if (remap[v] < 0)
                {
                    remap[v] = from.Count;
                    from.Add(v);
                }
                Indices[i] = remap[v];
            }
            for (int v = 0; v < remap.Length; v++)
                if (remap[v] < 0)
                    from.Add(v);
            TurnFacesLowestFirst();
            PickVertices(from);
        }

        /// <summary>
        /// Turns each face so that its lowest index comes first, keeping its winding.
        /// </summary>
        void TurnFacesLowestFirst()
        {
            for (int f = 0; f < Indices.Length; f += 3)
            {
                while (Indices[f] > Indices[f + 1] || Indices[f] > Indices[f + 2])
                {
                    int t = Indices[f]; Indices[f] = Indices[f + 1]; Indices[f + 1] = Indices[f + 2]; Indices[f + 2] = t;
                }
            }
        }
    }
}
