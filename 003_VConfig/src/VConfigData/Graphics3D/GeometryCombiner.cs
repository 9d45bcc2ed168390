using System;
using System.Collections.Generic;
using System.Threading;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;


namespace VConfigData.Graphics3D
{
    /// <summary>
    /// Merges many scene geometries that share a material and shader parameters into fewer, larger
    /// geometries.
    /// </summary>
    public class GeometryCombiner
    {

        /// <summary>
        /// One drawable piece as a flat record: world transform, material, shader parameters and
        /// geometry.
        /// </summary>
        public class SimpleGeo
        {
            public Matrix Transform;
            public ItemMaterial Material;
            public Dictionary<string, object> ShaderParams;
            public ItemGeometry Geometry;
            /// <summary>
            /// Shallow copy: the clone shares Geometry, Material and the ShaderParams dictionary
            /// with the source.
            /// </summary>
            public SimpleGeo Clone()
            {
                return this.MemberwiseClone() as SimpleGeo;
            }
        }

        /// <summary>
        /// Walks the instance tree depth-first and accumulates transforms. Only InstanceNodes with
        /// geometry add an entry, but the children of every node are still visited.
        /// </summary>
        private static void FillSimpleGeo(InstanceBase node, Matrix parent, List<SimpleGeo> dest)
        {

            // The node's own transform comes before the parent's, so nested nodes end up in world
            // space.
            Matrix cur_transform = node.transform * parent;

            InstanceNode geonode = node as InstanceNode;
            if (geonode != null)
            {
                if (geonode.geometry != null)
                {
                    SimpleGeo sg = new SimpleGeo();
                    sg.Transform = cur_transform;
                    sg.Geometry = geonode.geometry;
                    // Tree nodes carry no shader parameters, so in Equals these entries match only
                    // other null entries.
                    sg.ShaderParams = null;
                    sg.Material = geonode.Material.item_material;
                    dest.Add(sg);
                }
            }

            foreach (InstanceBase child in node.Children)
                FillSimpleGeo(child, cur_transform, dest);
        }

