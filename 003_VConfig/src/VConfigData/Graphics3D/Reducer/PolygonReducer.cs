/*
 * Converts a MeshBuilder or QuadMesh into a Model, simplifies it by iterative pair contraction,
 * and converts the result back. Each public entry point builds a Model, calls the private Reduce,
 * then rebuilds an output mesh. Reduce wires an OccupancyPairSelector, a QuadricGeoErrorMetric and
 * a MaxContractionCostNumFacesCriteria into an IterativePairContractor, using the instance fields
 * set by the constructors. The height-map path can also add vertical "curtain" faces that hang
 * below the mesh's discontinuity edges.
 */
using Calbedex.Shared.Geometry3D;
using SlimDX;
using System;
using System.Collections.Generic;
using VConfig.Graphics3D.GeoTools;
using static VConfigData.DXUtils.CustomVertex;
using VConfigData.Graphics3D.GeoTools;
using VConfigData.Graphics3D.Reducer;

namespace VConfigData.Graphics3D.Reducer
{
    public class PolygonReducer
    {
        /// <summary>
        /// Given to the stop criteria as MaxFaces. While more faces than this remain, contraction
        /// goes on whatever the pair cost.
        /// </summary>
        private int target_num_faces;
        private float max_contraction_cost = -1;
        private bool subset_placement;
        private bool preserve_edges;
        private bool heightmapmode;
        /// <summary>
        /// Only the four-argument constructor sets this to true. The parameterless one leaves it
        /// false, so height-map reductions get SurfaceChangeWeight 1 and the others get 0.
        /// </summary>
        private bool single_mesh;

        /// <summary>
        /// Leaves every field at its default, apart from max_contraction_cost, which starts at -1.
        /// ReduceHeightMap sets the fields itself afterwards.
        /// </summary>
        private PolygonReducer()
        {
        }

        private PolygonReducer(int target_num_faces, float max_contraction_cost, bool subset_placement, bool preserve_edges)
        {
            this.target_num_faces = target_num_faces;
            this.preserve_edges = preserve_edges;
            this.subset_placement = subset_placement;
            this.heightmapmode = false;
            this.single_mesh = true;
            this.max_contraction_cost = max_contraction_cost;
        }

        /// <summary>
        /// Reduces a height-map mesh with edge preservation and height-map weighting turned on. If
        /// curtainlength is positive, the output also gets skirt faces along the boundary.
        /// </summary>
        public static MeshBuilder ReduceHeightMap(MeshBuilder src, int target_max_num_faces, float max_error, float curtainlength)
        {
            PolygonReducer p = new PolygonReducer();

            p.target_num_faces = target_max_num_faces;
            p.max_contraction_cost = max_error;
            p.preserve_edges = true;
            p.subset_placement = false;
            p.heightmapmode = true;
            Model model = new Model();
            p.AddMeshBuilder(model, src);
            // Meshes with two or fewer faces are not contracted. They are still rebuilt through
            // GetMesh, so they can still get curtains.
            if (src.Faces.Count > 2)
                p.Reduce(model);

            return p.GetMesh(model, curtainlength);
        }

        /* Reduce this mesh data into a simplified mesh. The MeshBuilder input
         * structure is modified by this method.
         * @param target_num_faces The target number of faces to simplify to. If
         *  target value is reached, or a constriction pair with a value higher
         *  than max_contraction_cost is found simplification stops.
         * @param max_contraction_cost Threshold value to stop simplification
         *  when pair contraction cost gets too high. The unit is surface error
         *  relative to current model size. A value of 1.0 means that resulting
         *  model has maximum error corresponding to the model dimension.
         *  A value of 0.01 can be used as a start value to mesh reduction.
         * @param subset_placement Subset placement minimize error by placing
         *  edge vertices to original model surface. True if subset placement,
         *  else small memory placement.
         * @param preserve_edges Preserve model edges as they appear.
         */
        public static MeshBuilder Reduce(MeshBuilder src, int target_num_faces, float max_contraction_cost, bool subset_placement, bool preserve_edges)
        {
            PolygonReducer p = new PolygonReducer(target_num_faces, max_contraction_cost, subset_placement, preserve_edges);
            Model model = new Model();
            p.AddMeshBuilder(model, src);
            p.Reduce(model);
            return p.GetMesh(model);
        }

        /// <summary>
        /// Works on a Model built from the QuadMesh. Quads are split into triangles, so the
        /// returned QuadMesh holds triangles only.
        /// </summary>
        public static QuadMesh Reduce(QuadMesh src, int target_num_faces, float max_contraction_cost, bool subset_placement, bool preserve_edges)
        {
            Model model = ToModel(src);
            PolygonReducer p = new PolygonReducer(target_num_faces, max_contraction_cost, subset_placement, preserve_edges);
            p.Reduce(model);
            return ToQuadMesh(model);
        }

        /* Perform the operation */

