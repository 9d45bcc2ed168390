/*
 * Clips scene node trees and meshes against a plane, keeping the side where n·p + d is positive
 * and discarding the rest. The static Cut walks an InstanceBase hierarchy. It returns a node as is
 * when the node lies fully on the kept side and null when it lies fully on the other side.
 * Otherwise it returns a copy whose geometry is clipped by CPUMeshPlaneCut, or by
 * MeshBuilderPlaneCut when caps are wanted, with the children cut recursively. GetIntersection
 * instead collects the points where the plane crosses triangles. Both mesh cutters clip triangle
 * by triangle, add crossing points on edges, fan-triangulate the result and share vertices through
 * lookup tables.
 */
using Calbedex.Shared.Geometry3D;
using System;
using System.Collections.Generic;
using VConfigData;
using VConfigData.DXUtils;
using VConfigData.Graphics3D;
using VConfigData.Graphics3D.GeoTools;
using SlimDX;

namespace VConfig.Graphics3D.GeoTools {

  public class PlaneCut
  {
    protected Plane cutter;

    public static InstanceBase Cut(InstanceBase node, Plane cutter, bool caps)
    {
      // The plane expressed in the node's local space; it clips this node's geometry and is passed
      // down as the cutter for the children, whose transforms are relative to this node.
      var tp = Plane.Transform(cutter, Matrix.Invert(node.transform));
      var bb = node.GetBoundingBox();
      bool outside = false;
      bool inside = false;

      // Classifies the bounding box by its corners: outside is set when some corner is on the
      // positive, kept side, and inside is set when some corner is on or below the plane.
      foreach (var v in bb.GetCorners())
      {
        if (cutter.Normal.X * v.X + cutter.Normal.Y * v.Y + cutter.Normal.Z * v.Z + cutter.D > 0)
          outside = true;
        else
          inside = true;
      }
      // All corners on the positive side: the node is kept unchanged and returned without copying.
      if (outside && !inside)
      {
        return node;
      }
      if (outside)
      {
        var copy = (InstanceBase)node.Copy();
        var nodecopy = copy as InstanceNode;

        //clip geometry
        if (nodecopy != null && nodecopy.geometry != null)
        {
          if (!caps)
          {
            var cpumesh = nodecopy.geometry.CreateCPUMesh(false, true);
            var meshcutter = new CPUMeshPlaneCut(tp);
            var newcpumesh = meshcutter.Cut(cpumesh);
            if (newcpumesh == cpumesh)
            {
              //nothing changed
            }
            else
            {
              // A clip that leaves no indices removes the geometry altogether.
              nodecopy.geometry = newcpumesh.Indices.Length == 0 ? null : ItemGeometry.FromCPUMesh(newcpumesh);
            }
          }
          else
          {
            var mb = new MeshBuilder();
            var cut = new MeshBuilderPlaneCut(tp);
            mb.AddCPUMesh(nodecopy.geometry.CreateCPUMesh(false, true), Matrix.Identity);
            // With caps the mesh goes through a MeshBuilder so the cutter can close the cut
            // opening with a cap surface.
            cut.Cut(mb, caps);

            if (mb.Faces.Count > 0)
            {
              nodecopy.geometry = mb.ToItemGeometry();
            }
            else
            {
              nodecopy.geometry = null;
            }
          }
        }

        //set all children
        copy.Children.Clear();
        // Children are rebuilt from the original node; those that come back null are dropped, and
        // each kept one gets the copy as its parent.
        foreach (var child in node.Children)
        {
          var child_copy = Cut(child, tp, caps);
          if (child_copy != null)
          {
            copy.Children.Add(child_copy);
            child_copy.parent = copy;
          }
        }
        // A copy with neither geometry nor surviving children returns null, so the empty branch is
        // pruned.
        if (nodecopy == null || nodecopy.geometry == null)
        {
          if (copy.Children.Count == 0)
          {
            return null;
          }
        }
        return copy;
      }
      else
      {
        // No corner on the positive side: the node and its whole subtree are cut away.
        return null;
      }
    }

