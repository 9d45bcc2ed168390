/*
 * Merges every mesh instance that shares one material into a single ItemGeometry. ProcessMeshes
 * takes a WriteMeshObject for the scale and offset. It places each instance by its transform,
 * shifts it by the negated offset, and appends it to one MeshBuilder, recording an element ID for
 * each triangle. It then flattens the faces, scales the vertices and sets ProcessMRE, so callers
 * can wait on it before reading ItemGeo and Triangles.
 */
using Calbedex.Shared.Geometry3D;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VConfig.Graphics3D.GeoTools;
using NavisworksPlugin;

namespace Converter
{
    class MaterialMeshes
    {
        public string Name;
        public string UserName;

        public Double3 Ambient;
        public Double3 Diffuse;
        public double Transparency;
        public VConfig.Graphics3D.ItemGeometry ItemGeo;
        public Dictionary<int, MeshInstances> MeshInstances = new Dictionary<int, MeshInstances>();
        public List<Double3> PointColor = new List<Double3>();

        public ManualResetEvent ProcessMRE = new ManualResetEvent(false);
        public int Triangles;

        public void ProcessMeshes(object oscale)
        {
            WriteMeshObject writemeshobj = oscale as WriteMeshObject;
            float ascale = (float)writemeshobj.scale;

            // Drops entries without a Mesh so the loops below can dereference Mesh.
            for (int i = MeshInstances.Count - 1; i >= 0; i--)
            {
                if (MeshInstances.ElementAt(i).Value.Mesh == null)
                {
                    MeshInstances.Remove(MeshInstances.ElementAt(i).Key);
                }
            }
            List<int> faces = new List<int>();
            List<int> faceids = new List<int>();

            MeshBuilder MB = new MeshBuilder();
            foreach (var cache in MeshInstances)
            {
                foreach (var instance in cache.Value.instances)
                {
                    PointColor.AddRange(cache.Value.Mesh.pointColors);

                    // quadMesh is changed in place, so every instance of a cache works on the same
                    // object.
                    var mesh = cache.Value.Mesh.quadMesh;
                    if (instance.flipOrientation)
                    {
                        mesh.FlipOrientation();
                    }

                    // Meshes with no triangles skip the transform here and the inverse transform
                    // below.
                    bool empty = (mesh.TriangleCount() == 0);
                    if (!empty) mesh.Transform(instance.transform);

                    mesh.Translate(-writemeshobj.offset);

                    MB.AddMesh(mesh.ToMeshBuilder());
                    // With several instances, the flip, transform and translation are undone so
                    // the next instance starts from the untransformed mesh. A single instance
                    // leaves it transformed.
                    if (cache.Value.instances.Count > 1)
                    {
                        mesh.Translate(writemeshobj.offset);

                        if (!empty) mesh.Transform(Double4x4.Invert(instance.transform));


                        if (instance.flipOrientation)
                        {
                            mesh.FlipOrientation();
                        }
                    }

                    Triangles += mesh.TriangleCount();

                    // Adds one element ID per triangle of this instance.
                    faceids.AddRange(Enumerable.Repeat(instance.elementID, mesh.TriangleCount()));
                }
            }
            foreach (var face in MB.Faces)
            {
                faces.Add(face.a); faces.Add(face.b); faces.Add(face.c);
            }
            // After this, MeshInstances is null, so a second call throws at the first loop.
            MeshInstances = null;
            System.GC.Collect();

            ItemGeo = new VConfig.Graphics3D.ItemGeometry();

            ItemGeo.DXReadyMesh = false;
            ItemGeo.faces = faces.ToArray();
            ItemGeo.faceids = faceids.ToArray();
            ItemGeo.vertices = new SlimDX.Vector3[MB.Vertices.Count];
            for (int i = 0; i < MB.Vertices.Count; i++)
            {
                // With triangles present, (x,y,z) is stored as (y,z,x); at scale 2, (1,2,3)
                // becomes (4,6,2).
                if (Triangles != 0)
                {
                    ItemGeo.vertices[i] = new SlimDX.Vector3(MB.Vertices[i].Position.Y, MB.Vertices[i].Position.Z, MB.Vertices[i].Position.X) * ascale;
                }else
                {
                    ItemGeo.vertices[i] = new SlimDX.Vector3(MB.Vertices[i].Position.X, MB.Vertices[i].Position.Y, MB.Vertices[i].Position.Z) * ascale;
                }
            }
            // Wakes threads waiting for this material's geometry.
            ProcessMRE.Set();
        }
    }
}
