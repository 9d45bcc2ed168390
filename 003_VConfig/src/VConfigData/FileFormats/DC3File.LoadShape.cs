/*
 * Rebuilds the editable InstanceBase tree from a DC3 shape element, reading each array through
 * DataSet from the shared binary readers. LoadShape takes one of three paths per shape: a plain
 * branch when there is no Geometry, a group of per-material InstanceNodes from LoadShapeVersion2
 * for version 2 data, or a single InstanceNode whose ItemGeometry is filled from the optional data
 * sets. LoadFlags then trim or reshape that geometry. The id-encoding flags first call
 * ExplodeGeometry, so that every triangle owns three vertices that can carry its id. Name,
 * transform, lights and children are attached on every path, and the material only to a single
 * InstanceNode.
 */
using System;
using System.IO;
using System.Xml;
using SlimDX;
using System.Collections.Generic;
using VConfig.Graphics3D;
using VConfig.Data;
using VConfigData.Render;
using System.Linq;
using VConfig.Graphics3D.Scene;
using VConfigData.Graphics3D;
using VConfigData.DXUtils;

namespace VConfigData.FileFormats
{
    partial class DC3File
    {       
        /// <summary>
		/// Load a shape from memory.  This LoadShape version is not compact - it deals with the uncompressed and full editing capabilities of the "old" DC3 shape format
		/// </summary>
		/// <param name="shapeelement">The element to read from</param>
		/// <param name="binaries">A list of binaries from which to retrieve the geometry</param>
		/// <param name="loadtextures">Whether or not to load textures</param>
		/// <param name="flags">Provide load flags that will store vertex ids in normals or texcoords, expand the model to remove vertex sharing, or load the model into a single GPU-renderable vertex buffer with normals and positions pre-scaled and packed</param>
        /// <param name="format">Either separate materials or compact</param>
        /// <param name="id_offset">Polygon id offset</param>
		/// <param name="file_mapping">Dictionary of texters to load path</param>
		/// <returns>A resulting item hierarchy</returns>
		private static InstanceBase LoadShape(XmlNode shapeelement, List<BinaryReader> binaries, bool loadtextures, LoadFlags flags, RenderNodeFormat format, int id_offset=0, Dictionary<string, string> file_mapping = null)
		{
			//Load the geometry, the primary element of the scene graph.
			var geo_node = shapeelement.SelectSingleNode("Geometry");
			InstanceBase resulting_node = null;
			
			if (geo_node == null) //No model geometry, so it's simply a branch in the structural hierarchy.
			{
				resulting_node = new InstanceBase();
			}
			else if (format == RenderNodeFormat.VERSION2)
            {
                // Version 2 keeps all Material elements of the shape and picks one by the material
                // index in the vertex ids. The per-material nodes become children of a plain
                // branch, which gets no material of its own.
                var geometries = (shapeelement.SelectNodes("Material"));
                var subInstanceNodes = LoadShapeVersion2(geo_node, binaries, geometries, flags);
                resulting_node = new InstanceBase();
                foreach (var instNode in subInstanceNodes) resulting_node.Children.Add(instNode);
            }
            else
            {
                // dxready geometry is written without TexCoordIndices, so that data set is looked
                // for only when the flag is false.
                bool isDXScene = ToolsIO.GetBoolValue(geo_node, "dxready");

                var node = new InstanceNode();
                resulting_node = node;
                node.geometry = new ItemGeometry();
                node.geometry.DXReadyMesh = isDXScene;
                float ourCreaseAngle = ToolsIO.GetFloatValue(geo_node, "creaseangle");
                // A zero value leaves ItemGeometry's default crease angle in place.
                if (ourCreaseAngle != 0)
                {
                    node.geometry.creaseAngle = ourCreaseAngle;
                }

                DataSet trisSet = DataSet.Get(geo_node, "TriangleIndices");
                if (trisSet != null)
                {
                    // Indices are read as int, whatever their stored width.
                    int[] tris = trisSet.ReadIndices(binaries);
                    node.geometry.faces = tris;
                }

                DataSet coordSet = DataSet.Get(geo_node, "Coordinates");
                if (coordSet != null)
                {
                    node.geometry.vertices = coordSet.ReadVector3(binaries);
                    // Normalized (4in16) coordinates are unit-scaled; multiplying by the sphere
                    // radius and adding its center restores positions, e.g. (0.5,0,0) with radius
                    // 10 and center (1,2,3) becomes (6,2,3).
                    if (coordSet.IsNormalized())
                    {
                        var normalization = ExtractNormalization(geo_node, RenderNode.CoordinateNormalization.BOUNDINGSPHERERADIUS);
                        // Without boundingcenter, the unit-scaled values are kept as they are.
                        if (normalization != null)
                        {
                            for (int i = 0; i < node.geometry.vertices.Length; ++i)
                            {
                                node.geometry.vertices[i] = node.geometry.vertices[i] * normalization.Value.Radius + normalization.Value.Center;
                            }
                        }
                        // Packed normals share the coordinate records; a separate Normals data
                        // set, read below, replaces them.
                        if (ToolsIO.GetBoolValue(geo_node.SelectSingleNode("Coordinates"), "includesnormals") && (flags & LoadFlags.POSITIONSONLY) == 0)
                        {
                            node.geometry.normals = coordSet.ReadPackedNormal(binaries);
                        }
                    }
                }

                // POSITIONSONLY skips texture coordinates, normals, ids, texture indices and the
                // id-encoding flags.
                if ((flags & LoadFlags.POSITIONSONLY) == 0)
                {
                    DataSet texvertSet = DataSet.Get(geo_node, "TextureCoordinates");
                    if (texvertSet != null)
                    {
                        node.geometry.tex_vertices = texvertSet.ReadVector2(binaries);
                    }

                    DataSet texvert2Set = DataSet.Get(geo_node, "TextureCoordinates2");
                    if (texvert2Set != null)
                    {
                        node.geometry.tex_vertices2 = texvert2Set.ReadVector2(binaries);
                    }



                    DataSet normalSet = DataSet.Get(geo_node, "Normals");
                    if (normalSet != null)
                    {
                        node.geometry.normals = normalSet.ReadVector3(binaries);
                    }


                    // PolygonIds holds one id per triangle, each shifted in place by id_offset.
                    DataSet polyidsSet = DataSet.Get(geo_node, "PolygonIds");
                    if (polyidsSet != null)
                    {
                        int[] poly_ids = polyidsSet.ReadIndices(binaries);
                        for (int i = 0; i < poly_ids.Length; ++i) { poly_ids[i] += id_offset; }
                        node.geometry.faceids = poly_ids;

                    }
                    else
                    {
                        // Here ids are stored per vertex, and each triangle takes the id of its
                        // first corner. Example: faces [4,5,6, 6,5,7] with vertex id 10 at vertex
                        // 4 and 11 at vertex 6 give faceids [10+id_offset, 11+id_offset]. This
                        // requires TriangleIndices to have been read.
                        polyidsSet = DataSet.Get(geo_node, "VertexIds");
                        if (polyidsSet != null)
                        {
                            int[] vertex_ids = polyidsSet.ReadIndices(binaries);
                            node.geometry.faceids = new int[node.geometry.faces.Length / 3];
                            for (int i = 0; i < node.geometry.faceids.Length; ++i)
                            {
                                node.geometry.faceids[i] = vertex_ids[node.geometry.faces[i * 3]] + id_offset;
                            }
                        }
                    }
                    if (!isDXScene)
                    {
                        DataSet texcoordindexSet = DataSet.Get(geo_node, "TexCoordIndices");
                        if (texcoordindexSet != null)
                        {
                            // The indices are copied one for one into a new array of the same
                            // length.
                            int[] raw_tex_indices = texcoordindexSet.ReadIndices(binaries);
                            node.geometry.tex_coord_index = new int[raw_tex_indices.Length];

                            int osrc = 0, odst = 0;
                            while (osrc < raw_tex_indices.Length)
                            {
                                node.geometry.tex_coord_index[odst++] = raw_tex_indices[osrc++];
                            }
                        }
                    }
                    // Both id encodings need one value per vertex, so triangles are unshared
                    // first. polyids2 holds the per-triangle ids, which ExplodeGeometry leaves
                    // untouched; the shape must have PolygonIds or VertexIds for this to work.
                    if ((flags & LoadFlags.LOADIDSASNORMALS) > 0 || (flags & LoadFlags.LOADIDSASTEXCOORDS) > 0)
                    {
                        var polyids2 = node.geometry.faceids;
                        ExplodeGeometry(node.geometry);
                        if ((flags & LoadFlags.LOADIDSASNORMALS) > 0)
                        {
                            if (node.geometry.normals == null) node.geometry.normals = new Vector3[node.geometry.vertices.Length];
                            int k = 0;
                            // After ExplodeGeometry there are exactly three vertices per triangle,
                            // so vertices.Length / 3 is the triangle count.
                            for (int i = 0; i < node.geometry.vertices.Length / 3; ++i)
                            {
                                // The id is split into base-256 digits with integer division; id
                                // 70000 gives (1, 17, 112).
                                Vector3 tempval = new Vector3(polyids2[i] / 256 / 256, (polyids2[i] / 256) % 256, polyids2[i] % 256);
                                // The three k++ index expressions are evaluated left to right, so
                                // vertices k, k+1 and k+2 of the triangle all receive the same
                                // value.
                                node.geometry.normals[k++] = node.geometry.normals[k++] = node.geometry.normals[k++] = tempval;
                            }
                            // With DXReadyMesh set, the texture-coordinate branch below keeps an
                            // existing tex_coord_index instead of replacing it.
                            node.geometry.DXReadyMesh = true;
                        }
                        if ((flags & LoadFlags.LOADIDSASTEXCOORDS) > 0)
                        {
                            if (node.geometry.tex_vertices == null) node.geometry.tex_vertices = new Vector2[node.geometry.vertices.Length];
                            if (!node.geometry.DXReadyMesh || node.geometry.tex_coord_index == null) node.geometry.tex_coord_index = new int[node.geometry.faces.Length];
                            int k = 0;
                            for (int i = 0; i < node.geometry.vertices.Length / 3; ++i)
                            {
                                // The integer quotient and remainder by 32768 are computed before
                                // conversion to float; id 40000 gives (1, 1 - 7232) = (1, -7231).
                                Vector2 tempval = new Vector2(polyids2[i] / 32768, 1 - polyids2[i] % 32768);
                                node.geometry.tex_vertices[k++] = node.geometry.tex_vertices[k++] = node.geometry.tex_vertices[k++] = tempval;
                                // Each exploded corner indexes its own texture coordinate, so
                                // corner i*3+j maps to itself.
                                node.geometry.tex_coord_index[i * 3] = i * 3;
                                node.geometry.tex_coord_index[i * 3 + 1] = i * 3 + 1;
                                node.geometry.tex_coord_index[i * 3 + 2] = i * 3 + 2;
                            }
                        }
                    }
                }
            }
			//Attach name and transform
			string nodename = ToolsIO.GetStringValue(shapeelement, "name");
			// Name and GUIName both take the name attribute.
			resulting_node.Name = nodename;
			resulting_node.GUIName = nodename;
			resulting_node.transform = ReadTransformation(shapeelement);

			if (resulting_node is InstanceNode) {
				// Only a single-material InstanceNode reads its Material here; version 2 nodes
				// read theirs inside LoadShapeVersion2.
				ReadMaterial(shapeelement.SelectSingleNode("Material"), ((InstanceNode)resulting_node).Material, loadtextures,file_mapping);
			}

			//Attach the light(s)
			foreach (XmlNode lightnode in shapeelement.SelectNodes("Light"))
			{
				LightSource light = new LightSource();
				light.Load(lightnode);
				resulting_node.LightSources.Add(light);
			}

			//Load the kids.
			foreach (XmlNode childnode in shapeelement.SelectNodes("Children/Shape"))
			{
				// Children inherit flags, format, id_offset and file_mapping unchanged.
				var childresult = LoadShape(childnode, binaries, loadtextures, flags, format, id_offset, file_mapping);
				if (childresult != null)
				{
					resulting_node.Children.Add(childresult); 
				}
			}
			return resulting_node;
		}

