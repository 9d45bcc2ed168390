/*
 * Turns a scene graph of instance nodes into render-node trees, one for opaque and one for
 * transparent materials. Each node with geometry becomes a MeshWork that builds CPU or GPU meshes
 * on a thread pool. Before building, works may be merged: by material group in the compact path,
 * by near-equal colours in the pre-transformed path. Convert then waits on each work's event and
 * wraps its meshes in render nodes. When vertices are baked into world space, they are first
 * shifted by the first vertex's position, and the root node's transform adds that offset back.
 */
using SlimDX;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using VConfig.Data;
using VConfig.Graphics3D;
using VConfigData.Util;
using VConfigData.DXUtils;

namespace VConfigData.Graphics3D
{
    public class SceneGraphConverter
    {
        /// <summary>
        /// Running totals for one material over every node that uses it: summed polygon count and a
        /// box grown to cover each geometry's box.
        /// </summary>
        private class MaterialGeometricData
        {
            public int NumberPolygons;
            public AABBox Box;
        }
        /// <summary>
        /// One unit of mesh building. geo holds the input geometry, gpumeshes or cpumeshes and
        /// subsets receive the output, and mre is signalled once Work ends, successfully or not.
        /// </summary>
        protected class MeshWork
        {
            public class GeometriesWithAttributes
            {
                /// <summary>
                /// Each geometry is paired with the transform accumulated down the graph to its
                /// node.
                /// </summary>
                public List<KeyValuePair<ItemGeometry, Matrix>> Geometries = new List<KeyValuePair<ItemGeometry, Matrix>>();
                public ItemMaterial Material;
                /// <summary>
                /// Stays -1 unless a material dictionary was given and holds this material;
                /// otherwise it is the material's ID shifted right by NumberOfBitsUsedForMaterials.
                /// </summary>
                public int MaterialGroupID = -1;
                /// <summary>
                /// Total face count over all geometries, passed to the thread pool as the job's
                /// weight.
                /// </summary>
                public int CountFaces()
                {
                    int verts = 0;
                    foreach (var geom in Geometries)
                        verts += geom.Key.faces.Length;
                    return verts;
                }
            }
            public GeometriesWithAttributes geo = new GeometriesWithAttributes();
            /// <summary>
            /// A non-null list here selects GPU output; Work then leaves cpumeshes null. With a
            /// null list, cpumeshes receives the split meshes instead.
            /// </summary>
            public List<GPUMesh> gpumeshes;
            public List<DXUtils.CPUMesh> cpumeshes;
            /// <summary>
            /// subsets[i] holds the ordered subsets of output mesh i.
            /// </summary>
            public List<CPUMesh.SubSet>[] subsets;
            public ManualResetEvent mre = new ManualResetEvent(false);
            private bool forcompact;

