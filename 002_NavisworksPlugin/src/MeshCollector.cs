using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Calbedex.Shared.Geometry3D;
using VConfigData.Graphics3D.GeoTools;

namespace NavisworksPlugin
{
    /// <summary>
    /// Receives the primitives Navisworks generates for one item's fragments: triangle corners (DC3) or points with
    /// their colours (XYZ), in world coordinates. ProcessMesh and CollectQuadMesh weld them on a grid of size step.
    /// </summary>
    class MeshCollector : InwSimplePrimitivesCB
    {
        public Extractor.Format format = Extractor.Format.DC3;
        public bool IsSolid;
        /// <summary>Weld grid size in document units, and its inverse.</summary>
        public double step, invStep;
        /// <summary>Document units per meter.</summary>
        public double documentScale;
        /// <summary>Turn the mesh inside out when its volume comes out negative.</summary>
        public bool checkOrientationAndVolume;

        /// <summary>Triangle corners, three per triangle, or points.</summary>
        public List<Double3> vertices = new List<Double3>();
        /// <summary>Colour (r, g, b in 0..1) of each point; -1 when it came without.</summary>
        public List<Double3> pointColors = new List<Double3>();
        public QuadMesh quadMesh;
        /// <summary>CollectQuadMesh keeps the quad mesh relative to this point.</summary>
        public Double3 firstVertexOffset;

        Double4x4 localToWorld = Double4x4.CreateTranslation(Double3.Zero);
        Double4x4 worldToInstance = Double4x4.CreateTranslation(Double3.Zero);

        /// <summary>The fragment's local to world matrix (16 values, row vectors) for the primitives that follow.</summary>
        public void SetTransform(InwLTransform3f transform)
        {
            var a = (Array)transform.Matrix;
            int b = a.GetLowerBound(0);
            Func<int, double> m = i => Convert.ToDouble(a.GetValue(b + i));
            localToWorld = new Double4x4
            {
                M11 = m(0), M12 = m(1), M13 = m(2), M14 = m(3),
                M21 = m(4), M22 = m(5), M23 = m(6), M24 = m(7),
                M31 = m(8), M32 = m(9), M33 = m(10), M34 = m(11),
                M41 = m(12), M42 = m(13), M43 = m(14), M44 = m(15),
            };
        }

        /// <summary>The item's transform; ProcessMesh brings the collected geometry back into the item's own space by its inverse.</summary>
        public void SetActiveTransform(Double4x4 active)
        {
            worldToInstance = Double4x4.Invert(active);
        }

        Double3 World(InwSimpleVertex v)
        {
            var a = (Array)v.coord;
            int b = a.GetLowerBound(0);
            return localToWorld.TransformCoordinate(new Double3(Convert.ToDouble(a.GetValue(b)), Convert.ToDouble(a.GetValue(b + 1)), Convert.ToDouble(a.GetValue(b + 2))));
        }

        public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
        {
            if (format != Extractor.Format.DC3) return;
            vertices.Add(World(v1));
            vertices.Add(World(v2));
            vertices.Add(World(v3));
        }

        public void Line(InwSimpleVertex v1, InwSimpleVertex v2)
        {
        }

        public void Point(InwSimpleVertex v1)
        {
            if (format != Extractor.Format.XYZ) return;
            vertices.Add(World(v1));
            var c = v1.color as Array;
            pointColors.Add(c == null ? new Double3(-1, -1, -1) :
                new Double3(Convert.ToDouble(c.GetValue(c.GetLowerBound(0))), Convert.ToDouble(c.GetValue(c.GetLowerBound(0) + 1)), Convert.ToDouble(c.GetValue(c.GetLowerBound(0) + 2))));
        }

        public void SnapPoint(InwSimpleVertex v1)
        {
        }

        Double3 Snap(Double3 p)
        {
            return new Double3(Math.Round(p.X * invStep) * step, Math.Round(p.Y * invStep) * step, Math.Round(p.Z * invStep) * step);
        }

        // welds the corners on the grid into a quad mesh of triangles; corners that meet drop their triangle
        QuadMesh Weld(Func<Double3, Double3> place)
        {
            var mesh = new QuadMesh(vertices.Count / 2, vertices.Count / 3);
            var index = new Dictionary<Double3, int>();
            var t = new int[3];
            for (int i = 0; i + 2 < vertices.Count; i += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    var p = place(vertices[i + k]);
                    if (!index.TryGetValue(p, out t[k]))
                        index.Add(p, t[k] = mesh.AddVertex(p));
                }
                if (t[0] != t[1] && t[1] != t[2] && t[0] != t[2])
                    mesh.AddFace(t[0], t[1], t[2]);
            }
            return mesh;
        }

        /// <summary>Builds quadMesh in the item's own space (see SetActiveTransform); frees the corners.</summary>
        public void ProcessMesh()
        {
            quadMesh = Weld(p => Snap(worldToInstance.TransformCoordinate(p)));
            vertices = new List<Double3>();
            if (checkOrientationAndVolume && quadMesh.VertexCount > 0 && quadMesh.VolumeEstimate(quadMesh.VertexPositionAt(0)) < 0)
                quadMesh.FlipOrientation();
        }

        /// <summary>Builds quadMesh in world space, relative to firstVertexOffset (the first corner on the grid).</summary>
        public void CollectQuadMesh()
        {
            firstVertexOffset = vertices.Count > 0 ? Snap(vertices[0]) : Double3.Zero;
            quadMesh = Weld(p => Snap(p) - firstVertexOffset);
        }
    }

    /// <summary>One collected mesh and the places (instances) where the model shows it.</summary>
    class MeshInstances
    {
        public MeshCollector Mesh;
        public List<InstanceData> instances = new List<InstanceData>();

        public MeshInstances(MeshCollector mesh)
        {
            Mesh = mesh;
        }
    }

    class InstanceData
    {
        public Double4x4 transform;
        /// <summary>The transform mirrors: faces must be turned to keep facing out.</summary>
        public bool flipOrientation;
        public int elementID;

        public InstanceData(Double4x4 transform, bool flipOrientation, int elementID)
        {
            this.transform = transform;
            this.flipOrientation = flipOrientation;
            this.elementID = elementID;
        }
    }

    /// <summary>What every material mesh needs when written: the document scale and the offset taken off all vertices.</summary>
    class WriteMeshObject
    {
        public double scale;
        public Double3 offset;
    }
}