    /// <summary>
    /// Appends to destlines the world points where the plane crosses each triangle, two per crossed
    /// triangle, so consecutive pairs form line segments. parent is the accumulated transform of
    /// the ancestors; t_mat adds this node's own transform.
    /// </summary>
    public static void GetIntersection(InstanceBase node, Plane cutter, Matrix parent, List<Vector3> destlines)
    {
      var t_mat = node.transform * parent;
      var tp = Plane.Transform(cutter, Matrix.Invert(t_mat));
      bool outside = false;
      bool inside = false;

      foreach (var v in node.GetBoundingBox().GetCorners())
      {
        // Corners are moved to the parent frame before being tested against the untransformed
        // cutter.
        var tv = Vector3.TransformCoordinate(v, parent);
        if (cutter.Normal.X * tv.X + cutter.Normal.Y * tv.Y + cutter.Normal.Z * tv.Z + cutter.D > 0)
          outside = true;
        else
          inside = true;
      }
      // All corners on the same side means the box is not crossed, so neither its geometry nor its
      // children are visited.
      if (outside != inside)
      {
        //one plane cannot intersect box
        return;
      }
      foreach (var child in node.Children)
      {
        GetIntersection(child, cutter, t_mat, destlines);
      }

      var ni = node as InstanceNode;
      if (ni != null)
      {
        // Triangles are read three indices at a time from faces, and each vertex is tested against
        // tp, the plane in this node's local frame.
        if (ni.geometry != null && ni.geometry.faces != null)
        {
          var pl = new PlaneCut(tp);
          var geo = ni.geometry;
          for (int i = 0; i < geo.faces.Length; i += 3)
          {
            var v0 = ni.geometry.vertices[geo.faces[i]];
            var v1 = ni.geometry.vertices[geo.faces[i + 1]];
            var v2 = ni.geometry.vertices[geo.faces[i + 2]];
            bool o0 = pl.IsInside(v0);
            bool o1 = pl.IsInside(v1);
            bool o2 = pl.IsInside(v2);

            //not intersecting
            if (!o0 && !o1 && !o2)
            {
              continue;
            }
            if (o0 && o1 && o2)
            {
              continue;
            }

            //Add lines
            if (o0 != o1)
            {
              destlines.Add(Vector3.TransformCoordinate(pl.Intersect(v0, v1), t_mat));
            }
            if (o1 != o2)
            {
              destlines.Add(Vector3.TransformCoordinate(pl.Intersect(v1, v2), t_mat));
            }
            if (o2 != o0)
            {
              destlines.Add(Vector3.TransformCoordinate(pl.Intersect(v2, v0), t_mat));
            }
          }
        }
      }
    }

    public PlaneCut(Plane p)
    {
      cutter = p;
    }

    /// <summary>
    /// Signed distances give the crossing fraction: with adist 2 and bdist -6, t is 2 / 8 = 0.25, a
    /// quarter of the way from a to b. The callers here only use it on edges whose ends lie on
    /// opposite sides.
    /// </summary>
    protected Vector3 Intersect(Vector3 a, Vector3 b)
    {
      float adist = a.X * cutter.Normal.X + a.Y * cutter.Normal.Y + a.Z * cutter.Normal.Z + cutter.D;
      float bdist = b.X * cutter.Normal.X + b.Y * cutter.Normal.Y + b.Z * cutter.Normal.Z + cutter.D;
      float t = Math.Abs(adist) / Math.Abs(bdist - adist);
      return Vector3.Lerp(a, b, t);
    }
    /// <summary>
    /// True on the positive side of the plane, which is the side every cut keeps; a point exactly
    /// on the plane counts as not inside.
    /// </summary>
    protected bool IsInside(Vector3 v)
    {
      return v.X * cutter.Normal.X + v.Y * cutter.Normal.Y + v.Z * cutter.Normal.Z + cutter.D > 0;
    }


    /// <summary>
    /// Runs a fresh MeshBuilderPlaneCut with this plane on the builder, changing the builder in
    /// place.
    /// </summary>
    public void Cut(MeshBuilder mb, bool caps)
    {
      var cut = new MeshBuilderPlaneCut(this.cutter);
      cut.Cut(mb, caps);
    }
  }

  public class MeshBuilderPlaneCut : PlaneCut
  {
    /// <summary>
    /// vertexmap maps each vertex value to its index in vertices, so identical vertices, including
    /// a crossing point computed twice for a shared edge, are stored once.
    /// </summary>
    Dictionary<CustomVertex.PositionNormalTextured, int> vertexmap = new Dictionary<CustomVertex.PositionNormalTextured, int>();
    List<CustomVertex.PositionNormalTextured> vertices = new List<CustomVertex.PositionNormalTextured>();
    List<MeshBuilder.Face> faces = new List<MeshBuilder.Face>();