            /// <summary>
            /// The argument is a boxed bool. When true, positions and normals are transformed here
            /// by each geometry's matrix. When false, that is requested as an option of
            /// CreateCPUMeshes instead.
            /// </summary>
            public void Work(System.Object useTransformationInWork)
            {
                try
                {
                    // One slot per geometry, so parallel iterations write without locking and the
                    // output keeps geometry order.
                    var meshlists = new List<CPUMesh>[geo.Geometries.Count];

                    System.Threading.Tasks.Parallel.For(0, geo.Geometries.Count, (i) =>
                    {
                        var kvp = geo.Geometries[i];
                        // Compact output uses CreateCleanCPUMeshes; otherwise the third argument
                        // asks CreateCPUMeshes for transformed meshes only when this method does
                        // not transform them itself.
                        var meshlist = forcompact ? kvp.Key.CreateCleanCPUMeshes(true, true) : kvp.Key.CreateCPUMeshes(true, false, !(bool)useTransformationInWork);
                        if ((bool)useTransformationInWork)
                        {
                            var m = kvp.Value;
                            foreach (var mesh in meshlist)
                            {
                                for (int j = 0; j < mesh.Positions.Length; ++j)
                                    mesh.Positions[j] = Vector3.TransformCoordinate(mesh.Positions[j], m);
                                if (mesh.Normals != null)
                                    for (int j = 0; j < mesh.Normals.Length; ++j)
                                        mesh.Normals[j] = Vector3.TransformNormal(mesh.Normals[j], m);
                            }
                        }
                        meshlists[i] = meshlist;
                    });

                    // Flattening in slot order keeps meshes in the order of geo.Geometries.
                    var meshes = new List<CPUMesh>(meshlists.SelectMany(x => x));

                    {
                        var tempmeshes = new List<CPUMesh>();
                        int m = 0;
                        // Consecutive meshes are combined into batches of fewer than this many
                        // vertices. With sizes 50M, 20M, 15M: 50+20=70M fits, 70+15=85M reaches
                        // the limit, giving batches [50M,20M] and [15M]. A single mesh over the
                        // limit still forms its own batch.
                        int limit = 80000000;
                        while (m < meshes.Count)
                        {
                            var merge = new List<KeyValuePair<Matrix, CPUMesh>>() { new KeyValuePair<Matrix,CPUMesh>(Matrix.Identity, meshes[m]) };
                            int verts = meshes[m].Positions.Length;
                            int j = m + 1;
                            for (; j < meshes.Count; ++j)
                            {
                                if (verts + meshes[j].Positions.Length >= limit)
                                    break;                                
                                merge.Add(new KeyValuePair<Matrix, CPUMesh>(Matrix.Identity, meshes[j]));
                                verts += meshes[j].Positions.Length;
                            }
                            // Resume at the first mesh that did not fit.
                            m = j;
                            tempmeshes.Add(CPUMesh.Combine(merge, true));
                        }
                        // A single batch is split on this thread; several batches are split
                        // concurrently below.
                        if (tempmeshes.Count == 1)
                            meshes = tempmeshes[0].Split(80000, 65535, 64, 34000, 30);
                        else
                        {
                            var splittedMeshes = new List<List<CPUMesh>>();
                            var threads = new VConfigData.Util.ThreadPoolHelper(false);
                            foreach (var mesh in tempmeshes)
                            {
                                // The slot is reserved before the job is queued, so each result
                                // lands at its batch's index whatever order the jobs finish in.
                                int idx = splittedMeshes.Count;
                                lock (splittedMeshes) splittedMeshes.Add(null);
                                threads.PushJob((a) => {
                                    var split = mesh.Split(80000, 65535, 64, 34000, 30);
                                    lock (splittedMeshes) splittedMeshes[idx] = split;
                                });
                            }
                            // Blocks until every split job has finished, so splittedMeshes is
                            // complete before it is flattened.
                            threads.WaitAll(0);
                            meshes.Clear();
                            splittedMeshes.ForEach(list => meshes.AddRange(list));
                        }
                    }


                    subsets = new List<CPUMesh.SubSet>[meshes.Count];
                    // Pre-filling with nulls sizes the list so the parallel loop below can assign
                    // gpumeshes[i] by index.
                    if (gpumeshes != null)
                        gpumeshes.AddRange(Enumerable.Repeat((GPUMesh)null, meshes.Count));
                    else
                        cpumeshes = meshes;
                    
                    System.Threading.Tasks.Parallel.For(0, meshes.Count, i =>
                    {
                        if (forcompact)
                            meshes[i].OptimizeForZip();

                        // Ordering flag is the inverse of compact mode.
                        subsets[i] = meshes[i].OrderSubSets(!forcompact);

                        if (gpumeshes != null) gpumeshes[i] = meshes[i].CreateGPUMesh();
                    });
                }
                finally
                {
                    // Setting the event in finally means Convert's wait returns even if mesh
                    // building throws.
                    mre.Set();
                }

            }
            /// <summary>
            /// Walks the graph depth-first and appends one MeshWork per node that has geometry,
            /// children before their parent. burnmatrix is the parent's accumulated transform, null
            /// at the root. Jobs are queued immediately only when startMeshWorks is set, so callers
            /// that merge works first pass false.
            /// </summary>
            public static void ProcessMeshes(InstanceBase ib, List<MeshWork> works, bool gpu, bool forCompactMesh, FixedThreadPool threadpool, Matrix? burnmatrix, bool startMeshWorks, Dictionary<ItemMaterial, int> materials = null)
            {
                // Local transform times parent transform, so the node's transform applies first.
                // Each child then receives this product as its own burnmatrix.
                var transform = burnmatrix.HasValue ? ib.transform * burnmatrix : ib.transform;

                foreach (var v in ib.Children)
                {
                    ProcessMeshes(v, works, gpu, forCompactMesh, threadpool, transform, startMeshWorks, materials);
                }

                var inode = ib as InstanceNode;
                if (inode != null)
                {
                    if (inode.geometry != null)
                    {
                        int material_group = -1;

                        // Nodes without a material use DefaultMaterialWhenNull here and in every
                        // lookup below, so the same key is used throughout.
                        if (materials != null)
                            if (materials.ContainsKey(inode.Material.item_material??DefaultMaterialWhenNull))
                                material_group = materials[inode.Material.item_material ?? DefaultMaterialWhenNull] >> NumberOfBitsUsedForMaterials;
                        
                        var w = new MeshWork()
                        {
                            geo = new MeshWork.GeometriesWithAttributes() { Geometries = new List<KeyValuePair<ItemGeometry, Matrix>>() { new KeyValuePair<ItemGeometry, Matrix>(inode.geometry, (Matrix)transform) }, Material = inode.Material.item_material??DefaultMaterialWhenNull, MaterialGroupID = material_group },
                            forcompact = forCompactMesh
                        };
                        if (gpu)
                            w.gpumeshes = new List<GPUMesh>();

                        // Job pushed with false, so Work relies on CreateCPUMeshes for the
                        // transform.
                        if (startMeshWorks)
                            threadpool.PushJob(w.Work, false, w.geo.CountFaces());

                        works.Add(w);
                    }
                }
            }

        }