        private void Reduce(Model model)
        {
            /* Pair selector create all potetial edge contractions*/
            PairSelector pairSelector = new OccupancyPairSelector();

            // A negative threshold makes PairSelector.CreatePairs skip CreateNonEdges. Only real
            // mesh edges become contraction candidates, never pairs of unconnected vertices.
            pairSelector.SetNonEdgeThreshold(-0.02f); 

            QuadricGeoErrorMetric error = new QuadricGeoErrorMetric();

            error.SetMemoryless(false);
            // Subset placement is chosen when requested. Otherwise memoryless placement is used,
            // while the metric itself still keeps memory because of SetMemoryless(false) above.
            error.SetVertexPlacement(subset_placement ? VertexPlacement.SUBSET_PLACEMENT : VertexPlacement.MEMORYLESS_PLACEMENT);

            error.SurfaceChangeWeight = (this.single_mesh) ? 0 : 1; //if 0 then Surface change error is ignored.
            error.HeightMapMode = this.heightmapmode;
            // The weight works out to 30 when edges are preserved in height-map mode, 3 when edges
            // are preserved otherwise, and 0 when edges are not preserved.
            error.DiscontinuityWeight = (this.preserve_edges ? 3 : 0) * (this.heightmapmode ? 10 : 1); //larger values preserves edges better
            error.FaceNormalizing = 1f; //normalize for traingle face size

            /*Stop criteria */
            MaxContractionCostNumFacesCriteria stopCriteria = new MaxContractionCostNumFacesCriteria();
            stopCriteria.MaxFaces = target_num_faces;
            stopCriteria.MaxContractionCost = max_contraction_cost;
            // A height-map reduction keeps at least two faces, and other reductions keep at least
            // one.
            stopCriteria.MinFaces = (this.heightmapmode) ? 2 : 1;

            /* Contract mesh */
            IterativePairContractor contractor = new IterativePairContractor(error, pairSelector, stopCriteria);
            // The Model is changed in place. Callers then read its surviving vertices and
            // triangles.
            contractor.ContractModel(model);
        }

        /// <summary>
        /// Appends the mesh's vertices and triangles to the model. Face indices are local to this
        /// mesh, so they are shifted by the number of vertices the model already held.
        /// </summary>
        private void AddMeshBuilder(Model model, MeshBuilder mesh)
        {
            int vertexOffset = model.Vertices.Count; //If multi-added

            foreach (PositionNormalTextured v in mesh.Vertices)
            {
                model.AddVertex(new Vertex(v.Position.ToDouble3()));
            }

            foreach (MeshBuilder.Face f in mesh.Faces)
            {
                // A face that repeats a vertex index would be a zero-area triangle, so it is
                // dropped and never reaches the model.
                if (f.a == f.b || f.a == f.c || f.b == f.c) continue; //Triangle area 0
                Triangle triangle = new Triangle(model.Vertices[vertexOffset + f.a], model.Vertices[vertexOffset + f.b], model.Vertices[vertexOffset + f.c], 0);
                model.AddTriangle(triangle);
            }

        }