    public MeshBuilderPlaneCut(Plane p)
      : base(p)
    {

    }

    private CustomVertex.PositionNormalTextured Intersect(CustomVertex.PositionNormalTextured a, CustomVertex.PositionNormalTextured b)
    {
      float adist = a.X * cutter.Normal.X + a.Y * cutter.Normal.Y + a.Z * cutter.Normal.Z + cutter.D;
      float bdist = b.X * cutter.Normal.X + b.Y * cutter.Normal.Y + b.Z * cutter.Normal.Z + cutter.D;
      float t = Math.Abs(adist) / Math.Abs(bdist - adist);
      // Position, normal and texture coordinates are blended with the same t; the normal is
      // renormalized after the blend.
      return new CustomVertex.PositionNormalTextured(
       Vector3.Lerp(a.Position, b.Position, t),
       Vector3.Normalize(Vector3.Lerp(a.Normal, b.Normal, t)),
       a.Tu * (1 - t) + b.Tu * t,
       a.Tv * (1 - t) + b.Tv * t
       );
    }

    int AddVertex(CustomVertex.PositionNormalTextured v)
    {
      int newindex = 0;
      if (!vertexmap.TryGetValue(v, out newindex))
      {
        newindex = vertices.Count;
        vertexmap[v] = newindex;
        vertices.Add(v);
      }
      return newindex;
    }

    public void Cut(MeshBuilder mesh, bool caps, float tau = 0.001f)
    {
      vertexmap.Clear();
      // The lists are replaced rather than cleared because they are handed to the mesh at the end
      // and become its data.
      vertices = new List<CustomVertex.PositionNormalTextured>();
      faces = new List<MeshBuilder.Face>();
      bool opencut = false;
      foreach (var face in mesh.Faces)
      {
        var a = mesh.Vertices[face.a];
        var b = mesh.Vertices[face.b];
        var c = mesh.Vertices[face.c];
        bool i_a = IsInside(a.Position);
        bool i_b = IsInside(b.Position);
        bool i_c = IsInside(c.Position);
        if (i_a && i_b && i_c)
        {
          // Fully kept triangles are copied; triangles with no kept vertex add nothing and vanish.
          faces.Add(new MeshBuilder.Face(AddVertex(a), AddVertex(b), AddVertex(c)));
        }
        else
          if (i_a || i_b || i_c)
          {
            opencut = true;
            //3 or 4 new points -> triangulate them to 1-2 triangles.
            var verts = new List<int>();
            // Walking a, ab, b, bc, c, ca keeps the winding order: one kept vertex gives 3 points
            // (a, ab, ca) and one triangle, and two kept vertices give 4 points (a, b, bc, ca) and
            // two triangles.
            if (i_a)
            {
              verts.Add(AddVertex(a));
            }
            if (i_a != i_b)
            {
              CustomVertex.PositionNormalTextured i;
              // Crossing points are always computed from the lower index to the higher, so two
              // triangles sharing the edge produce identical vertices that AddVertex merges.
              if (face.a < face.b)
                i = Intersect(a, b);
              else
                i = Intersect(b, a);
              verts.Add(AddVertex(i));
            }
            if (i_b)
            {
              verts.Add(AddVertex(b));
            }
            if (i_b != i_c)
            {
              CustomVertex.PositionNormalTextured i;
              if (face.b < face.c)
                i = Intersect(b, c);
              else
                i = Intersect(c, b);
              verts.Add(AddVertex(i));
            }
            if (i_c)
            {
              verts.Add(AddVertex(c));
            }

            if (i_c != i_a)
            {
              CustomVertex.PositionNormalTextured i;
              if (face.c < face.a)
                i = Intersect(c, a);
              else
                i = Intersect(a, c);
              verts.Add(AddVertex(i));
            }

            //now triangulate
            for (int i = 1; i < verts.Count - 1; i++)
            {
              faces.Add(new MeshBuilder.Face(verts[0], verts[i], verts[i + 1]));
            }
          }
      }

      //close off the mesh
      if (caps && opencut)
      {
        // The cap needs a square in the cut plane: tan1 and tan2 form an in-plane basis built from
        // the y axis, or from the x axis when the normal's dot product with y exceeds 0.9 in
        // magnitude, so that the cross product stays well defined.
        var cutnormal = cutter.Normal;
        cutnormal.Normalize();
        Double3 normref = new Double3(0, 1, 0);
        if (Math.Abs(Double3.Dot(normref, cutnormal.ToDouble3())) > 0.9)
          normref = new Double3(1, 0, 0);
        var tan1 = Double3.Normalize(Double3.Cross(cutnormal.ToDouble3(), normref));
        var tan2 = Double3.Normalize(Double3.Cross(tan1, cutnormal.ToDouble3()));
        //find a point on the surface
        Vector3 centervec, vec;
        // centervec is where the line through the first vertex along the normal meets the plane,
        // and maxdistance is the farthest such projection of any vertex, so a square of half-size
        // maxdistance around centervec covers the mesh's outline in the plane.
        Plane.Intersects(cutter, mesh.Vertices[0].Position, mesh.Vertices[0].Position + cutnormal, out centervec);
        float maxdistance = 0;
        foreach (var v in mesh.Vertices)
        {
          if (Plane.Intersects(cutter, v.Position, v.Position + cutnormal, out vec))
            maxdistance = (float)Math.Max(maxdistance, (centervec - vec).Length());
        }
        var center = centervec.ToDouble3();
        var quad = QuadMesh.Quad(
          center + maxdistance * tan1 - maxdistance * tan2,
          center + maxdistance * tan1 + maxdistance * tan2,
          center - maxdistance * tan1 + maxdistance * tan2,
          center - maxdistance * tan1 - maxdistance * tan2
        );

        // Intersecting that square with the mesh by CSG, with tau as the tolerance, leaves the
        // part of the plane inside the mesh; its triangles are appended as the cap.
        var intersection = CSGObject.CombineSingle(new CSGObject(quad, Double3.Zero), new CSGObject(mesh.ToQuadMesh(), Double3.Zero), CSGObject.Operation.Intersection, (float)tau);
        var im = intersection.ToMeshBuilder();
        foreach (var face in im.Faces)
        {
          faces.Add(new MeshBuilder.Face(AddVertex(im.Vertices[face.a]), AddVertex(im.Vertices[face.b]), AddVertex(im.Vertices[face.c])));
        }
      }

      // The builder's faces and vertices are replaced by the clipped lists, and the builder is
      // marked dirty.
      mesh.Faces = faces;
      mesh.Vertices = vertices;
      mesh.SetDirty();
    }
  }