        /// <summary>
        /// The shared default material's colours are filled in on first access of
        /// DefaultMaterialWhenNull and then reused: mid grey diffuse, black specular, no
        /// transparency.
        /// </summary>
        private static bool matdef_set = false;
        private static ItemMaterial defMatWhenNull = new ItemMaterial(false);
        public static ItemMaterial DefaultMaterialWhenNull
        {
            get
            {
                if (!matdef_set)
                {
                    defMatWhenNull.Diffuse = System.Drawing.Color.FromArgb(128, 128, 128);
                    defMatWhenNull.Specular = System.Drawing.Color.FromArgb(0, 0, 0);
                    defMatWhenNull.TransparencyPercent = 0.0f;
                    matdef_set = true;
                }
                return defMatWhenNull;
            }
        }


        /// <summary>
        /// With 3 bits, materials form groups of 8. An ID's low 3 bits select the slot in its group
        /// and the remaining bits give the group number.
        /// </summary>
        public static int NumberOfBitsUsedForMaterials = 3;
        /// <summary>
        /// The slot bits are ORed into each face ID starting at this bit, so with 3 bits they
        /// occupy bits 29 to 31.
        /// </summary>
        public static int PlaceToStoreMaterialsInFaceID = 29;

        /// <summary>
        /// Depth-first search that returns the first vertex of the first node with vertices,
        /// checking a node before its children. The vertex is transformed by the accumulated
        /// matrix. Returns null when no node has any vertices.
        /// </summary>
        protected Vector3? FirstVertex(InstanceBase ib, Matrix parent)
        {
            parent *= ib.transform;
            var inode = ib as InstanceNode;
            if (inode != null)
            {
                if (inode.geometry != null)
                    if (inode.geometry.vertices != null)
                        if (inode.geometry.vertices.Length > 0)
                            return Vector3.TransformCoordinate(inode.geometry.vertices[0], parent);
            }
            foreach (var c in ib.Children)
            {
                var ret = FirstVertex(c, parent);
                if (ret.HasValue) return ret.Value;
            }
            return null;
        }
        /// <summary>
        /// Builds a root with one child per work whose material matches the transparency selection.
        /// notransforms gives every node the identity matrix, for works whose vertices are already
        /// baked. Otherwise a node takes the first geometry's matrix. materialIDToGroup must
        /// contain every work's MaterialGroupID when given.
        /// </summary>
        protected RenderNode Convert(InstanceBase.TransparencySelect transparency, List<MeshWork> meshes, bool notransforms, Dictionary<int, List<ItemMaterial>> materialIDToGroup = null)
        {
            var root = new RenderNode();

            foreach (var m in meshes)
            {
                var node = new RenderNode();

                node.Material = m.geo.Material;
                if (materialIDToGroup != null)
                    node.GroupOfMaterials = materialIDToGroup[m.geo.MaterialGroupID];

                if (notransforms)
                {
                    node.Transform = Matrix.Identity;
                }
                else
                {
                    node.Transform = m.geo.Geometries[0].Value;
                }

                bool transparent;
                // Works without a material count as opaque.
                if (node.Material != null)
                    transparent = node.Material.IsTransparent;
                else
                    transparent = false;

                if (
                    transparency == InstanceBase.TransparencySelect.All ||
                    (transparent && transparency == InstanceBase.TransparencySelect.TransparentOnly) ||
                    ((!transparent) && transparency == InstanceBase.TransparencySelect.OpaqueOnly))
                {
                    // Only works that are kept get awaited, so the opaque and transparent passes
                    // each block only on their own works.
                    m.mre.WaitOne();
                    
                    node.CPUMesh = (m.cpumeshes != null && m.cpumeshes.Count > 0) ? m.cpumeshes[0] : null;
                    node.Mesh = (m.gpumeshes != null && m.gpumeshes.Count > 0) ? m.gpumeshes[0] : null; 
                    node.SubMeshes = (m.subsets != null && m.subsets[0] != null) ? m.subsets[0].Select(x => { var subset = new RenderNode.MeshSubSet() { LocalBoundingBox = x.BBox, IdxLow = x.IdLow, IdxHigh = x.IdHigh }; return subset; }).ToList() : null;


                    // The first output mesh sits on the node itself; each further mesh becomes a
                    // child with identity transform and the same material and group.
                    for (int i = 1; i < ((m.gpumeshes != null) ? m.gpumeshes.Count: m.cpumeshes.Count); ++i)
                    {
                        var child = new RenderNode();
                        child.Transform = Matrix.Identity;
                        child.Material = node.Material;
                        if (materialIDToGroup != null)
                            child.GroupOfMaterials = materialIDToGroup[m.geo.MaterialGroupID];
                        child.Mesh = (m.gpumeshes != null) ? m.gpumeshes[i] : null;
                        child.CPUMesh = (m.cpumeshes != null) ? m.cpumeshes[i] : null;
                        child.SubMeshes = (m.subsets[i] != null) ? m.subsets[i].Select(x => { var subset = new RenderNode.MeshSubSet() { LocalBoundingBox = x.BBox, IdxLow = x.IdLow, IdxHigh = x.IdHigh }; return subset; }).ToList() : null;

                        node.Children.Add(child);
                    }
                    
                    root.Children.Add(node);
                }
            }

            return root;
        }