        /// <summary>
        /// Rebuilds a MeshBuilder from the model, with vertex indices following model.Vertices
        /// order. If curtainlength is positive, it also appends downward copies of the boundary
        /// vertices and two faces per discontinuity edge.
        /// </summary>
        private MeshBuilder GetMesh(Model model, float curtainlength = 0)
        {
            MeshBuilder builder = new MeshBuilder();

            Dictionary<Vertex, int> vertextoindex = new Dictionary<Vertex, int>();
            HashSet<Edge> boundaryedges = new HashSet<Edge>();

            //Vertices
            for (int i = 0; i < model.Vertices.Count; i++)
            {
                // Normals are written as zero here. No normals are computed in this method.
                builder.Vertices.Add(new PositionNormalTextured(model.Vertices[i].Coordinate.ToVector3(), Vector3.Zero));
                vertextoindex.Add(model.Vertices[i], i);

                // Boundary edges are gathered only when a curtain is wanted, and only from
                // vertices flagged with BoundaryEdges. The HashSet stops an edge reached from both
                // of its ends from being added twice.
                if (curtainlength > 0 && model.Vertices[i].BoundaryEdges)
                {
                    foreach (Pair p in model.Vertices[i].Pairs)
                    {
                        if (p is Edge)
                        {
                            Edge e = p as Edge;
                            double diff;
                            Edge.EdgeType et = e.GetEdgeType(out diff);
                            if (et == Edge.EdgeType.DISCONTINUITY && !boundaryedges.Contains(e))
                                boundaryedges.Add(e);
                        }
                    }
                }
            }

            //Faces
            foreach (Triangle t in model.Triangles)
            {
                int a;
                int b;
                int c;
                // A face is emitted only if all three of its vertices were indexed above.
                // Otherwise the triangle is silently dropped.
                if (vertextoindex.TryGetValue(t.GetVertexA(), out a) && vertextoindex.TryGetValue(t.GetVertexB(), out b) && vertextoindex.TryGetValue(t.GetVertexC(), out c))
                {
                    builder.Faces.Add(new MeshBuilder.Face(a, b, c));
                }
            }

            if (curtainlength > 0)
            {
                // Maps each boundary vertex to the index of its lowered copy. A vertex shared by
                // two boundary edges gets one copy, so adjacent curtain strips share vertices.
                Dictionary<Vertex, int> createdcopies = new Dictionary<Vertex, int>();

                foreach (Edge e in boundaryedges)
                {
                    int i1;
                    int i2;
                    // Edges whose endpoints are not in the index are skipped, so they get no
                    // curtain.
                    if (vertextoindex.TryGetValue(e.Vertex1, out i1) && vertextoindex.TryGetValue(e.Vertex2, out i2))
                    {
                        // Create copy 2 of vertices with curtain 
                        int i1copy2;
                        int i2copy2;
                        if (!createdcopies.TryGetValue(e.Vertex1, out i1copy2))
                        {
                            // The copy sits curtainlength below the original on the Y axis.
                            createdcopies[e.Vertex1] = i1copy2 = builder.Vertices.Count;
                            builder.Vertices.Add(new PositionNormalTextured(e.Vertex1.Coordinate.ToVector3() - new Vector3(0, curtainlength, 0), Vector3.Zero));
                        }
                        if (!createdcopies.TryGetValue(e.Vertex2, out i2copy2))
                        {
                            createdcopies[e.Vertex2] = i2copy2 = builder.Vertices.Count;
                            builder.Vertices.Add(new PositionNormalTextured(e.Vertex2.Coordinate.ToVector3() - new Vector3(0, curtainlength, 0), Vector3.Zero));
                        }

                        //Find direction of face
                        bool sameDirection = false;
                        // sameDirection becomes true if any non-degenerate triangle on the edge
                        // fails Triangle.SameDirection(e). Degenerate triangles are ignored.
                        foreach (Triangle t in e.Triangles)
                        {
                            if (!t.IsDegenerated())
                            {
                                if (!t.SameDirection(e))
                                {
                                    sameDirection = true;
                                }
                            }
                        }

                        // Swapping flips the winding of both curtain faces. For example, with
                        // i1=5, i2=6 and copies 10 and 11, the faces (5,10,6) and (10,11,6) become
                        // (5,6,10) and (6,11,10).
                        if (sameDirection)
                        {
                            int temp = i2;
                            i2 = i1copy2;
                            i1copy2 = temp;
                        }

                        // Create curtain
                        builder.Faces.Add(new MeshBuilder.Face(i1, i1copy2, i2));
                        builder.Faces.Add(new MeshBuilder.Face(i1copy2, i2copy2, i2));
                    }
                }

            }

            builder.SetDirty();

            return builder;
        }

        /// <summary>
        /// Copies positions into new Vertex objects in the same order, so QuadMesh face indices map
        /// straight onto model.Vertices.
        /// </summary>
        private static Model ToModel(QuadMesh mesh)
        {
            Model model = new Model();

            foreach (Double3 v in mesh.VertexPositions)
            {
                model.AddVertex(new Vertex(v));
            }

            foreach (QuadMesh.Face f in mesh.Faces)
            {
                model.AddTriangle(new Triangle(model.Vertices[f.A], model.Vertices[f.B], model.Vertices[f.C], 0));
                // A quad A,B,C,D is split along the C–A diagonal into triangles (A,B,C) and
                // (C,D,A).
                if (f.IsQuad())
                {
                    model.AddTriangle(new Triangle(model.Vertices[f.C], model.Vertices[f.D], model.Vertices[f.A], 0));
                }
            }

            return model;
        }

        /// <summary>
        /// Writes every model vertex in order, then one triangle face per model triangle. Triangles
        /// that reference a vertex outside model.Vertices are left out.
        /// </summary>
        private static QuadMesh ToQuadMesh(Model model)
        {
            Dictionary<Vertex, int> vertextoindex = new Dictionary<Vertex, int>();

            //Index
            for (int i = 0; i < model.Vertices.Count; i++)
            {
                vertextoindex.Add(model.Vertices[i], i);
            }

            QuadMesh quadmesh = new QuadMesh(model.Vertices.Count, model.Triangles.Count);

            //Build in optimized format
            foreach (Vertex v in model.Vertices)
                quadmesh.AddVertex(v.Coordinate);

            //Connect to the Primitives as Meshstructure is delivered
            foreach (Triangle t in model.Triangles)
            {
                int a;
                int b;
                int c;
                if (vertextoindex.TryGetValue(t.GetVertexA(), out a) && vertextoindex.TryGetValue(t.GetVertexB(), out b) && vertextoindex.TryGetValue(t.GetVertexC(), out c))
                {
                    quadmesh.AddFace(a, b, c);
                }
            }

            return quadmesh;
        }
    }
}