  public class CPUMeshPlaneCut : PlaneCut
  {
    /// <summary>
    /// Source mesh for the current Cut; oldVertexMap maps its vertex indices to new ones, and
    /// cutVertexMap maps an index pair, lower index first, to the crossing vertex on that edge.
    /// </summary>
    private CPUMesh originalMesh;
    private Dictionary<int, int> oldVertexMap = new Dictionary<int, int>();
    private Dictionary<KeyValuePair<int, int>, int> cutVertexMap = new Dictionary<KeyValuePair<int, int>, int>();

    List<Vector3> positions;
    List<Vector3> normals;
    List<Vector2> tex1;
    List<Vector2> tex2;
    List<int> indices;
    List<int> faceids;

    public CPUMeshPlaneCut(Plane p): base(p)
    {

    }

    /// <summary>
    /// Copies an original vertex once and returns its new index; normal and texture channels are
    /// copied only when the source mesh has them.
    /// </summary>
    private int AddVertex(int i)
    {
      int newindex = 0;
      if (!oldVertexMap.TryGetValue(i, out newindex))
      {
        newindex = positions.Count;
        oldVertexMap[i] = newindex;
        positions.Add(originalMesh.Positions[i]);
        if (normals != null)
          normals.Add(originalMesh.Normals[i]);
        if (tex1 != null)
          tex1.Add(originalMesh.TCoords1[i]);
        if (tex2 != null)
          tex2.Add(originalMesh.TCoords2[i]);
      }
      return newindex;
    }

