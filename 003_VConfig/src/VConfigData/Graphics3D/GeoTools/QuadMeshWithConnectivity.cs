/*
 * Keeps a quad and triangle mesh together with lookup tables that are built up as vertices and
 * faces are added: position to vertex index, edge to faces, vertex to faces, vertex to neighbour
 * vertices, and per-face edge and neighbour sets. Faces enter only through AddFace, which fills
 * these tables according to the connectivity and face adjacency options fixed at construction. The
 * constructors and AddMesh pass every vertex through AddVertex first, so that the incoming face
 * indices can be remapped. Queries then walk the tables: boundary and closedness checks read the
 * edge map and the vertex graph, while flood fills over face neighbours split components or flip
 * faces into one winding. OrderFacesInStrips rebuilds the faces as triangle strips grouped by a
 * per-face tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calbedex.Shared.Geometry3D;
using Calbedex.Shared.Features.Geometry3D;

namespace VConfigData.Graphics3D.GeoTools
{
    public class QuadMeshWithConnectivity
    {
        /// <summary>
        /// Face indices in this mesh are the keys of FaceAdjacency, and several methods fetch a
        /// face by that index with Faces.ElementAt, so faces must be appended only through AddFace.
        /// </summary>
        public readonly QuadMesh Geometry = new QuadMesh();
        /// <summary>
        /// Filled only when duplicated vertices are disallowed. Lookup is by Double3 key, so two
        /// positions merge only when that type's equality and hash treat them as equal.
        /// </summary>
        Dictionary<Calbedex.Shared.Geometry3D.Double3, int> VertexToVertexID = new Dictionary<Calbedex.Shared.Geometry3D.Double3, int>();
        /// <summary>
        /// Every added face registers each of its edges here. An edge with a single face counts as
        /// boundary in HasBoundary and ComputeOpenClosedEdgeSets.
        /// </summary>
        Dictionary<QuadMesh.Edge, HashSet<int>> EdgeToFaces = new Dictionary<QuadMesh.Edge, HashSet<int>>();
        /// <summary>
        /// Filled only under ViaVertices adjacency. AddVertex creates the per-vertex sets, so in
        /// that mode AddFace needs every face vertex to have come through AddVertex.
        /// </summary>
        Dictionary<int, HashSet<int>> VertexToFaces = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Holds one entry per face index, created in AddFace. AlignFaceToReference rewrites the
        /// AdjacentEdges of a face when it flips that face.
        /// </summary>
        Dictionary<int, FaceAdjacencyInformation> FaceAdjacency = new Dictionary<int, FaceAdjacencyInformation>();
        /// <summary>
        /// Filled only under Full connectivity and kept undirected, since each edge inserts both
        /// directions. FindAdjacentEdges reads it, and so does IsPrincipallyClosed through that
        /// method.
        /// </summary>
        Dictionary<int, HashSet<int>> VertexToVertex = new Dictionary<int, HashSet<int>>();

        public enum Connectivity
        {
            Full,
            OnlyFaceToFace
        }
        public enum FaceAdjacencyDefinition
        {
            ViaEdges,
            ViaVertices
        }

        /// <summary>
        /// Used only in OnLine, where it multiplies the squared off-line distance before the
        /// tolerance test, so a larger scale makes the collinearity test stricter.
        /// </summary>
        double Scale;
        Connectivity ComputedAdjacencyInformation;
        FaceAdjacencyDefinition ComputedFaceAdjacency;
        bool AllowDuplicatedVertices;
        bool AllowDegenerateFaces;

        /// <summary>
        /// Null means not yet computed. AddFace resets it, so the closedness check reruns after the
        /// mesh grows.
        /// </summary>
        bool? _isPrincipallyClosed = null;
        public bool IsPrincipallyClosed
        {
            get
            {
                // The closedness computation walks VertexToVertex, which is only filled under Full
                // connectivity.
                if (ComputedAdjacencyInformation != Connectivity.Full)
                {
                    throw new InvalidOperationException("QuadMeshConnectivity does not have vertex to vertex adjacency computed.");
                }
                if (!_isPrincipallyClosed.HasValue)
                {
                    _isPrincipallyClosed = ComputeOpenClosedEdgeSets();
                }
                return _isPrincipallyClosed.Value;
            }
        }

        /// <summary>
        /// An empty mesh has no edges and so reports no boundary.
        /// </summary>
        public bool HasBoundary()
        {
            foreach (var edge in EdgeToFaces)
            {
                if (edge.Value.Count < 2)
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// OnLine compares this value squared, 2.5e-7, against the squared distance after scaling.
        /// </summary>
        readonly double OnLineTolerance = 5e-4;


        public QuadMeshWithConnectivity(Connectivity connectivity, FaceAdjacencyDefinition faceAdjacencyDefinition, bool allowDuplicatedVertices, bool allowDegenerateFaces)
        {
            Scale = 1d;
            ComputedAdjacencyInformation = connectivity;
            ComputedFaceAdjacency = faceAdjacencyDefinition;
            AllowDuplicatedVertices = allowDuplicatedVertices;
            AllowDegenerateFaces = allowDegenerateFaces;
        }

        /// <summary>
        /// The enum and bool fields keep their default values here: Full connectivity, ViaEdges
        /// adjacency, equal positions merged and degenerate faces dropped. An empty input returns
        /// early with the same settings.
        /// </summary>
        public QuadMeshWithConnectivity(QuadMesh geometry, double scale = 1d)
        {
            Scale = scale;

            if (geometry.VertexCount == 0) { return; }

            // Maps each input vertex index to its index here. Merged duplicates make several input
            // indices share one entry.
            int[] vertexMap = new int[geometry.VertexCount];
            int i = 0;
            foreach (var vertex in geometry.VertexPositions)
            {
                vertexMap[i] = AddVertex(vertex);
                i++;
            }

            foreach (var face in geometry.Faces)
            {
                // Triangles are rebuilt with three indices so that D is not read through
                // vertexMap.
                var faceNew = face.IsQuad() ? new QuadMesh.Face(vertexMap[face.A], vertexMap[face.B], vertexMap[face.C], vertexMap[face.D]) :
                                        new QuadMesh.Face(vertexMap[face.A], vertexMap[face.B], vertexMap[face.C]);
                AddFace(faceNew);

            }
        }

        private void UpdateEdgeToFaces(QuadMesh.Edge edge, int fID)
        {
            if (!EdgeToFaces.ContainsKey(edge))
            {
                EdgeToFaces.Add(edge, new HashSet<int>() { fID });
            }
            else
            {
                EdgeToFaces[edge].Add(fID);
            }
        }

        /// <summary>
        /// Records the pair in both directions, creating a neighbour set on first sight of either
        /// vertex.
        /// </summary>
        private void InsertInVertexToVertex(int vertex1, int vertex2)
        {
            if (!VertexToVertex.ContainsKey(vertex1))
            {
                VertexToVertex.Add(vertex1, new HashSet<int>() { vertex2 });
            }
            else
            {
                VertexToVertex[vertex1].Add(vertex2);
            }

            if (!VertexToVertex.ContainsKey(vertex2))
            {
                VertexToVertex.Add(vertex2, new HashSet<int>() { vertex1 });
            }
            else
            {
                VertexToVertex[vertex2].Add(vertex1);
            }
        }

        public int AddVertex(Double3 position)
        {
            // This starting value is always replaced, either by the new index or by the out value
            // of TryGetValue.
            var vID = Geometry.VertexCount - 1;

            // In this mode every call appends a new vertex, even for a position already present,
            // and the position lookup is left unfilled.
            if (AllowDuplicatedVertices)
            {
                Geometry.AddVertex(position);
                if (ComputedAdjacencyInformation == Connectivity.Full)
                {
                    VertexToVertex.Add(Geometry.VertexCount - 1, new HashSet<int>());
                }
                if (ComputedFaceAdjacency == FaceAdjacencyDefinition.ViaVertices)
                {
                    VertexToFaces.Add(Geometry.VertexCount - 1, new HashSet<int>());
                }
                vID = Geometry.VertexCount - 1;
            }
            else if (!VertexToVertexID.TryGetValue(position, out vID))
            {
                // First occurrence of a position: it is appended, given empty neighbour sets where
                // the options need them, and registered so that later equal positions reuse this
                // index.
                Geometry.AddVertex(position);
                if (ComputedAdjacencyInformation == Connectivity.Full)
                {
                    VertexToVertex.Add(Geometry.VertexCount - 1, new HashSet<int>());
                }
                if (ComputedFaceAdjacency == FaceAdjacencyDefinition.ViaVertices)
                {
                    VertexToFaces.Add(Geometry.VertexCount - 1, new HashSet<int>());
                }
                vID = Geometry.VertexCount - 1;
                VertexToVertexID.Add(position, vID);
            }
            return vID;
        }

        public void AddFace(QuadMesh.Face face)
        {
            // Unless degenerate faces are allowed, GetNonDegeneratePart either reduces the face or
            // yields no value, in which case nothing is added and no index is used.
            QuadMesh.Face? possibleFace = AllowDegenerateFaces ? new QuadMesh.Face?(face) : Geometry.GetNonDegeneratePart(face);
            if (!possibleFace.HasValue)
            {
                return;
            }
            var faceNonDegerate = possibleFace.Value;
            Geometry.AddFace(faceNonDegerate.A, faceNonDegerate.B, faceNonDegerate.C, faceNonDegerate.D);
            // The new face index is the last slot, because Geometry.AddFace appends.
            int fID = Geometry.FaceCount - 1;
            FaceAdjacency.Add(fID, new FaceAdjacencyInformation());
            foreach (var edge in faceNonDegerate.GetEdges())
            {
                UpdateEdgeToFaces(edge, fID);
                FaceAdjacency[fID].AdjacentEdges.Add(edge);

                if (ComputedAdjacencyInformation == Connectivity.Full)
                {
                    InsertInVertexToVertex(edge.V1, edge.V2);
                }

                if (ComputedFaceAdjacency == FaceAdjacencyDefinition.ViaEdges)
                {
                    // This set already contains fID, because UpdateEdgeToFaces ran first. The
                    // self-link created in the loop is removed just after it.
                    var otherFaceIDs = EdgeToFaces[edge];
                    foreach (var otherFaceID in otherFaceIDs)
                    {
                        FaceAdjacency[otherFaceID].AdjacentFaces.Add(fID);
                        FaceAdjacency[fID].AdjacentFaces.Add(otherFaceID);
                    }
                    FaceAdjacency[fID].AdjacentFaces.Remove(fID);
                }
            }
            // Every vertex is registered before linking, so each face touching any of the corners
            // becomes a neighbour. For example, a face that shares only one corner with this one
            // is still linked.
            if (ComputedFaceAdjacency == FaceAdjacencyDefinition.ViaVertices)
            {
                var vertices = faceNonDegerate.GetVertices();
                foreach (var vertex in vertices)
                {
                    VertexToFaces[vertex].Add(fID);
                }
                foreach (var vertex in vertices)
                {
                    var otherFaceIDs = VertexToFaces[vertex];
                    foreach (var otherFaceID in otherFaceIDs)
                    {
                        FaceAdjacency[otherFaceID].AdjacentFaces.Add(fID);
                        FaceAdjacency[fID].AdjacentFaces.Add(otherFaceID);
                    }
                    FaceAdjacency[fID].AdjacentFaces.Remove(fID);
                }
            }
            // The adjacency changed, so the cached closedness result no longer holds.
            _isPrincipallyClosed = null;
        }

        /// <summary>
        /// Copies another mesh's vertices through AddVertex, which merges equal positions unless
        /// duplicates are allowed, then adds its faces with remapped indices, so they enter every
        /// table just as local faces do.
        /// </summary>
        public void AddMesh(QuadMeshWithConnectivity quadMeshWithConnectivity)
        {
            int nVertices = Geometry.VertexCount;
            int[] vertexMap = new int[quadMeshWithConnectivity.Geometry.VertexCount];
            int i = 0;
            foreach (var vertex in quadMeshWithConnectivity.Geometry.VertexPositions)
            {
                vertexMap[i] = AddVertex(vertex);
                i++;
            }

            foreach (var face in quadMeshWithConnectivity.Geometry.Faces)
            {
                var faceNew = face.IsQuad() ? new QuadMesh.Face(vertexMap[face.A], vertexMap[face.B], vertexMap[face.C], vertexMap[face.D]) :
                                        new QuadMesh.Face(vertexMap[face.A], vertexMap[face.B], vertexMap[face.C]);
                AddFace(faceNew);

            }
        }

        /// <summary>
        /// Squared perpendicular distance from the point to the infinite line, |v|² − (v·w)²/|w|²,
        /// scaled by Scale². For example, with the line (0,0,0)–(1,0,0) and the point
        /// (0.5,0.0001,0): 0.25+1e-8 − 0.25 = 1e-8 &lt; 2.5e-7, so it is on the line. With Scale 10
        /// the value is 1e-6, so it is not.
        /// </summary>
        private bool OnLine(Double3 point, Double3 linePoint1, Double3 linePoint2)
        {
            if (point == linePoint1 || point == linePoint2) { return true; }
            // A zero-length line has no direction, and here the point already differs from both
            // ends.
            if (linePoint1 == linePoint2) { return false; }

            var v = point - linePoint1;
            var w = linePoint2 - linePoint1;
            var c1 = v.Dot(w);
            var c2 = w.LengthSq();
            var b = System.Math.Pow(c1, 2) / c2;
            var h2 = v.LengthSq();
            var h2Minus_b = h2 - b;
            var hSq = h2Minus_b * System.Math.Pow(Scale, 2);

            return hSq < System.Math.Pow(OnLineTolerance, 2);
        }

        private bool OnLineSegment(Double3 point, Double3 linePoint1, Double3 linePoint2)
        {
            if (point == linePoint1 || point == linePoint2) { return true; }
            if (linePoint1 == linePoint2) { return false; }

            var v = point - linePoint1;
            var w = linePoint2 - linePoint1;
            var u = point - linePoint2;
            if (v.Dot(w) < 0 || u.Dot(-w) < 0) { return false; } // Check if the point is on the extended line rather than on the segment.

            // Here the projection lies between the ends, so only the perpendicular distance
            // remains to be tested.
            return OnLine(point, linePoint1, linePoint2);
        }

        /// <summary>
        /// Depth-first walk over the vertex graph from edge.V1, following only neighbours whose
        /// positions lie on the infinite line through the edge. It gathers the chain of collinear
        /// edges, excluding the edge itself, and an edge is added from each end it is reached from.
        /// </summary>
        private HashSet<QuadMesh.Edge> FindAdjacentEdges(QuadMesh.Edge edge)
        {
            var startPoint = Geometry.VertexPositionAt(edge.V1);
            var endPoint = Geometry.VertexPositionAt(edge.V2);
            var lineLength = startPoint.Dist(endPoint);
            HashSet<QuadMesh.Edge> discoveredEdges = new HashSet<QuadMesh.Edge>();
            HashSet<int> verticesProcessed = new HashSet<int>();
            Stack<int> vertexToProcess = new Stack<int>();
            vertexToProcess.Push(edge.V1);
            while (vertexToProcess.Count() > 0)
            {
                var currentVertexToProcess = vertexToProcess.Pop();
                verticesProcessed.Add(currentVertexToProcess);
                var adjacentVertices = new HashSet<int>(VertexToVertex[currentVertexToProcess]);
                // Keeps a neighbour only if it is on the line and the step is not the query edge,
                // in either direction. This stops the walk from using the edge it is trying to
                // match.
                adjacentVertices.RemoveWhere(id => {
                    if (OnLine(Geometry.VertexPositionAt(id), startPoint, endPoint))
                    {
                        if ((currentVertexToProcess != edge.V1 || id != edge.V2) && (currentVertexToProcess != edge.V2 || id != edge.V1))
                        {
                            return false;
                        }
                    }
                    return true;
                });

                foreach (var vertexToAdd in adjacentVertices)
                {
                    discoveredEdges.Add(new QuadMesh.Edge(currentVertexToProcess, vertexToAdd));
                    // Only vertices already popped are skipped, so one vertex may be pushed twice.
                    // A second visit only re-adds the same edges to the sets.
                    if(!verticesProcessed.Contains(vertexToAdd))
                    {
                        vertexToProcess.Push(vertexToAdd);
                    }
                }
            }

             return discoveredEdges;
        }

        /// <summary>
        /// True when both ends of edge lie within refEdge's segment, up to the OnLine tolerance.
        /// </summary>
        private bool OnEdge(QuadMesh.Edge refEdge, QuadMesh.Edge edge)
        {
            var refEdgeStart = Geometry.VertexPositionAt(refEdge.V1);
            var refEdgeEnd = Geometry.VertexPositionAt(refEdge.V2);
            return OnLineSegment(Geometry.VertexPositionAt(edge.V1), refEdgeStart, refEdgeEnd) && OnLineSegment(Geometry.VertexPositionAt(edge.V2), refEdgeStart, refEdgeEnd);
        }

        /// <summary>
        /// Treats a boundary edge as covered when other collinear edges lie along it. For example,
        /// if one face has edge P→R and other faces have P→Q and Q→R on the same line, the walk
        /// from P yields P→Q, Q→P, Q→R and R→Q, all inside P→R, so they are covered. An edge ending
        /// at R meets the end point, so P→R is covered too.
        /// </summary>
        private bool ComputeOpenClosedEdgeSets()
        {
            HashSet<QuadMesh.Edge> boundaryEdges = new HashSet<QuadMesh.Edge>();
            HashSet<QuadMesh.Edge> allEdges = new HashSet<QuadMesh.Edge>();

            foreach (var edge in EdgeToFaces)
            {
                if (edge.Value.Count < 2)
                {
                    var boundaryEdge = edge.Key;
                    boundaryEdges.Add(boundaryEdge);
                    // A boundary edge has exactly one face, because a set is created holding its
                    // first face.
                    var faceId = edge.Value.First();
                    var edgesOnFace = Geometry.Faces.ElementAt(faceId).GetEdges();
                    var edgesInLine1 = FindAdjacentEdges(boundaryEdge);
                    // Edges of the boundary edge's own face are excluded so that the face cannot
                    // cover itself.
                    allEdges.UnionWith(edgesInLine1.Where(e => OnEdge(boundaryEdge, e) && !edgesOnFace.Contains(e)));
                    var oppositeEdge = new QuadMesh.Edge(boundaryEdge.V2, boundaryEdge.V1);
                    var edgesInLine2 = FindAdjacentEdges(oppositeEdge);
                    allEdges.UnionWith(edgesInLine2.Where(e => OnEdge(oppositeEdge, e) && !edgesOnFace.Contains(e)));
                    var startPoint = Geometry.VertexPositionAt(boundaryEdge.V1);
                    var endPoint = Geometry.VertexPositionAt(boundaryEdge.V2);
                    // True when the point lies past linePoint2 in the direction from linePoint1,
                    // or on it. This is the case when a collinear edge reaches or passes that end
                    // of the boundary edge.
                    Func<Double3, Double3, Double3, bool> overlapsEnd = (point, linePoint1, linePoint2) => { return 0 < (point - linePoint2).Dot(linePoint2 - linePoint1) || point == linePoint2; };
                    if (edgesInLine1.Any(e => overlapsEnd(Geometry.VertexPositionAt(e.V2), startPoint, endPoint) && !edgesOnFace.Contains(e)) ||
                        edgesInLine2.Any(e => overlapsEnd(Geometry.VertexPositionAt(e.V2), endPoint, startPoint) && !edgesOnFace.Contains(e)))
                    {
                        allEdges.Add(boundaryEdge);
                    }
                }
            }
            // With no boundary edges both sets are empty and the result is true.
            return allEdges.IsSupersetOf(boundaryEdges);
        }

        /// <summary>
        /// Flood fill over AdjacentFaces, so components follow the adjacency mode chosen at
        /// construction. Each face lands in exactly one set, because it is removed from choices
        /// when it is first reached.
        /// </summary>
        private List<HashSet<int>> SplitFacesInConnectedComponents()
        {

            HashSet<int> choices = new HashSet<int>(Enumerable.Range(0, Geometry.FaceCount));
            Stack<int> neighbours = new Stack<int>();
            List<HashSet<int>> connectedComponents = new List<HashSet<int>>();
            while (choices.Count != 0)
            {
                var item = choices.First();
                choices.Remove(item);
                neighbours.Push(item);
                var component = new HashSet<int>() { item };
                while (neighbours.Count != 0)
                {
                    var childInStack = neighbours.Pop();
                    var adjacents = FaceAdjacency[childInStack].AdjacentFaces;
                    foreach (var adjacent in adjacents)
                    {
                        if (choices.Contains(adjacent))
                        {
                            component.Add(adjacent);
                            choices.Remove(adjacent);
                            neighbours.Push(adjacent);
                        }
                    }
                }
                connectedComponents.Add(component);
            }

            return connectedComponents;
        }

        /// <summary>
        /// Rotates both triangles, keeping their winding, so that face1's vertex off the first
        /// shared edge moves to A and face2's off vertex moves to C. For example, (0,1,2) and
        /// (2,1,3) share {1,2} and stay as they are: the shared edge is B,C of face1 and A,B of
        /// face2. Faces that share no edge are left unchanged.
        /// </summary>
        private static void MatchEdges(ref QuadMesh.Face face1, ref QuadMesh.Face face2) //(face1, face2) : input and match the final state
        {
            var intersectingEdges = face1.GetEdges().Intersect(face2.GetEdges());
            if (intersectingEdges.Count() != 0)
            {
                var intersectingEdge = intersectingEdges.First();
                if (face1.B != intersectingEdge.V1 && face1.B != intersectingEdge.V2)
                {
                    face1 = new QuadMesh.Face(face1.B, face1.C, face1.A);
                }
                else if (face1.C != intersectingEdge.V1 && face1.C != intersectingEdge.V2)
                {
                    face1 = new QuadMesh.Face(face1.C, face1.A, face1.B);
                }
                if (face2.B != intersectingEdge.V1 && face2.B != intersectingEdge.V2)
                {
                    face2 = new QuadMesh.Face(face2.C, face2.A, face2.B);
                }
                else if (face2.A != intersectingEdge.V1 && face2.A != intersectingEdge.V2)
                {
                    face2 = new QuadMesh.Face(face2.B, face2.C, face2.A);
                }
            }
        }

        /// <summary>
        /// ComponentId stays -1 until JoinStrips assigns the strip's group index.
        /// </summary>
        private class Strip
        {
            public List<KeyValuePair<int, QuadMesh.Face>> Faces = new List<KeyValuePair<int, QuadMesh.Face>>();
            public int ComponentId = -1;
        }

        private class FaceAdjacencyInformation
        {
            public HashSet<QuadMesh.Edge> AdjacentEdges = new HashSet<QuadMesh.Edge>();
            public HashSet<int> AdjacentFaces = new HashSet<int>();
        }

        /// <summary>
        /// Only A, B and C are read, so a quad enters the strip as that one triangle. The caller
        /// has already removed seed from faceIDsNotSeen, and this method removes secondSeed.
        /// </summary>
        private Strip InitializeStrip(int seed, int secondSeed, HashSet<int> faceIDsNotSeen, HashSet<int> vertexIDsSeen)
        {
            var firstFace = new QuadMesh.Face(Geometry.Faces.ElementAt(seed).A, Geometry.Faces.ElementAt(seed).B, Geometry.Faces.ElementAt(seed).C);
            var secondFace = new QuadMesh.Face(Geometry.Faces.ElementAt(secondSeed).A, Geometry.Faces.ElementAt(secondSeed).B, Geometry.Faces.ElementAt(secondSeed).C);

            // Ensuring the two faces have the same orientation
            MatchEdges(ref firstFace, ref secondFace);
            Strip strip = new Strip
            {
                Faces = new List<KeyValuePair<int, QuadMesh.Face>>() {
                    new KeyValuePair<int, QuadMesh.Face>(seed, firstFace),
                    new KeyValuePair<int, QuadMesh.Face>(secondSeed, secondFace)
                }
            };
            faceIDsNotSeen.Remove(secondSeed);
            vertexIDsSeen.UnionWith(new HashSet<int>() { secondFace.A, secondFace.B, secondFace.C });
            return strip;
        }

        /// <summary>
        /// With untouched set, faces using vertices already placed by earlier strips are avoided,
        /// and vertexIDsSeen is shared across the strips of one group. A seed with no usable
        /// neighbour becomes a strip of one face.
        /// </summary>
        private Strip GrowTriangleStrip(int seed, bool untouched, HashSet<int> faceIDsNotSeen, HashSet<int> vertexIDsSeen)
        {
            var firstFace = new QuadMesh.Face(Geometry.Faces.ElementAt(seed).A, Geometry.Faces.ElementAt(seed).B, Geometry.Faces.ElementAt(seed).C);

            Func<QuadMesh.Face, bool> isSeen = face => vertexIDsSeen.Contains(face.A) || vertexIDsSeen.Contains(face.B) || vertexIDsSeen.Contains(face.C);
            Func<QuadMesh.Face, bool> allSeen = face => vertexIDsSeen.Contains(face.A) && vertexIDsSeen.Contains(face.B) && vertexIDsSeen.Contains(face.C);
            Func<int, bool> shareEdge = faceID => Geometry.Faces.ElementAt(faceID).GetEdges().Intersect(firstFace.GetEdges()).Count() != 0;

            // A neighbour must still be unassigned and must share an edge with the seed. ViaEdges
            // adjacency already guarantees the shared edge, so shareEdge is only evaluated in
            // ViaVertices mode.
            var connectedFaceIDs = new HashSet<int>(FaceAdjacency[seed].AdjacentFaces.Where(fc => faceIDsNotSeen.Contains(fc)
                                                                                                && !(untouched && isSeen(Geometry.Faces.ElementAt(fc)))
                                                                                                && (ComputedFaceAdjacency == FaceAdjacencyDefinition.ViaEdges || shareEdge(fc))));


            if (connectedFaceIDs.Count() == 0 || (untouched && isSeen(firstFace)))
            {
                vertexIDsSeen.UnionWith(new HashSet<int>() { firstFace.A, firstFace.B, firstFace.C });
                return new Strip { Faces = new List<KeyValuePair<int, QuadMesh.Face>> { new KeyValuePair<int, QuadMesh.Face>(seed, firstFace) } };
            }
            else
            {
                vertexIDsSeen.UnionWith(new HashSet<int>() { firstFace.A, firstFace.B, firstFace.C });
                int secondSeed = connectedFaceIDs.First(); // Could random pick to reduce number of "knots"
                QuadMesh.Face secondFace = new QuadMesh.Face(Geometry.Faces.ElementAt(secondSeed).A, Geometry.Faces.ElementAt(secondSeed).B, Geometry.Faces.ElementAt(secondSeed).C);
                var strip = InitializeStrip(seed, secondSeed, faceIDsNotSeen, vertexIDsSeen);

                connectedFaceIDs = FaceAdjacency[secondSeed].AdjacentFaces;
                var lastEdge = new QuadMesh.Edge(Geometry.Faces.ElementAt(secondSeed).B, Geometry.Faces.ElementAt(secondSeed).C);
                // When extending, a face is refused only if all of its vertices are already seen,
                // which is looser than the any-vertex test used for the first neighbour.
                var adjacentFaceIDs = new HashSet<int>(connectedFaceIDs.Where(a => FaceAdjacency[a].AdjacentEdges.Contains(lastEdge) && faceIDsNotSeen.Contains(a) && !(untouched && allSeen(Geometry.Faces.ElementAt(a)))));

                // Each pass removes the accepted face from faceIDsNotSeen, and candidates must be
                // in that set, so the loop ends after at most one pass per face in the group.
                while (adjacentFaceIDs.Count() != 0)
                {
                    seed = adjacentFaceIDs.First();// Could random pick to reduce number of "knots" 
                    faceIDsNotSeen.Remove(seed);
                    firstFace = new QuadMesh.Face(Geometry.Faces.ElementAt(seed).A, Geometry.Faces.ElementAt(seed).B, Geometry.Faces.ElementAt(seed).C);
                    MatchEdges(ref secondFace, ref firstFace);
                    strip.Faces.Add(new KeyValuePair<int, QuadMesh.Face>(seed, firstFace));
                    vertexIDsSeen.UnionWith(new HashSet<int>() { firstFace.A, firstFace.B, firstFace.C });
                    connectedFaceIDs = FaceAdjacency[seed].AdjacentFaces;
                    lastEdge = new QuadMesh.Edge(firstFace.B, secondFace.C);
                    adjacentFaceIDs = new HashSet<int>(connectedFaceIDs.Where(a => FaceAdjacency[a].AdjacentEdges.Contains(lastEdge) && faceIDsNotSeen.Contains(a) && !(untouched && allSeen(Geometry.Faces.ElementAt(a)))));

                    secondFace = firstFace;
                }

                return strip;
            }
        }

        /// <summary>
        /// The new index equals the number of vertices mapped so far. For example, with an empty
        /// map, face (7,3,9) maps 7→0, 3→1 and 9→2, which matches the vertex order in geometry as
        /// long as vertices enter only through here.
        /// </summary>
        void AddVerticesToGeometry(QuadMesh.Face face, Dictionary<int, int> oldVertexIndexToNew, QuadMesh geometry)
        {
            Action<int> doBlock = vID =>
            {
                if (!oldVertexIndexToNew.ContainsKey(vID))
                {
                    geometry.AddVertex(Geometry.VertexPositionAt(vID));
                    oldVertexIndexToNew.Add(vID, oldVertexIndexToNew.Values.Count);
                }
            };
            doBlock(face.A);
            doBlock(face.B);
            doBlock(face.C);
        }

        /// <summary>
        /// Two strips are joined when any face of one is a face neighbour of any face of the other.
        /// A flood fill over that strip graph then writes the same ComponentId into every strip of
        /// a joined group.
        /// </summary>
        private void JoinStrips(List<Strip> strips, Dictionary<int, int> faceIdToStripId)
        {
            Dictionary<int, HashSet<int>> stripToConnectedStripIds = new Dictionary<int, HashSet<int>>();
            for (int i = 0; i < strips.Count; i++)
            {

                HashSet<int> adjacentFaces = new HashSet<int>();
                foreach (var faceAndFaceId in strips[i].Faces)
                {
                    adjacentFaces.UnionWith(FaceAdjacency[faceAndFaceId.Key].AdjacentFaces);
                }

                HashSet<int> adjacentStrips = new HashSet<int>();
                foreach (var faceId in adjacentFaces)
                {
                    int adjacentStripId;
                    if (faceIdToStripId.TryGetValue(faceId, out adjacentStripId))
                    {
                        adjacentStrips.Add(adjacentStripId);
                    }
                }
                stripToConnectedStripIds.Add(i, adjacentStrips);
            }

            HashSet<int> choices = new HashSet<int>(Enumerable.Range(0, strips.Count));
            Stack<int> neighbours = new Stack<int>();
            int componentId = 0;
            List<HashSet<int>> connectedComponents = new List<HashSet<int>>();
            while (choices.Count != 0)
            {
                var item = choices.First();
                choices.Remove(item);
                strips[item].ComponentId = componentId;
                neighbours.Push(item);
                while (neighbours.Count != 0)
                {
                    var childInStack = neighbours.Pop();
                    var adjacents = stripToConnectedStripIds[childInStack];

                    foreach (var adjacent in adjacents)
                    {
                        if (choices.Contains(adjacent))
                        {
                            strips[adjacent].ComponentId = componentId;
                            choices.Remove(adjacent);
                            neighbours.Push(adjacent);
                        }
                    }

                }
                componentId++;
            }
        }

        /// <summary>
        /// Empties group as faces are taken. Each face ends up in exactly one strip, since every
        /// path that takes a face removes it from group first, and a repeat would throw in
        /// faceToStrip.Add.
        /// </summary>
        void AddStripsToGeometry(HashSet<int> group, QuadMesh geometry, Dictionary<int, int> oldToNewVertexIndices, List<int> newOrderFaces)
        {
            bool isCheckBlockedByVertex = true;
            HashSet<int> blockedVertices = new HashSet<int>();

            List<Strip> strips = new List<Strip>();

            Dictionary<int, int> faceToStrip = new Dictionary<int, int>();
            while (group.Count != 0)
            {
                var item = group.First();
                group.Remove(item);
                Strip strip = GrowTriangleStrip(item, isCheckBlockedByVertex, group, blockedVertices);
                strips.Add(strip);
                foreach (var faceAndID in strip.Faces)
                {
                    faceToStrip.Add(faceAndID.Key, strips.Count - 1);
                }
            }
            JoinStrips(strips, faceToStrip);

            // Strips are kept together by component, and within each component the longer strips
            // are emitted first.
            var stripsInGroup = strips.GroupBy(strip => strip.ComponentId).Select(grp => grp.OrderByDescending(v => v.Faces.Count));
            foreach (var stripsFromParts in stripsInGroup)
            {


                foreach (var strip in stripsFromParts)
                {
                    newOrderFaces.AddRange(strip.Faces.Select(kvp => kvp.Key));

                    foreach (var face in strip.Faces)
                    {
                        AddVerticesToGeometry(face.Value, oldToNewVertexIndices, geometry);
                        geometry.AddFace(oldToNewVertexIndices[face.Value.A], oldToNewVertexIndices[face.Value.B], oldToNewVertexIndices[face.Value.C]);

                    }
                }
            }

        }

        /// <summary>
        /// Partitions faces by their tag in faceIDs, which must have an entry for each face. It
        /// fills newOrderFaces with old face indices in output order and newOrderVertices with the
        /// old vertex index at each new position, and returns a new triangle-only mesh.
        /// </summary>
        public QuadMesh OrderFacesInStrips(List<int> newOrderFaces, List<int> newOrderVertices, int[] faceIDs)
        {

            HashSet<int> choices = new HashSet<int>(Enumerable.Range(0, this.Geometry.FaceCount));
            // Casting to uint makes the shift logical, so groups are ordered by the unsigned bits
            // above that shift. Tags that are equal in those bits keep their grouping order.
            var groups = choices.GroupBy(i => faceIDs[i]).Select(g =>
                new HashSet<int>(g)).OrderBy(group => (uint)faceIDs[group.First()] >> SceneGraphConverter.PlaceToStoreMaterialsInFaceID);

            // Shared across groups, so a vertex used by faces with different tags is written only
            // once, at its first use.
            Dictionary<int, int> oldToNewVertexIndices = new Dictionary<int, int>();
            QuadMesh geometry = new QuadMesh();
            foreach (var group in groups)
            {
                AddStripsToGeometry(group, geometry, oldToNewVertexIndices, newOrderFaces);
            }

            // Inverts the map. For example, {7:0, 3:1, 9:2} yields [7, 3, 9].
            foreach (var item in oldToNewVertexIndices.OrderBy(kvp => kvp.Value))
            {
                newOrderVertices.Add(item.Key);
            }

            return geometry;
        }

        /// <summary>
        /// Each component becomes a new mesh with the default settings of the scale constructor,
        /// and quads keep their fourth vertex.
        /// </summary>
        public List<QuadMeshWithConnectivity> SplitInConnectedComponents()
        {
            var connectedComponents = SplitFacesInConnectedComponents();
            List<QuadMeshWithConnectivity> geometryOutputs = new List<QuadMeshWithConnectivity>();


            // AddVertex runs on every call and returns the existing index for a position already
            // added. The map keeps the first index recorded, and two old vertices at one position
            // map to the same new vertex.
            Action<int, QuadMeshWithConnectivity, Dictionary<int, int>> doBlock = (vID, geometry, map) =>
                {
                    var newVertexId = geometry.AddVertex(Geometry.VertexPositionAt(vID));
                    if (!map.ContainsKey(vID))
                    {
                        map.Add(vID, newVertexId);
                    }
                };
            foreach (var component in connectedComponents)
            {
                QuadMeshWithConnectivity geometry = new QuadMeshWithConnectivity(new QuadMesh(), Scale);
                Dictionary<int, int> map = new Dictionary<int, int>();
                foreach (var faceID in component)
                {
                    var currentFace = Geometry.Faces.ElementAt(faceID);
                    doBlock(currentFace.A, geometry, map);
                    doBlock(currentFace.B, geometry, map);
                    doBlock(currentFace.C, geometry, map);

                    if (currentFace.IsQuad())
                    {
                        doBlock(currentFace.D, geometry, map);
                        geometry.AddFace(new QuadMesh.Face(map[currentFace.A], map[currentFace.B], map[currentFace.C], map[currentFace.D]));
                    }
                    else
                    {
                        geometry.AddFace(new QuadMesh.Face(map[currentFace.A], map[currentFace.B], map[currentFace.C]));
                    }


                }
                geometryOutputs.Add(geometry);
            }
            return geometryOutputs;

        }

        /// <summary>
        /// A shared edge that both faces store with the same V1 and V2 means they traverse it in
        /// the same direction, so their windings disagree.
        /// </summary>
        private bool IsAligned(int faceID, int referenceFaceID)
        {
            foreach (QuadMesh.Edge currentEdge in FaceAdjacency[faceID].AdjacentEdges)
            {
                foreach (QuadMesh.Edge referenceEdge in FaceAdjacency[referenceFaceID].AdjacentEdges)
                {
                    if (currentEdge.V1 == referenceEdge.V1 && currentEdge.V2 == referenceEdge.V2)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks every face against each of its neighbours and stops at the first pair with the
        /// same edge direction. A mesh with no faces is reported as aligned.
        /// </summary>
        public bool IsAligned()
        {
            if (ComputedFaceAdjacency != FaceAdjacencyDefinition.ViaEdges)
            {
                throw new InvalidOperationException("IsAligned uses Face to Face adjacency via edges (not vertex).");
            }
            for (int currentID = 0; currentID < Geometry.FaceCount; currentID++)
            {
                var connectedFaceIDs = FaceAdjacency[currentID].AdjacentFaces;
                foreach (var connectedFaceID in connectedFaceIDs)
                {
                    if (!IsAligned(connectedFaceID, currentID))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the same direction test as IsAligned. The break leaves only the inner loop, and the
        /// flag stays true once it is set.
        /// </summary>
        private void AlignFaceToReference(int faceID, int referenceFaceID)
        {
            bool isMisoriented = false;
            foreach (QuadMesh.Edge currentEdge in FaceAdjacency[faceID].AdjacentEdges)
            {
                foreach (QuadMesh.Edge referenceEdge in FaceAdjacency[referenceFaceID].AdjacentEdges)
                {
                    if (currentEdge.V1 == referenceEdge.V1 && currentEdge.V2 == referenceEdge.V2)
                    {
                        isMisoriented = true;
                        break;
                    }
                }
            }

            if (isMisoriented)
            {
                Geometry.FlipOrientation(faceID);
                // The stored edges are reversed to match the flipped face, so that later
                // comparisons against this face see its new direction.
                FaceAdjacency[faceID].AdjacentEdges = new HashSet<QuadMesh.Edge>(FaceAdjacency[faceID].AdjacentEdges.Select(e => e = new QuadMesh.Edge(e.V2, e.V1)));
            }
        }
        /// <summary>
        /// Flood fill in which each face is aligned to the face it was first reached from, and that
        /// face has already been aligned. The first face of each component keeps its winding and
        /// sets the orientation for the rest.
        /// </summary>
        public QuadMesh AlignNormals()
        {
            if (ComputedFaceAdjacency != FaceAdjacencyDefinition.ViaEdges)
            {
                throw new InvalidOperationException("AligNormals uses Face to Face adjacency via edges (not vertex).");
            }
            HashSet<int> choices = new HashSet<int>(Enumerable.Range(0, Geometry.FaceCount));
            Stack<int> neighbours = new Stack<int>();
            while (choices.Count != 0)
            {
                var item = choices.First();
                choices.Remove(item);
                neighbours.Push(item);
                while (neighbours.Count != 0)
                {
                    var childInStack = neighbours.Pop();
                    var adjacents = FaceAdjacency[childInStack].AdjacentFaces;
                    foreach (var adjacent in adjacents)
                    {
                        if (choices.Contains(adjacent))
                        {
                            // A face is aligned only once, the first time it is reached. Later
                            // neighbours do not re-check it.
                            AlignFaceToReference(adjacent, childInStack);
                            choices.Remove(adjacent);
                            neighbours.Push(adjacent);
                        }
                    }
                }
            }

            // Returns the same Geometry instance, now modified in place rather than copied.
            return Geometry;
        }

    }
}