        /// <summary>
        /// Fills the map with per-material polygon totals and combined boxes, visiting children
        /// before the node itself.
        /// </summary>
        private static void CollectItemMaterials(InstanceBase graph, Dictionary<ItemMaterial, MaterialGeometricData> materials)
        {
            foreach (var g in graph.Children)
                CollectItemMaterials(g, materials);

            var inode = graph as InstanceNode;
            if (inode != null && inode.geometry != null)
            {
                var g = new MaterialGeometricData();
                var mat = inode.Material.item_material ?? DefaultMaterialWhenNull;
                if (materials.TryGetValue(mat, out g))
                {                    
                    g.NumberPolygons += inode.geometry.Polygons;
                    g.Box.Expand(inode.geometry.bbox);
                }
                else materials.Add(mat, new MaterialGeometricData() { NumberPolygons = inode.geometry.Polygons, Box = inode.geometry.bbox });
            }
        }
        /// <summary>
        /// Sorts materials by descending polygon count, then reorders them into runs of groupSize.
        /// Each run starts with the largest material not yet placed, followed by up to groupSize-1
        /// materials whose boxes lie inside or near its box. With 20 materials and groups of 8,
        /// runs start at 0 and 8. At i=16 the loop stops because 16 is not below 12, and the last
        /// four stay sorted by size. GroupBy never produces an empty group, so element 0 exists.
        /// </summary>
        private static List<KeyValuePair<ItemMaterial, MaterialGeometricData>> OrderGroupStrategically(List<KeyValuePair<ItemMaterial, MaterialGeometricData>> group)
        {
            var resultGroup = group.OrderByDescending(element => element.Value.NumberPolygons).ToList();            
            int last = group.Count();
            int i = 0;
            int groupSize = (int)Math.Pow(2, NumberOfBitsUsedForMaterials);
            // Materials with fewer polygons than 1% of the largest material are never picked by
            // distance, only by containment.
            double minimalImportantThreshold = (0.01 * resultGroup.ElementAt(0).Value.NumberPolygons);
            while (i < last - groupSize)
            {
                var first = resultGroup.ElementAt(i);
                HashSet<int> nearestIdxs = new HashSet<int>();
                List<float> distanceToBox = new List<float>();
                // Scans from the smallest material upward. Entry k of distanceToBox and each index
                // in nearestIdxs refer to element last-1-k.
                for (int j = last-1; i < j; j--)
                {
                    var second = resultGroup.ElementAt(j);
                    bool maxContains = first.Value.Box.Contain(second.Value.Box.max);
                    bool minContains = first.Value.Box.Contain(second.Value.Box.min);
                    // A box fully inside the leader's box is taken outright. Its distance is
                    // infinite, so the distance fill below does not prefer it again.
                    if (maxContains && minContains)
                    {
                        nearestIdxs.Add(last - 1 - j);
                        distanceToBox.Add(float.PositiveInfinity);
                    }
                    else if (second.Value.NumberPolygons < minimalImportantThreshold)
                        distanceToBox.Add(float.PositiveInfinity);
                    else
                    {
                        // Squared distance from each corner of the other box to the nearer of the
                        // leader's two corners. A corner inside the leader's box adds nothing.
                        float resultDistance = maxContains ? 0 : Math.Min((second.Value.Box.max - first.Value.Box.max).LengthSquared(),
                            (second.Value.Box.max - first.Value.Box.min).LengthSquared());

                        resultDistance += minContains ? 0 : Math.Min((second.Value.Box.min - first.Value.Box.max).LengthSquared(),
                            (second.Value.Box.min - first.Value.Box.min).LengthSquared());

                        distanceToBox.Add(resultDistance);
                    }
                    if (nearestIdxs.Count == (groupSize - 1))
                        break;
                }
                if (nearestIdxs.Count != groupSize - 1)
                {
                    int remaining = (groupSize - 1) - nearestIdxs.Count;
                    var result = Enumerable.Range(0, distanceToBox.Count - 1).OrderBy(x => distanceToBox[x]).Take(remaining);
                    nearestIdxs.UnionWith(result);
                }

                int counter = 1;
                // Chosen materials are swapped into the positions right after the leader.
                foreach (int idx in nearestIdxs)
                {
                    var save = resultGroup.ElementAt(last - 1 - idx);
                    resultGroup[last - 1 - idx] = resultGroup.ElementAt(i + counter);
                    resultGroup[i + counter] = save;
                    counter++;
                }
                i += groupSize;
                // The run is fixed, and everything after it is re-sorted by polygon count so the
                // next leader is the largest remaining material.
                resultGroup = resultGroup.Take(i).Concat(resultGroup.Skip(i).Take(last - i).OrderByDescending(element => element.Value.NumberPolygons)).ToList();    
            }
            return resultGroup;            
        }
        /// <summary>
        /// Gives each material an integer ID. Opaque and transparent materials are ordered
        /// separately, and each partition starts at a multiple of the group size, so one group
        /// never mixes the two.
        /// </summary>
        private static void AssignGroupToMaterial(InstanceBase graph, Dictionary<ItemMaterial, int> materials)
        {
            Dictionary<ItemMaterial, MaterialGeometricData> materialToNumberPolygonsBelongingTo = new Dictionary<ItemMaterial,MaterialGeometricData>();
            CollectItemMaterials(graph, materialToNumberPolygonsBelongingTo);            
            var OrderedAndGrouped = materialToNumberPolygonsBelongingTo.GroupBy(x => x.Key.IsTransparent).Select(grp => grp.ToList()).ToList();
            for (var i = 0; i < OrderedAndGrouped.Count; i++)
                OrderedAndGrouped[i] = OrderGroupStrategically(OrderedAndGrouped[i]);

            double size = Math.Pow(2, NumberOfBitsUsedForMaterials);
            int offset = 0;
            foreach (var group in OrderedAndGrouped)
            {
                foreach (var element in group)
                    materials.Add(element.Key, offset + materials.Count);
                // Rounds the next start up to a multiple of size. With 10 materials first: IDs 0
                // to 9, offset = 8*ceil(10/8)-10 = 6, so the next partition starts at ID 16.
                offset = (int)(size * Math.Ceiling((((double)materials.Count + offset) / size))) - materials.Count; 
            }
        }
        /// <summary>
        /// Every node's material must already have an ID, which holds when the IDs came from
        /// AssignGroupToMaterial on the same graph.
        /// </summary>
        private static void IncludeItemMaterialsInFaceIDS(InstanceBase graph, Dictionary<ItemMaterial, int> materials)
        {
            foreach (var g in graph.Children)
                IncludeItemMaterialsInFaceIDS(g, materials);

            var inode = graph as InstanceNode;
            if (inode != null && inode.geometry != null)
            {
                int mask = (int)Math.Pow(2, NumberOfBitsUsedForMaterials);
                // Only the slot within the group is stored; the group number is recovered through
                // MaterialGroupID. For ID 19 the slot is 19 & 7 = 3, ORed in as 3 << 29.
                int mat_id = (materials[inode.Material.item_material??DefaultMaterialWhenNull]) & (mask - 1);
                for (int i = 0; i < inode.geometry.faceids.Length; ++i)
                    inode.geometry.faceids[i] |= (mat_id << PlaceToStoreMaterialsInFaceID);
            }
        }