    int AddIntersectionVertex(int ai, int bi)
    {
      // Sorting the pair makes the edge key independent of direction, so both triangles that share
      // an edge reuse one crossing vertex.
      if (ai > bi)
      {
        var temp = ai;
        ai = bi;
        bi = temp;
      }
      int newvert = 0;
      if (!cutVertexMap.TryGetValue(new KeyValuePair<int, int>(ai, bi), out newvert))
      {
        newvert = positions.Count;
        cutVertexMap.Add(new KeyValuePair<int, int>(ai, bi), newvert);
        Vector3 v1 = originalMesh.Positions[ai];
        Vector3 v2 = originalMesh.Positions[bi];

        float adist = v1.X * cutter.Normal.X + v1.Y * cutter.Normal.Y + v1.Z * cutter.Normal.Z + cutter.D;
        float bdist = v2.X * cutter.Normal.X + v2.Y * cutter.Normal.Y + v2.Z * cutter.Normal.Z + cutter.D;
        // Uses the same crossing fraction as PlaneCut.Intersect; normals and texture coordinates
        // are interpolated with it, and the normals are not renormalized.
        float t = Math.Abs(adist) / Math.Abs(bdist - adist);
        positions.Add(Vector3.Lerp(v1, v2, t));
        if (normals != null)
          normals.Add(Vector3.Lerp(originalMesh.Normals[ai], originalMesh.Normals[bi], t));
        if (tex1 != null)
          tex1.Add(Vector2.Lerp(originalMesh.TCoords1[ai], originalMesh.TCoords1[bi], t));
        if (tex2 != null)
          tex2.Add(Vector2.Lerp(originalMesh.TCoords2[ai], originalMesh.TCoords2[bi], t));
      }
      return newvert;
    }

    public CPUMesh Cut(CPUMesh mesh)
    {
      originalMesh = mesh;
      oldVertexMap.Clear();
      cutVertexMap.Clear();
      positions = new List<Vector3>();
      indices = new List<int>();
      // An optional channel gets an output list only when the source mesh carries it, and
      // AddVertex and AddIntersectionVertex fill exactly those lists.
      faceids = mesh.FaceIDs != null ? new List<int>() : null;
      normals = mesh.Normals != null ? new List<Vector3>() : null;
      tex1 = mesh.TCoords1 != null ? new List<Vector2>() : null;
      tex2 = mesh.TCoords2 != null ? new List<Vector2>() : null;
      bool opencut = true;
      for (int i = 0; i < mesh.Indices.Length; i += 3)
      {
        int i_0 = mesh.Indices[i + 0];
        int i_1 = mesh.Indices[i + 1];
        int i_2 = mesh.Indices[i + 2];
        var a = mesh.Positions[i_0];
        var b = mesh.Positions[i_1];
        var c = mesh.Positions[i_2];
        bool i_a = IsInside(a);
        bool i_b = IsInside(b);
        bool i_c = IsInside(c);
        // Triangles with no vertex on the positive side are dropped; every output triangle copies
        // the FaceIDs entry i / 3 of the triangle it came from.
        if (i_a || i_b || i_c)
        {
          if (i_a && i_b && i_c)
          {
            indices.Add(AddVertex(i_0));
            indices.Add(AddVertex(i_1));
            indices.Add(AddVertex(i_2));
            if (faceids != null)
              faceids.Add(mesh.FaceIDs[i / 3]);
          }
          else
          {
            opencut = true;
            //3 or 4 new points -> triangulate them to 1-2 triangles.
            var verts = new List<int>();
            if (i_a)
            {
              verts.Add(AddVertex(i_0));
            }
            if (i_a != i_b)
            {
              verts.Add(AddIntersectionVertex(i_0, i_1));
            }
            if (i_b)
            {
              verts.Add(AddVertex(i_1));
            }
            if (i_b != i_c)
            {
              verts.Add(AddIntersectionVertex(i_1, i_2));
            }
            if (i_c)
            {
              verts.Add(AddVertex(i_2));
            }

            if (i_c != i_a)
            {
              verts.Add(AddIntersectionVertex(i_2, i_0));
            }

            //now triangulate
            for (int j = 1; j < verts.Count - 1; j++)
            {
              indices.Add(verts[0]);
              indices.Add(verts[j]);
              indices.Add(verts[j + 1]);
              if (faceids != null)
                faceids.Add(mesh.FaceIDs[i / 3]);
            }
          }
        }
      }

      if (!opencut && indices.Count == mesh.Indices.Length)
      {
        return mesh;
      }

      // The result is a new CPUMesh; the input mesh is only read.
      var newmesh = new CPUMesh();
      newmesh.Indices = indices.ToArray();
      newmesh.Positions = positions.ToArray();
      if (normals != null)
        newmesh.Normals = normals.ToArray();
      if (tex1 != null)
        newmesh.TCoords1 = tex1.ToArray();
      if (tex2 != null)
        newmesh.TCoords2 = tex2.ToArray();
      if (faceids != null)
        newmesh.FaceIDs = faceids.ToArray();

      return newmesh;
    }
  }
}
