/*
 * Holds a triangle mesh (positions, optional normals, texture coordinates and per-triangle ids)
 * and converts it to CPUMesh objects and a cached GPUMesh. When DXReadyMesh is set and
 * VerifyDXReady keeps it, the arrays are handed over almost as they are; otherwise the mesh is
 * expanded per triangle corner, chunked, then welded and cleaned. It also builds per-edge triangle
 * adjacency that stops at crease edges, a lazily computed bounding box, and a ray test that uses
 * the box as an early reject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VConfigData.DXUtils;
using SlimDX.Direct3D11;
using System.Windows.Forms;
using VConfig.Data;
using System.ComponentModel;

namespace VConfig.Graphics3D
{
    public class ItemGeometry
    {
        /// <summary>
        /// Used in two places: CalculateAdjacency turns it into a cosine threshold, and the
        /// expanding CreateCPUMesh passes it to CalculateNormals when no normals are stored.
        /// </summary>
        public static readonly float DefaultCreaseAngle = 37; // in degrees

        /// <summary>
        /// Set by FromCPUMesh. VerifyDXReady can only clear it, and while it stays set the CPUMesh
        /// builders copy or share the arrays without expanding them.
        /// </summary>
        public bool DXReadyMesh;

        /// <summary>
        /// Three vertex indices per triangle, so triangle t uses faces[3t..3t+2].
        /// </summary>
        public int[] faces { get; set; }
        /// <summary>
        /// One entry per triangle, read at index (corner index / 3).
        /// </summary>
        public int[] faceids { get; set; }
        public int[] original_adjacency
        {
            // Computed on the first read, then cached until a new value is assigned.
            get { if (m_original_adjacency == null) m_original_adjacency = CalculateAdjacency(); return m_original_adjacency; }
            set { m_original_adjacency = value; }
        }

        protected int[] m_original_adjacency; // adjacency information that was loaded from file

        /// <summary>
        /// When set, it replaces faces as the per-corner index into tex_vertices and tex_vertices2,
        /// so texture coordinates can be indexed apart from positions.
        /// </summary>
        public int[] tex_coord_index { get; set; }

        public SlimDX.Vector3[] normals { get; set; }
        public SlimDX.Vector3[] vertices { get; set; }
        public SlimDX.Vector2[] tex_vertices { get; set; }
        public SlimDX.Vector2[] tex_vertices2 { get; set; }

        public float creaseAngle = DefaultCreaseAngle;

        protected VConfigData.DXUtils.GPUMesh m_gpumesh;

        private AABBox _bbox = new AABBox();
        /// <summary>
        /// Taken from a static counter in the constructor, so the first instance gets 0, the next
        /// 1, and so on.
        /// </summary>
        public int ID;
        private static int ID_count = 0;

        [System.ComponentModel.DefaultValue(false)]
        public bool ShowBoundingBox { get; set; }

        [System.ComponentModel.DefaultValue(GeometryTypeEnum.Normal)]
        public GeometryTypeEnum GeometryType { get; set; }

        ~ItemGeometry()
        {
            if(m_gpumesh != null)
                m_gpumesh.DisposeBuffers();
        }

        public ItemGeometry()
        {
            ID = ID_count++;
            faces = null;
            vertices = null;
            tex_coord_index = null;
            tex_vertices = null;
            tex_vertices2 = null;
            faceids = null;
        }

        /// <summary>
        /// Integer division of the index count, e.g. 9 indices give 3.
        /// </summary>
        public int Polygons { get { if(faces != null) return faces.Length / 3; else return 0; } }


        /// <summary>
        /// Recomputed on read whenever the stored box reports itself as not valid.
        /// </summary>
        public AABBox bbox { get { if (!_bbox.IsValid()) CalculateBBox(); return _bbox; } set { _bbox = value; } }

        protected void CalculateBBox()
        {
            if (vertices == null)
                return;

            _bbox.Reset();
            foreach (SlimDX.Vector3 v in vertices)
                _bbox.Expand(v);
            _bbox.ProcessDirty();
        }

        /// <summary>
        /// The cross product (B-A)x(C-A) follows the winding order, so two triangles with opposite
        /// winding get opposite normals.
        /// </summary>
        private SlimDX.Vector3 GetNormal(int face_id)
        {
            SlimDX.Vector3 A = vertices[faces[face_id * 3 + 0]];
            SlimDX.Vector3 B = vertices[faces[face_id * 3 + 1]];
            SlimDX.Vector3 C = vertices[faces[face_id * 3 + 2]];
            SlimDX.Vector3 N = SlimDX.Vector3.Cross(B - A, C - A);
            N.Normalize();
            return N;
        }


        public void DisposeMesh()
        {
            if (m_gpumesh != null)
                m_gpumesh.DisposeBuffers();
            m_gpumesh = null;
        }

        public GPUMesh GetOrCreateGPUMesh()
        {
            // A cached mesh that reports itself as not valid is dropped so a new one gets built.
            if (m_gpumesh != null && !m_gpumesh.IsValid)
                m_gpumesh = null;

            if (m_gpumesh == null)
            {
                // The cursor is touched only when no Invoke is needed, i.e. on the control's own
                // thread.
                if (DB.main_control != null && DB.AllowUI && !DB.main_control.InvokeRequired)
                    DB.main_control.Cursor = Cursors.WaitCursor;

                try
                {
                    // nonormals=false asks for normals, and allowshallowcopy=true lets a DX-ready
                    // mesh share its arrays with the CPUMesh.
                    CPUMesh cpumesh = CreateCPUMesh(false, true);
                    m_gpumesh = cpumesh.CreateGPUMesh();
                }
                catch(Exception exc)
                {
                    // Failures are reported and leave the cache empty, so callers get null and a
                    // later call tries again.
                    Tools.CallError("Error while creating mesh" + exc.Message, 42, ErrorLevel.Exception, exc);
                    m_gpumesh = null;
                }
                finally
                {
                    if (DB.main_control != null && DB.AllowUI && !DB.main_control.InvokeRequired)
                        DB.main_control.Cursor = Cursors.Default;
                }
            }
            return m_gpumesh;
        }


        /// <summary>
        /// Clears DXReadyMesh when a texture or normal array is shorter than vertices, when a
        /// second texture set exists, or when any face index is past the end of vertices.
        /// </summary>
        private void VerifyDXReady()
        {
            if (DXReadyMesh)
            {
                if ((tex_vertices != null && tex_vertices.Length < vertices.Length) || (normals != null && normals.Length < vertices.Length))
                    DXReadyMesh = false;

                if (tex_vertices2 != null)
                    DXReadyMesh = false;

                if(DXReadyMesh)
                for (int i = 0; i < faces.Length; ++i)
                {
                    if (faces[i] >= vertices.Length)
                    {
                        DXReadyMesh = false;
                        break;
                    }
                }
            }
        }


        /**
         * 
         * 
         *   Calculate Adjacency
         *
         * 
         **/

        private static void AddEdge(int a, int b, int face, Dictionary<UInt64, UInt64> edge2face)
        {
            UInt64 value;

            // Packs the lower vertex index into the high 32 bits and the higher into the low 32
            // bits, so a-b and b-a map to the same key.
            UInt64 key = (a < b) ? ((UInt64)a << 32) + (UInt32)b :  ((UInt64)b << 32) + (UInt32)a;
            if (!edge2face.TryGetValue(key, out value))
                value = 0xFFFFFFFFFFFFFFFF;
            // Both halves start as all ones. A face that walks the edge low to high is stored in
            // the low half, one that walks it high to low in the high half. A later face walking
            // the same direction replaces the earlier one.
            edge2face[key] = (a < b) ? (value & 0xFFFFFFFF00000000) + (UInt32)face : ((UInt64)face << 32) + (value & 0xFFFFFFFF);
        }
        private static int GetFace(int a, int b, Dictionary<UInt64, UInt64> edge2face)
        {
            UInt64 key = (a < b) ? ((UInt64)a << 32) + (UInt32)b : ((UInt64)b << 32) + (UInt32)a;
            UInt64 value = edge2face[key];
            // Reads the half written by the opposite walking direction, i.e. the neighbour.
            // Example: face 0 walks 1->2 (low half = 0) and face 1 walks 2->1 (high half = 1), so
            // GetFace(1,2) returns 1. A half that was never written is all ones, which the cast
            // turns into -1.
            if (a < b)
                value >>= 32;
            return (int)(value & 0xFFFFFFFF);
        }

        public int[] CalculateAdjacency()
        {
            int[] g_adjacency = null;

            // Vertices that share a vertex index position
            int[] g_vertexremap = new int[vertices.Length];
            {
                // Vertices with exactly equal positions are mapped to the index where that
                // position first appears, so split vertices still share edges.
                Dictionary<SlimDX.Vector3, int> vertex2index = new Dictionary<SlimDX.Vector3, int>();
                for (int vi = 0; vi < vertices.Length; ++vi)
                {
                    int v;
                    if (vertex2index.TryGetValue(vertices[vi], out v))
                        g_vertexremap[vi] = v;
                    else
                    {
                        g_vertexremap[vi] = vi;
                        vertex2index.Add(vertices[vi], vi);
                    }
                }
            }
            // For each edge of each face add to map below.
            Dictionary<UInt64, UInt64> edge2face = new Dictionary<UInt64, UInt64>();
            // The loop steps through three indices at a time, and fi / 3 is the triangle number.
            for (int fi = 0; fi < faces.Length; fi += 3)
            {
                // Remap to immproved position
                int vi0 = g_vertexremap[faces[fi + 0]];
                int vi1 = g_vertexremap[faces[fi + 1]];
                int vi2 = g_vertexremap[faces[fi + 2]];

                // Add edge for this triangle, verifying its ends are numerically
                // low to high (not really needed for std Dictionary since lookups
                // are unordered).
                AddEdge(vi0, vi1, fi / 3, edge2face); // edge a-b
                AddEdge(vi1, vi2, fi / 3, edge2face); // edge b-c
                AddEdge(vi2, vi0, fi / 3, edge2face); // edge c-a
            }

            // Build face adjacency list into the IA buffer.

            g_adjacency = new int[faces.Length];
            // Writes three entries per triangle, one neighbour for each edge in the order a-b,
            // b-c, c-a, with -1 where no neighbour exists.
            for (int fi = 0; fi < faces.Length; fi += 3)
            {
                // Remap to immproved position
                int vi0 = g_vertexremap[faces[fi + 0]];
                int vi1 = g_vertexremap[faces[fi + 1]];
                int vi2 = g_vertexremap[faces[fi + 2]];

                // Set the three adjacent triangles for each current edge

                g_adjacency[(fi / 3) * 3 + 0] = GetFace(vi0, vi1, edge2face);
                g_adjacency[(fi / 3) * 3 + 1] = GetFace(vi1, vi2, edge2face);
                g_adjacency[(fi / 3) * 3 + 2] = GetFace(vi2, vi0, edge2face);
            }

            // With the default 37 degrees the threshold is about 0.799.
            float cos_crease_angle = (float)Math.Cos(creaseAngle / 180.0f * Math.PI);

            for (int k = 0; k < g_adjacency.Length; ++k)
            {
                int face_idk = k / 3;
                int face_idj = g_adjacency[k];
                // If the angle between the two normals is above the crease angle (dot below the
                // cosine), the link is cut to -1.
                if (face_idj != -1 && SlimDX.Vector3.Dot(GetNormal(face_idk), GetNormal(face_idj)) < cos_crease_angle)
                {
                    g_adjacency[k] = -1;
                }
            }



            return g_adjacency;
        }





        /// <summary>
        /// Marks the result as DX-ready. With a shallow copy the arrays are shared with cpu, so
        /// changing either side changes both.
        /// </summary>
        public static ItemGeometry FromCPUMesh(CPUMesh cpu, bool allowshallowcopy = false)
        {
            ItemGeometry g = new ItemGeometry();
            g.DXReadyMesh = true;
            
            if (allowshallowcopy)
            {
                g.vertices = cpu.Positions;
                g.normals = cpu.Normals;
                g.faces = cpu.Indices;
                g.faceids = cpu.FaceIDs;
            }
            else
            {
                g.vertices = (SlimDX.Vector3[])cpu.Positions.Clone();
                if (cpu.Normals != null)
                    g.normals = (SlimDX.Vector3[])cpu.Normals.Clone();
                g.faces = (int[])cpu.Indices.Clone();
                if (cpu.FaceIDs != null)
                    g.faceids = (int[])cpu.FaceIDs.Clone();
            }

            if (cpu.TCoords1 != null)
            {
                // V is stored flipped (1 - Y), so 0.25 becomes 0.75. CreateCPUMeshWhenDxReady
                // flips it back.
                g.tex_vertices = new SlimDX.Vector2[cpu.Positions.Length];
                for (int i = cpu.Positions.Length - 1; i >= 0; --i)
                    g.tex_vertices[i] = new SlimDX.Vector2(cpu.TCoords1[i].X, 1 - cpu.TCoords1[i].Y);
            }
            if (cpu.TCoords2 != null)
            {
                g.tex_vertices2 = new SlimDX.Vector2[cpu.Positions.Length];
                for (int i = cpu.Positions.Length - 1; i >= 0; --i)
                    g.tex_vertices2[i] = new SlimDX.Vector2(cpu.TCoords2[i].X, 1 - cpu.TCoords2[i].Y);
            }

            return g;
        }

        public CPUMesh CreateCPUMesh(bool nonormals = false, bool allowshallowcopy = false)
        {
            // Explicit collection before building very large meshes, above 100000 indices.
            if (faces.Length > 100000)
                GC.Collect();

            VerifyDXReady();

            // Note that the expanding overload takes a do_normals flag, so nonormals is inverted
            // here.
            if (!DXReadyMesh)
                return CreateCPUMesh(!nonormals, false, 0, faces.Length);
            else
                return CreateCPUMeshWhenDxReady(allowshallowcopy, false);
        }
        public List<CPUMesh> CreateCPUMeshes(bool do_normals, bool compact_mode_output, bool allowshallowcopy)
        {
            if (faces.Length > 100000)
                GC.Collect();

            VerifyDXReady();

            // A DX-ready mesh always comes back as a single CPUMesh. Any other mesh is split into
            // chunks.
            if (!DXReadyMesh)
                return CreateCleanCPUMeshes(do_normals, compact_mode_output);
            else
                return new List<CPUMesh>(new CPUMesh[] { CreateCPUMeshWhenDxReady(allowshallowcopy, compact_mode_output) });
        }
        public List<CPUMesh> CreateCleanCPUMeshes(bool do_normals, bool compact_mode_output)
        {
            if (faces.Length > 100000)
                GC.Collect();

            List<CPUMesh> rv = new List<CPUMesh>();
            int maxVerts = 85350000; // needs to be multiple of 3
            // Chunks are counted in indices, e.g. 200,000,000 indices give chunks of 85,350,000,
            // 85,350,000 and 29,300,000.
            for (int icur = 0; icur < faces.Length; )
            {
                int count_to_copy = Math.Min(maxVerts, faces.Length - icur);
                CPUMesh cpu_sub_mesh = CreateCPUMesh(do_normals, compact_mode_output, icur, count_to_copy);
                rv.Add(cpu_sub_mesh);
                icur += count_to_copy;
            }

            return rv;
        }






        /// <summary>
        /// Keeps the existing indexing. Texture coordinates are flipped back with 1 - Y and sized
        /// to the position count.
        /// </summary>
        private CPUMesh CreateCPUMeshWhenDxReady(bool allowshallowcopy, bool compact_mode_output)
        {
            CPUMesh cpu = new CPUMesh();

            if (allowshallowcopy)
            {
                cpu.Positions = vertices;
                cpu.Normals = normals;
                cpu.Indices = faces;
                cpu.FaceIDs = faceids;
            }
            else
            {
                cpu.Positions = (SlimDX.Vector3[])vertices.Clone();
                if (normals != null)
                    cpu.Normals = (SlimDX.Vector3[])normals.Clone();
                cpu.Indices = (int[])faces.Clone();
                if (faceids != null)
                    cpu.FaceIDs = (int[])faceids.Clone();
            }

            // Compact output leaves out texture coordinates entirely.
            if (!compact_mode_output)
            {
                if (tex_vertices != null)
                {
                    cpu.TCoords1 = new SlimDX.Vector2[cpu.Positions.Length];
                    for (int i = cpu.Positions.Length - 1; i >= 0; --i)
                        cpu.TCoords1[i] = new SlimDX.Vector2(tex_vertices[i].X, 1 - tex_vertices[i].Y);
                }
                if (tex_vertices2 != null)
                {
                    cpu.TCoords2 = new SlimDX.Vector2[cpu.Positions.Length];
                    for (int i = cpu.Positions.Length - 1; i >= 0; --i)
                        cpu.TCoords2[i] = new SlimDX.Vector2(tex_vertices2[i].X, 1 - tex_vertices2[i].Y);
                }
            }

            return cpu;
        }

        /// <summary>
        /// Expands indices [offset, offset+count) so each triangle corner gets its own vertex, with
        /// Indices[i] = i. The Weld and cleanup calls at the end then reduce the mesh again.
        /// </summary>
        private CPUMesh CreateCPUMesh(bool do_normals, bool compact_mode_output, int offset, int count)
        {
            CPUMesh cpu = new CPUMesh
            {
                Indices = new int[count],
                Positions = new SlimDX.Vector3[count],
                Normals = do_normals ? new SlimDX.Vector3[count] : null,
                FaceIDs = (faceids != null) ? new int[count / 3] : null,
                TCoords1 = (faceids != null && compact_mode_output) ? new SlimDX.Vector2[count] : null,
            };

            for (int i = 0; i < count; ++i)
            {
                cpu.Indices[i] = i;
                cpu.Positions[i] = vertices[faces[offset + i]];
                if (cpu.Normals != null && normals != null)
                    cpu.Normals[i] = normals[faces[offset + i]];
                if (faceids != null)
                {
                    // Each triangle's id is copied to the chunk-local triangle i / 3. This relies
                    // on offset being a multiple of 3.
                    int fid = faceids[(offset + i) / 3];
                    cpu.FaceIDs[i / 3] = fid;
                    // In compact mode the face id is stored in TCoords1 as (fid & 0xFFF, fid /
                    // 4096), e.g. 5000 becomes (904, 1). The texture block below is then skipped,
                    // so this data stays in TCoords1.
                    if (compact_mode_output)
                        cpu.TCoords1[i] = new SlimDX.Vector2((float)(fid & 0xFFF), (float)(fid / 4096));
                }
            }
            // Normals were requested but none are stored, so they are computed with the crease
            // angle.
            if (cpu.Normals != null && normals == null)
                cpu.CalculateNormals(creaseAngle);
            if (!compact_mode_output)
            {
                // Texture coordinates use tex_coord_index when present, and otherwise the position
                // indices.
                int[] uv_index_set = tex_coord_index != null ? tex_coord_index : faces;

                if (tex_vertices != null)
                {
                    cpu.TCoords1 = new SlimDX.Vector2[count];
                }
                if (tex_vertices2 != null)
                {
                    cpu.TCoords2 = new SlimDX.Vector2[count];
                }

                if (cpu.TCoords1 != null)
                    for (int i = 0; i < count; ++i)
                        cpu.TCoords1[i] = new SlimDX.Vector2(tex_vertices[uv_index_set[offset + i]].X, 1 - tex_vertices[uv_index_set[offset + i]].Y);
                if (cpu.TCoords2 != null)
                    for (int i = 0; i < count; ++i)
                        cpu.TCoords2[i] = new SlimDX.Vector2(tex_vertices2[uv_index_set[offset + i]].X, 1 - tex_vertices2[uv_index_set[offset + i]].Y);
            }

            // These run only after every attribute is filled in, so they work on the complete
            // per-corner data.
            cpu.Weld();
            cpu.CleanUnusedVertices();
            cpu.OrderAndCleanDuplicateFaces();
            return cpu;
        }

        /// <summary>
        /// Test intersection between a ray and the mesh.
        /// </summary>
        /// <param name="dist">distance from start of ray to intersection point. The point of intersection is ray_start + ray_direction * dist. Larger distance are clipped before function call.</param>
        /// <param name="raydir">ray direction</param>
        /// <param name="rayorig">ray start</param>
        /// <returns>true if intersection was found, false otherwise</returns>
        public bool Intersects(ref float dist, SlimDX.Vector3 raydir, SlimDX.Vector3 rayorig, bool allowthreads = true)
        {
            float prevdist = dist;
            // The box test is used only above 50 indices, and on a copy of dist so it cannot
            // change the value passed to the exact mesh test.
            if ((faces.Length > 50) && (!bbox.Intersect(ref prevdist, raydir, rayorig)))
                return false;
            return MeshIntersect.Intersects(vertices, faces, raydir, rayorig, ref dist, allowthreads);
        }
    }
}