        /// <summary>
        /// Keeps the first work of each material group and appends the other works' geometries to
        /// it. The result has one work per group, carrying the first work's material.
        /// </summary>
        private static List<MeshWork> MergeMaterials(List<MeshWork> works)
        {
            var groups = works.GroupBy(x => x.geo.MaterialGroupID);
            var results = new List<MeshWork>();
            foreach (var group in groups)
            {
                results.Add(group.First());
                for (int i = 1; i < group.Count(); ++i)
                    results[results.Count - 1].geo.Geometries.AddRange(group.ElementAt(i).geo.Geometries);
            }
            return results;
        }
        
        /// <summary>
        /// Compact path. Material IDs are assigned and written into face IDs, and vertices are
        /// baked relative to the rounded first vertex. Works are merged per material group and
        /// built as compact CPU meshes, then split into opaque and transparent trees. Both outputs
        /// stay null when the graph has no geometry.
        /// </summary>
        public static void ProcessForCompact(InstanceBase graph, out RenderNode opaque, out RenderNode transparent)
        {
            var startTime = System.DateTime.Now;
            opaque = transparent = null;
            var materials = new Dictionary<ItemMaterial, int>();
            AssignGroupToMaterial(graph, materials);
            IncludeItemMaterialsInFaceIDS(graph, materials);

            SceneGraphConverter conv = new SceneGraphConverter();

            var first = conv.FirstVertex(graph, Matrix.Identity);
            // Rounding makes the offset whole units, and it is removed from every vertex through
            // burnmatrix.
            var resultendoffset = first.HasValue ? (new Vector3((float)Math.Round(first.Value.X), (float)Math.Round(first.Value.Y), (float)Math.Round(first.Value.Z))) : Vector3.Zero;
            var bm = Matrix.Translation(-resultendoffset);
            VConfigData.Util.FixedThreadPool pool = new FixedThreadPool(6, "Process3DCompact");
            var works = new List<MeshWork>();
            // Works are not started yet, because they are merged first.
            MeshWork.ProcessMeshes(graph, works, false, true, pool, bm, false, materials);
            works = MergeMaterials(works);
            // Pushed with true, so Work applies each geometry's baked matrix itself.
            foreach (var w in works)
                pool.PushJob(w.Work, true, w.geo.CountFaces());
            
            if(works.Count > 0)
            {
                // Maps each group number back to the materials sharing it, for GroupOfMaterials.
                var materialToGroup = materials.GroupBy(mat => (mat.Value >> NumberOfBitsUsedForMaterials)).ToDictionary(g => g.Key, g => g.Select(x => x.Key).ToList());                 
                // Identity transforms, because the vertices already hold world positions minus the
                // offset.
                opaque = conv.Convert(InstanceBase.TransparencySelect.OpaqueOnly, works, true, materialToGroup);
                transparent = conv.Convert(InstanceBase.TransparencySelect.TransparentOnly, works, true, materialToGroup);
            }


            // The root puts the removed offset back.
            if (opaque != null)
                opaque.Transform = Matrix.Translation(resultendoffset);
            if (transparent != null)
                transparent.Transform = Matrix.Translation(resultendoffset);

            GC.Collect();
        }
        /// <summary>
        /// Builds opaque and transparent trees. Only when output is compact and on the CPU are
        /// transforms baked into the vertices and works with near-equal materials merged. Otherwise
        /// works start while the graph is walked and each node keeps its own transform.
        /// </summary>
        public static void Process(InstanceBase graph, bool cpuoutput, bool compactmeshoutput, out RenderNode opaque, out RenderNode transparent)
        {
            var startTime = System.DateTime.Now;

            opaque = transparent = null;
            
            SceneGraphConverter conv = new SceneGraphConverter();
            var works = new List<MeshWork>();
            var pool = new FixedThreadPool(6, "Process3D");

            bool applyTransformBeforeWork = compactmeshoutput && cpuoutput;

            var first = conv.FirstVertex(graph, Matrix.Identity);
            var endoffset = first.HasValue ? first.Value : Vector3.Zero;

            if (applyTransformBeforeWork)
            {
                Matrix m = Matrix.Translation(-endoffset);                

                MeshWork.ProcessMeshes(graph, works, !cpuoutput, compactmeshoutput, pool, m, false);

                var oworks = new List<MeshWork>();
                // Colour channels merge when they differ by less than 3, so diffuse 100 and 102
                // merge but 100 and 103 do not. Each work is compared with the first material of
                // each existing bucket, and the first match wins.
                int delta = 3;
                foreach (var w in works)
                {
                    bool found = false;
                    var mat1 = w.geo.Material;
                    for (int i = 0; i < oworks.Count; ++i)
                    {
                        var mat2 = oworks[i].geo.Material;
                        bool diffuse = Math.Abs(mat1.Diffuse.R - mat2.Diffuse.R) < delta && Math.Abs(mat1.Diffuse.G - mat2.Diffuse.G) < delta && Math.Abs(mat1.Diffuse.B - mat2.Diffuse.B) < delta && Math.Abs(mat1.Diffuse.A - mat2.Diffuse.A) < delta;
                        bool specular = Math.Abs(mat1.Specular.R - mat2.Specular.R) < delta && Math.Abs(mat1.Specular.G - mat2.Specular.G) < delta && Math.Abs(mat1.Specular.B - mat2.Specular.B) < delta && Math.Abs(mat1.Specular.A - mat2.Specular.A) < delta;
                        // Transparency must match exactly, so a bucket never mixes transparent and
                        // opaque works.
                        bool transparency = mat1.TransparencyPercent == mat2.TransparencyPercent;
                        if (diffuse && specular && transparency)
                        {
                            oworks[i].geo.Geometries.AddRange(w.geo.Geometries);
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                        oworks.Add(w);
                }
                works = oworks;

                foreach (var w in works)
                    pool.PushJob(w.Work, true, w.geo.CountFaces());
            }
            else
            {
                // No burn matrix and started immediately, so the nodes keep per-geometry
                // transforms in Convert.
                MeshWork.ProcessMeshes(graph, works, !cpuoutput, compactmeshoutput, pool, null, true);
            }
            
            if (works.Count > 0)
            {
                // notransforms is true only when the vertices were baked.
                opaque = conv.Convert(InstanceBase.TransparencySelect.OpaqueOnly, works, applyTransformBeforeWork);
                transparent = conv.Convert(InstanceBase.TransparencySelect.TransparentOnly, works, applyTransformBeforeWork);
            }



            // Only baked vertices were shifted by the first vertex, so only then is the offset
            // restored on the roots.
            if (applyTransformBeforeWork)
            {
                if (opaque != null)
                    opaque.Transform = Matrix.Translation(endoffset);
                if (transparent != null)
                    transparent.Transform = Matrix.Translation(endoffset);
            }

            GC.Collect();
        }

        /// <summary>
        /// Builds one tree with every material, using a five-thread pool. The translation by the
        /// unrounded first vertex goes into each node's transform, which Convert keeps, and the
        /// root adds the offset back.
        /// </summary>
        public static void DebugProcessAll(InstanceBase graph, bool cpuoutput, bool compactmeshoutput, out RenderNode output)
        {
            SceneGraphConverter conv = new SceneGraphConverter();
            var works = new List<MeshWork>();
            var pool = new FixedThreadPool(5, "Process3D");

            var first = conv.FirstVertex(graph, Matrix.Identity);
            var endoffset = first.HasValue ? first.Value : Vector3.Zero;

            Matrix m = Matrix.Translation(-endoffset);
            MeshWork.ProcessMeshes(graph, works, !cpuoutput, compactmeshoutput, pool, m, true);

            if (works.Count > 0)
            {
                output = conv.Convert(InstanceBase.TransparencySelect.All, works, false);                
            }
            else output = null;

            
            if (output != null)
                output.Transform = Matrix.Translation(endoffset);


            GC.Collect();
        }

    }
}