        /// <summary>
        /// Compares shader parameter dictionaries by value. Two nulls or the same instance count as
        /// equal, and a single null does not. Only the keys of a are checked, so a={x:1} and
        /// b={x:1,y:2} compare equal.
        /// </summary>
        private static bool Equals(Dictionary<string, object> a, Dictionary<string, object> b)
        {
            if (object.ReferenceEquals(a, b))
                return true;
            if (a == null || b == null)
                return false;
            foreach (var k in a)
            {
                if (!b.ContainsKey(k.Key))
                    return false;
                object v = b[k.Key];
                // Values are compared with Equals, so a boxed 1 (int) and a boxed 1.0f do not
                // match.
                if (v != null && !v.Equals(k.Value))
                    return false;
                if (v == null && k.Value != null)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// InstanceBase has to be a root node!
        /// </summary>
        /// <param name="ib"></param>
        /// <returns>returns null if there were not enough InstanceNodes to combine or an error occurred</returns>
        public static InstanceBase CombineGeometries(InstanceBase ib, bool generatealways, bool create_dummy_itemgeo)
        {
            //first, fill simp_geos with the needed information
            List<SimpleGeo> simp_geos = new List<SimpleGeo>();
            // World transforms start from identity because ib is treated as the root.
            FillSimpleGeo(ib, Matrix.Identity, simp_geos);
            return CombineGeometriesToInstanceBase(simp_geos, generatealways, create_dummy_itemgeo);
        }
        /// <summary>
        /// Wraps each combined piece in its own InstanceNode under a new root, named "merged0",
        /// "merged1" and so on. Returns null when combining was skipped.
        /// </summary>
        public static InstanceBase CombineGeometriesToInstanceBase(List<SimpleGeo> simple_geoms, bool generatealways, bool create_dummy_itemgeo)
        {
            var resgroup = CombineGeometries(simple_geoms, generatealways, create_dummy_itemgeo);
            if (resgroup == null)
                return null;
            InstanceBase ib = new InstanceBase();
            int nam = 0;
            foreach (var simp in resgroup)
            {
                InstanceNode geonode = new InstanceNode();
                geonode.geometry = simp.Geometry;
                geonode.transform = simp.Transform;
                geonode.Material.item_material = simp.Material;
                geonode.Name = "merged" + nam++;
                ib.Children.Add(geonode);
            }
            return ib;
        }


        /// <summary>
        /// simple_geoms are allowed to be destroyed
        /// </summary>
        /// <param name="simple_geoms"></param>
        /// <param name="generate_always"></param>
        /// <param name="create_dummy_itemgeo"></param>
        /// <returns></returns>
        public static List<SimpleGeo> CombineGeometries(List<SimpleGeo> simple_geoms, bool generate_always, bool create_dummy_itemgeo)
        {
            // The count is taken before the loop below empties the list, and the worthwhile check
            // uses it.
            int initial_count = simple_geoms.Count;

            List<SimpleGeo> resultlist = new List<SimpleGeo>();

            //next, parse the simp_geos to sublists that can be combined and seperate the list
            //so that there is only 1 material in the list
            List<List<SimpleGeo>> simple_geoms_sorted = new List<List<SimpleGeo>>();

            int num_totvertices = 0;
            int num_faces = 0;
            // Greedy grouping: the last entry is popped as the seed, then the rest are scanned
            // backwards for entries with an equal material and equal shader parameters. Scanning
            // backwards keeps the indices valid after RemoveAt(j).
            while (simple_geoms.Count > 0)
            {
                List<SimpleGeo> simp_combine = new List<SimpleGeo>();
                //Take the last geometry out of the list 
                SimpleGeo sg = simple_geoms[simple_geoms.Count - 1];
                simple_geoms.RemoveAt(simple_geoms.Count - 1);
                //only put geometries in the list with faces
                if (sg.Geometry != null && sg.Geometry.faces != null && sg.Geometry.faces.Length > 0)
                {
                    simp_combine.Add(sg);
                    // faces holds three indices per triangle, so 36 indices count as 12 triangles.
                    num_faces += sg.Geometry.faces.Length / 3;
                }
                //Initial vertex buffer size is the size of this geometry. 

                int vertexbuffersize = sg.Geometry.vertices.Length;

                // A geometry with a second texture-coordinate set is never merged and forms a
                // group of one.
                if (sg.Geometry.tex_vertices2 == null)
                {
                    // Adding stops once the group reaches 400000 vertices. The geometry added last
                    // can push the group past that limit.
                    for (int j = simple_geoms.Count - 1; j >= 0 && vertexbuffersize < 400000; j--)
                    {
                        //compare the material of this found geometry with the current one
                        SimpleGeo sgj = simple_geoms[j];
                        if (sgj.Geometry != null && sgj.Geometry.faces != null && sgj.Geometry.faces.Length > 0)
                        {
                            // The same reference (including both null) counts as the same
                            // material. Otherwise both must be non-null and equal under
                            // Tools3D.MaterialsEqual.
                            if (object.ReferenceEquals(sgj.Material, sg.Material) || (sg.Material != null && sgj.Material != null && Tools3D.MaterialsEqual(sg.Material, sgj.Material)))
                            {
                                if (Equals(sgj.ShaderParams, sg.ShaderParams))
                                {

                                    //if the material is the same, combine it
                                    simp_combine.Add(sgj);
                                    //and take it out of the list
                                    simple_geoms.RemoveAt(j);
                                    //count the vertices
                                    vertexbuffersize += sgj.Geometry.vertices.Length;
                                    num_faces += sgj.Geometry.faces.Length / 3;
                                }
                            }
                        }
                    }
                }
                // A seed without faces starts no group and does not appear in the result.
                if (simp_combine.Count > 0)
                    simple_geoms_sorted.Add(simp_combine);
                num_totvertices += vertexbuffersize;
            }

            // Combining must pay off. With 20 inputs in 10 groups and 60000 triangles, the bar is
            // 10+3+4=17 and 20 passes. With 600000 triangles the bar is 33, and null is returned.
            if (!generate_always)
            {

                // only if logical; this if should be updated with a configuration table for standardized
                // debug parameters (with standardized access methods)
                if (initial_count < simple_geoms_sorted.Count + 3 + (num_faces > 50000 ? 4 : 0) + (num_faces > 500000 ? 16 : 0))
                {
                    // not enough simple geos to combine anything
                    return null;
                }
            }
            //////////////////////Submit works to sub cpu cores

            List<SubWork> workgroups = new List<SubWork>();
            // The shared main control is cleared while the workers run, and the finally block
            // restores it even if an exception is thrown.
            System.Windows.Forms.Control cti = VConfig.Data.DB.main_control;
            VConfig.Data.DB.main_control = null;
            try
            {
                foreach (var simple_geoms_in_group_original in simple_geoms_sorted)
                {
                    /////exclude big geometries
                    //// we uses a lot of geometry that comes in very big groups - 
                    //////// this helps performance
                    for (int i = simple_geoms_in_group_original.Count - 1; i >= 0; i--)
                    {
                        // Groups of one and geometries over 180000 face indices (60000 triangles)
                        // are passed through unmerged as clones. The loop runs backwards so that
                        // RemoveAt keeps the indices valid.
                        if (simple_geoms_in_group_original.Count == 1 || simple_geoms_in_group_original[i].Geometry.faces.Length > 180000)
                        {
                            resultlist.Add(simple_geoms_in_group_original[i].Clone());

                            simple_geoms_in_group_original.RemoveAt(i);
                        }
                    }
                    if (simple_geoms_in_group_original.Count > 0)
                    {
                        SubWork sw = new SubWork();
                        sw.Group = simple_geoms_in_group_original;
                        sw.CreateDummyItemGeometry = create_dummy_itemgeo;
                        workgroups.Add(sw);
                        // Each remaining group is merged on a thread-pool thread. The workgroups
                        // list keeps submission order for the collection step below.
                        ThreadPool.QueueUserWorkItem(ProcessGroup, sw);
                    }
                }
                // The total is recounted from the merged meshes only, so pass-through clones are
                // not counted.
                num_totvertices = 0;
                //////Wait for all works to finish and get data from them
                foreach (SubWork sw in workgroups)
                {
                    // ProcessGroup sets the event only as its last step, so SG is complete once
                    // this wait returns.
                    sw.MRE.WaitOne();
                    resultlist.Add(sw.SG);
                    num_totvertices += sw.SG.Geometry.GetOrCreateGPUMesh().NumVertices;
                }
            }
            finally
            {
                VConfig.Data.DB.main_control = cti;
            }


            // Above 200000 merged vertices, a full collection frees the temporary meshes the
            // workers built.
            if (num_totvertices > 200000)
                System.GC.Collect();
            return resultlist;
        }


        /// <summary>
        /// creates a simple ItemGeometry with two extreme points in it. The faces must contain dummy triangles in order not to be culled by the mesh generator
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        private static ItemGeometry CreateDummyItemGeometry(Vector3 min, Vector3 max)
        {
            ItemGeometry ig = new ItemGeometry();
            ig.vertices = new Vector3[2];
            ig.vertices[0] = min;
            ig.vertices[1] = max;
            // One degenerate triangle refers to both points, so faces is not empty.
            ig.faces = new int[] { 0, 0, 1 };
            ig.DXReadyMesh = false;
            return ig;
        }

        /// <summary>
        /// Work item for one group: the input group, the merged output SG, and an event that is set
        /// when SG is ready.
        /// </summary>
        private class SubWork
        {
            public List<SimpleGeo> Group;
            public bool CreateDummyItemGeometry;
            public SimpleGeo SG;
            public ManualResetEvent MRE = new ManualResetEvent(false);
        }

        /// <summary>
        /// Merges a group in the local space of its first member. Each member is baked with its own
        /// transform times the inverse of the first one's, and the result keeps the first
        /// transform. Example: with the first member at (5,0,0) and another at (7,0,0), the second
        /// is baked at offset (2,0,0).
        /// </summary>
        private static void ProcessGroup(object stateInfo)
        {
            SubWork sw = stateInfo as SubWork;
            SimpleGeo sg_first = sw.Group[0];
            // Group is never empty here because only non-empty groups are queued. The first
            // transform must be invertible.
            Matrix upright = Matrix.Invert(sg_first.Transform);
            VConfig.Graphics3D.GeoTools.MeshBuilder mb = new VConfig.Graphics3D.GeoTools.MeshBuilder();
            foreach (SimpleGeo sg in sw.Group)
            {
                mb.AddCPUMesh(sg.Geometry.CreateCPUMesh(false, true), sg.Transform * upright);
            }
            sw.SG = new SimpleGeo();
            sw.SG.Material = sg_first.Material;
            sw.SG.Geometry = mb.ToItemGeometry();
            // Building the GPU mesh here keeps that work on the worker thread. The collecting loop
            // then finds it already built.
            sw.SG.Geometry.GetOrCreateGPUMesh();
            sw.SG.ShaderParams = sg_first.ShaderParams;
            sw.SG.Transform = sg_first.Transform;
            // This must stay the last step, because the waiting thread reads SG as soon as the
            // event is set.
            sw.MRE.Set();



        }





    }
}
