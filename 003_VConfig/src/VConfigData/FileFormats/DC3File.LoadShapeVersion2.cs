/*
 * Turns a version 2 shape's Geometry into one editable InstanceNode per material, the CPU
 * counterpart of Split. Vertex indices are grouped by the material bits of their vertex id, and
 * triangles by the material of their first corner. Each vertex group is matched with the triangle
 * group that has the same key. Coordinates and normals are decoded once for the whole shape and
 * then sliced per group.
 */
using System;
using System.IO;
using System.Xml;
using SlimDX;
using System.Collections.Generic;
using System.Linq;
using VConfig.Graphics3D;
using VConfig.Data;
using VConfigData.Graphics3D;

namespace VConfigData.FileFormats
{
    public partial class DC3File
    {
        private static List<InstanceNode> LoadShapeVersion2(XmlNode geometry, List<BinaryReader> binaries, XmlNodeList materialNodes, LoadFlags flags)
        {
            bool isDXScene = ToolsIO.GetBoolValue(geometry, "dxready");

            // VertexIds, TriangleIndices and Coordinates must all exist; for a missing one
            // DataSet.Get returns null and the read throws.
            int[] vertexAttributes = DataSet.Get(geometry, "VertexIds").ReadIndices(binaries);
            var pp_v_grouping = Enumerable.Range(0, vertexAttributes.Length).GroupBy(vi => ((uint)vertexAttributes[vi]) >> SceneGraphConverter.PlaceToStoreMaterialsInFaceID);
            int[] attributedPrimitives = DataSet.Get(geometry, "TriangleIndices").ReadIndices(binaries);
            var pp_p_grouping = Enumerable.Range(0, attributedPrimitives.Length / 3).GroupBy(pi => ((uint)vertexAttributes[attributedPrimitives[3 * pi]]) >> SceneGraphConverter.PlaceToStoreMaterialsInFaceID);

            var coordSet = DataSet.Get(geometry, "Coordinates");
            var coordinates = coordSet.ReadVector3(binaries);
            if (coordSet.IsNormalized())
            {
                // Version 2 data is quantized against the bounding box: center at its middle,
                // radius half its largest extent.
                var normalization = ExtractNormalization(geometry, VConfigData.Graphics3D.RenderNode.CoordinateNormalization.BOUNDINGBOXMAXDIM);
                if (normalization != null)
                {
                    coordinates = coordinates.Select(c => c * normalization.Value.Radius + normalization.Value.Center).ToArray();
                }
            }

            Vector3[] normals = null;
            if (ToolsIO.GetBoolValue(geometry.SelectSingleNode("Coordinates"), "includesnormals") && (flags & LoadFlags.POSITIONSONLY) == 0)
            {
                normals = coordSet.ReadPackedNormal(binaries);
            }

            //Unpack here
            List<InstanceNode> results = new List<InstanceNode>();

            foreach (var vertexIndicesGroup in pp_v_grouping)
            {
                var instanceNode = new InstanceNode();

                // The group key indexes the shape's Material list; for a key past the end, Item
                // returns null and the node keeps the material it was constructed with.
                ReadMaterial(materialNodes.Item((int)vertexIndicesGroup.Key), instanceNode.Material, false, null);

                //Add geometry
                instanceNode.geometry = new ItemGeometry();
                instanceNode.geometry.DXReadyMesh = isDXScene;
                //Create lookups to grab primitives and vertex data			                
                var oidvert = vertexIndicesGroup.ToArray().Select((value, index) => new { value, index }).ToDictionary(pair => pair.value, pair => pair.index);
                var ourPolys = pp_p_grouping.Where(group => group.Key == vertexIndicesGroup.Key).FirstOrDefault();
                if (ourPolys == null) continue; //vertices of this material carry no triangle

                var triangleIndices = new List<int>(); //flat tri indices
                foreach (int i in ourPolys) { for (int j = 0; j < 3; j++) { triangleIndices.Add(oidvert[attributedPrimitives[3 * i + j]]); } }
                instanceNode.geometry.faces = triangleIndices.ToArray();
                instanceNode.geometry.vertices = vertexIndicesGroup.Select(vi => coordinates[vi]).ToArray();
                // faceids hold the full vertex id of each triangle's first corner, material bits
                // included, one per triangle in the same order as faces.
                instanceNode.geometry.faceids = ourPolys.Select(pi => vertexAttributes[attributedPrimitives[3 * pi]]).ToArray();
                if (normals != null) instanceNode.geometry.normals = vertexIndicesGroup.Select(vi => normals[vi]).ToArray();
                results.Add(instanceNode);
            }
            return results;
        }
    }
}