		/// <summary>
		/// Expands the geometry so that no vertices are shared between triangles
		/// </summary>
		/// <param name="geo">Geometry to expand in place</param>
		private static void ExplodeGeometry(ItemGeometry geo)
		{
			// The old arrays are kept so that corners can be copied from them after the fields are
			// replaced with per-corner arrays.
			var old_vertices = geo.vertices;
			var old_normals = geo.normals;
			var old_tex_vertices = geo.tex_vertices;
			var old_tex_vertices2 = geo.tex_vertices2;
			var old_tex_coord_index = geo.tex_coord_index;
			int numfaces = geo.faces.Length / 3;

			geo.vertices = new Vector3[numfaces * 3];
			if (old_normals != null) geo.normals = new Vector3[numfaces * 3];
			if (old_tex_vertices != null) geo.tex_vertices = new Vector2[numfaces * 3];
			if (old_tex_vertices2 != null) geo.tex_vertices2 = new Vector2[numfaces * 3];
			if (old_tex_coord_index != null) geo.tex_coord_index = new int[numfaces * 3];

			int src = 0;
			// src and dst advance together, so new corner dst copies the vertex that faces[dst]
			// named. Example: faces [0,1,2, 2,1,3] become [0,1,2,3,4,5] with vertices
			// [v0,v1,v2,v2,v1,v3].
			for (int dst = 0; dst < numfaces * 3; ++dst)
			{
				try
				{
					geo.vertices[dst] = old_vertices[geo.faces[src]];
					if (old_normals != null) geo.normals[dst] = old_normals[geo.faces[src]];
					// When there is a tex_coord_index, texture coordinates follow it instead of
					// the vertex index, and the index itself is rewritten to the new corner
					// number.
					if (old_tex_coord_index != null)
					{
						if (old_tex_vertices != null) geo.tex_vertices[dst] = old_tex_vertices[old_tex_coord_index[src]];
						if (old_tex_vertices2 != null) geo.tex_vertices2[dst] = old_tex_vertices2[old_tex_coord_index[src]];
						geo.tex_coord_index[src] = dst;
					}
					else
					{
						// Without a tex_coord_index, texture coordinates are looked up by the
						// vertex index.
						if (old_tex_vertices != null) geo.tex_vertices[dst] = old_tex_vertices[geo.faces[src]];
						if (old_tex_vertices2 != null) geo.tex_vertices2[dst] = old_tex_vertices2[geo.faces[src]];
					}
					geo.faces[src] = dst;
					src++;
				}
				catch (Exception)
				{
				}
			}
			// Normals make the result DXReady, and a DXReady mesh drops tex_coord_index, because
			// every array is now indexed through faces directly.
			geo.DXReadyMesh |= old_normals != null;
			if (geo.DXReadyMesh) geo.tex_coord_index = null;
		}
	}
}
