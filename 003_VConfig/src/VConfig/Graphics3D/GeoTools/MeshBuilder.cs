/*
 * Holds an editable indexed triangle mesh: position-normal-texture vertices, plus faces naming
 * three vertex indices whose order sets the winding. Meshes merge by appending vertices and
 * shifting incoming face indices by the current vertex count. Other methods convert to other
 * formats, weld or unweld, compute normals and box-project texture coordinates. The bounding box
 * is cached lazily; methods that add or move vertices mark it stale, and code that edits the
 * public lists directly must call SetDirty itself.
 */
using System;
using System.Collections.Generic;
using SlimDX;
using SlimDX.Direct3D9;using VConfigData.Graphics3D.GeoTools;
using VConfigData.DXUtils;
using VConfigData;


namespace VConfig.Graphics3D.GeoTools
{
    public class MeshBuilder
    {
        /// <summary>
        /// The cross product of (b - a) and (c - a) points to the front side that CalcNormals uses.
        /// </summary>
        public struct Face
        {
            public int a, b, c;
            public Face(int ta, int tb, int tc)
            {
                a = ta;
                b = tb;
                c = tc;
            }
        }
        public List<CustomVertex.PositionNormalTextured> Vertices;
        public List<Face> Faces;

        /// <summary>
        /// Set by structural changes and cleared when AABBox rebuilds the box.
        /// </summary>
        bool dirtyAABB;
        AABBox aabbox;

        public MeshBuilder()
        {

            Vertices = new List<CustomVertex.PositionNormalTextured>();
            Faces = new List<Face>();
            SetDirty();

        }
        public void Clear()
        {
            SetDirty();
            Vertices.Clear();
            Faces.Clear();
        }

        public void SetDirty()
        {
            dirtyAABB = true;

        }

        /// <summary>
        /// Positions go through the full transform; normals go through TransformNormal, which drops
        /// translation, and are not renormalised. Texture coordinates stay zero when TCoords1 is
        /// absent. Indices are read in triples and shifted by the old vertex count.
        /// </summary>
        public void AddCPUMesh(CPUMesh cpu, Matrix transform)
        {
            int startindex = Vertices.Count;
            for (int i = 0; i < cpu.Positions.Length; i++)
            {
                CustomVertex.PositionNormalTextured v;
                v = new CustomVertex.PositionNormalTextured();
                v.Position = Vector3.TransformCoordinate(cpu.Positions[i], transform);
                if (cpu.Normals != null) v.Normal = Vector3.TransformNormal(cpu.Normals[i], transform);
                if (cpu.TCoords1 != null)
                {
                    v.Tu = cpu.TCoords1[i].X;
                    v.Tv = cpu.TCoords1[i].Y;


                }
                Vertices.Add(v);
            }
            for (int i = 0; i < cpu.Indices.Length; i += 3)
            {
                Faces.Add(new Face(cpu.Indices[i] + startindex, cpu.Indices[i + 1] + startindex, cpu.Indices[i + 2] + startindex));
            }
            SetDirty();

        }

        /// <summary>
        /// Keeps normals and texture coordinates. With 10 existing vertices, an incoming face
        /// (0,1,2) becomes (10,11,12).
        /// </summary>
        public void AddMesh(MeshBuilder mesh, Vector3 translation)
        {
            int startindex = Vertices.Count;
            foreach (CustomVertex.PositionNormalTextured vertex in mesh.Vertices)
            {
                CustomVertex.PositionNormalTextured newvertex = vertex;
                Vector3 newpos = (vertex.Position + translation);
                newvertex.Position = newpos;
                Vertices.Add(newvertex);
            }
            foreach (Face f in mesh.Faces)
            {
                Faces.Add(new Face(f.a + startindex, f.b + startindex, f.c + startindex));
            }
            SetDirty();
        }
        /// <summary>
        /// Only positions are transformed, and normals are copied unchanged. flipfaces swaps b and
        /// c to reverse each copied face's winding.
        /// </summary>
        public void AddMesh(MeshBuilder mesh, Matrix transform, bool flipfaces = false)
        {
            int startindex = Vertices.Count;
            foreach (CustomVertex.PositionNormalTextured vertex in mesh.Vertices)
            {
                CustomVertex.PositionNormalTextured newvertex = vertex;
                Vector3 newpos = Vector3.TransformCoordinate(vertex.Position, transform);
                newvertex.Position = newpos;
                Vertices.Add(newvertex);
            }
            if (flipfaces)
            {
                foreach (Face f in mesh.Faces)
                {
                    Faces.Add(new Face(f.a + startindex, f.c + startindex, f.b + startindex));
                }
            }
            else
            {
                foreach (Face f in mesh.Faces)
                {
                    Faces.Add(new Face(f.a + startindex, f.b + startindex, f.c + startindex));
                }
            }

            SetDirty();
        }

        public void AddMesh(MeshBuilder mesh)
        {
            int startindex = Vertices.Count;
            foreach (CustomVertex.PositionNormalTextured vertex in mesh.Vertices)
            {
                Vertices.Add(vertex);
            }
            foreach (Face f in mesh.Faces)
            {
                Faces.Add(new Face(f.a + startindex, f.b + startindex, f.c + startindex));
            }

            SetDirty();
        }


        /// <summary>
        /// Only positions, in double precision, and triangle indices are carried over.
        /// </summary>
        public QuadMesh ToQuadMesh()
        {
            QuadMesh mymesh = new QuadMesh(Vertices.Count, Faces.Count);
            foreach (CustomVertex.PositionNormalTextured vertex in Vertices)
            {
                mymesh.AddVertex(vertex.Position.ToDouble3());
            }
            foreach (Face f in Faces)
            {
                mymesh.AddFace(f.a, f.b, f.c);
            }
            return mymesh;
        }

        public AABBox AABBox
        {
            get
            {
                // Rebuilt from all positions on first access or after SetDirty; otherwise the same
                // cached instance is returned to every caller.
                if (dirtyAABB || aabbox == null)
                {

                    aabbox = new AABBox();
                    foreach (CustomVertex.PositionNormalTextured vertex in Vertices)
                    {
                        aabbox.Expand(vertex.Position);
                    }
                    dirtyAABB = false;
                }
                return aabbox;
            }

        }

        /// <summary>
        /// Indices are flattened three per face in face order; the flags decide which arrays are
        /// filled.
        /// </summary>
        public CPUMesh GenerateCPUMesh(bool normals = true, bool texcoords = true)
        {
            CPUMesh mymesh = new CPUMesh(Vertices.Count, Faces.Count, normals, texcoords, false, false, false);
            for (int i = 0; i < Vertices.Count; i++)
            {
                CustomVertex.PositionNormalTextured vert = Vertices[i];
                mymesh.Positions[i] = vert.Position;
                if (normals) mymesh.Normals[i] = vert.Normal;
                if (texcoords) mymesh.TCoords1[i] = new Vector2(vert.Tu, vert.Tv);
            }
            for (int i = 0, j = 0; i < Faces.Count; i++)
            {
                Face f = Faces[i];
                mymesh.Indices[j++] = f.a;
                mymesh.Indices[j++] = f.b;
                mymesh.Indices[j++] = f.c;
            }
            return mymesh;
        }

        public ItemGeometry ToItemGeometry()
        {

            ItemGeometry geom = new ItemGeometry();
            geom.vertices = new Vector3[Vertices.Count];
            Vector3[] Arr_normals = new Vector3[Vertices.Count];
            Vector2[] Arr_tex = new Vector2[Vertices.Count];
            geom.faces = new int[Faces.Count * 3];

            for (int i = 0; i < Vertices.Count; i++)
            {
                CustomVertex.PositionNormalTextured vert = Vertices[i];
                geom.vertices[i] = vert.Position;
                Arr_normals[i] = vert.Normal;
                // V is flipped as 1 - Tv, and the texture index list mirrors the vertex index list
                // corner by corner.
                Arr_tex[i] = new SlimDX.Vector2(vert.Tu, 1 - vert.Tv);
            }
            geom.normals = Arr_normals;
            geom.tex_vertices = Arr_tex;
            geom.tex_coord_index = new int[Faces.Count * 3];
            int j = 0;
            foreach (Face f in Faces)
            {
                geom.faces[j] = f.a;
                geom.tex_coord_index[j++] = f.a;
                geom.faces[j] = f.b;
                geom.tex_coord_index[j++] = f.b;
                geom.faces[j] = f.c;
                geom.tex_coord_index[j++] = f.c;
            }
            geom.DXReadyMesh = true;
            return geom;
        }

        /// <summary>
        /// Gives every face three fresh vertex copies, so afterwards the count is three times the
        /// face count and vertices no face used are gone. A quad of 4 vertices and 2 faces becomes
        /// 6 vertices.
        /// </summary>
        public void Unweld()
        {
            SetDirty();
            CustomVertex.PositionNormalTextured[] oldverts = Vertices.ToArray();
            Vertices.Clear();
            Vertices.Capacity = Faces.Count * 3;
            Faces.Capacity = Faces.Count;
            for (int i = 0; i < Faces.Count; i++)
            {
                Face f = Faces[i];
                CustomVertex.PositionNormalTextured v1 = oldverts[f.a];
                CustomVertex.PositionNormalTextured v2 = oldverts[f.b];
                CustomVertex.PositionNormalTextured v3 = oldverts[f.c];
                f.a = Vertices.Count; Vertices.Add(v1);
                f.b = Vertices.Count; Vertices.Add(v2);
                f.c = Vertices.Count; Vertices.Add(v3);
                Faces[i] = f;
            }
        }

        /// <summary>
        /// Zero position tolerance with infinite normal and texture tolerances selects the hashed
        /// exact-position path, which shrinks the vertex list. Any other combination uses a
        /// pairwise scan that only remaps indices. Either way, faces are remapped and deduplicated
        /// afterwards.
        /// </summary>
        public void Weld(float diffpos, float diffnormal, float difftex)
        {
            int[] oldnews = new int[Vertices.Count];
            if (diffpos == 0 && Single.PositiveInfinity == diffnormal && Single.PositiveInfinity == difftex)
            {
                Dictionary<Vector3, int> hashtable = new Dictionary<Vector3, int>();
                List<CustomVertex.PositionNormalTextured> newtable = new List<CustomVertex.PositionNormalTextured>();
                for (int i = 0; i < Vertices.Count; i++)
                {
                    int newix = 0;
                    if (!hashtable.TryGetValue(Vertices[i].Position, out newix))
                    {
                        // The first vertex seen at a position survives, keeping its normal and
                        // texture coordinates.
                        newix = newtable.Count;
                        hashtable[Vertices[i].Position] = newix;
                        newtable.Add(Vertices[i]);
                    }
                    oldnews[i] = newix;
                }
                // Integer math: with 100 vertices, welding proceeds only if at most 90 unique
                // positions remain; with 91 it returns before the faces are touched.
                if ((Vertices.Count * 9 / 10) < newtable.Count) return; //don't weld if less than 10% welded...
                Vertices = newtable;

            }
            else
            {

                // Normalising first makes the normal tolerance compare directions; it changes
                // stored normals even when nothing welds.
                for (int i = 0; i < Vertices.Count; i++)
                {
                    CustomVertex.PositionNormalTextured vert = Vertices[i];
                    Vector3 normal = vert.Normal;
                    normal.Normalize();
                    vert.Normal = normal;
                    Vertices[i] = vert;
                    oldnews[i] = i;
                }


                // Each later vertex not yet remapped points at the first earlier one within all
                // three tolerances. The comparisons are strict, so a zero tolerance matches
                // nothing. Remapped vertices stay in the list.
                for (int i = 0; i < Vertices.Count; i++)
                    for (int j = i + 1; j < Vertices.Count; j++)
                    {
                        CustomVertex.PositionNormalTextured v1 = Vertices[i];
                        CustomVertex.PositionNormalTextured v2 = Vertices[j];
                        if (oldnews[j] == j)
                        {
                            if ((v1.Position - v2.Position).Length() < diffpos)
                                if ((v1.Normal - v2.Normal).Length() < diffnormal)
                                    if (Math.Abs(v1.Tu - v2.Tu) < difftex && Math.Abs(v1.Tv - v2.Tv) < difftex)
                                    {
                                        oldnews[j] = i;
                                    }
                        }
                    }
            }
            for (int i = 0; i < Faces.Count; i++)
            {
                int a = oldnews[Faces[i].a];
                int b = oldnews[Faces[i].b];
                int c = oldnews[Faces[i].c];
                Faces[i] = new Face(a, b, c);
            }
            OrderFacesAndRemoveDuplicates();
        }


        /// <summary>
        /// Each face adds its unit normal to its three vertices, so every face counts equally
        /// whatever its area. The cross product (b - a) × (c - b) has the same direction as (b - a)
        /// × (c - a).
        /// </summary>
        public void CalcNormals()
        {
            SetDirty();
            for (int i = 0; i < Vertices.Count; i++)
            {
                CustomVertex.PositionNormalTextured vert = Vertices[i];
                Vector3 normal = new Vector3();
                vert.Normal = normal;
                Vertices[i] = vert;
            }
            foreach (Face f in Faces)
            {
                CustomVertex.PositionNormalTextured vert1 = Vertices[f.a];
                CustomVertex.PositionNormalTextured vert2 = Vertices[f.b];
                CustomVertex.PositionNormalTextured vert3 = Vertices[f.c];
                Vector3 tempnorm = Vector3.Cross(vert2.Position - vert1.Position, vert3.Position - vert2.Position);
                tempnorm.Normalize();
                vert1.Normal = vert1.Normal + tempnorm;
                Vertices[f.a] = vert1;
                vert2.Normal = vert2.Normal + tempnorm;
                Vertices[f.b] = vert2;
                vert3.Normal = vert3.Normal + tempnorm;
                Vertices[f.c] = vert3;
            }
            for (int i = 0; i < Vertices.Count; i++)
            {
                CustomVertex.PositionNormalTextured vert = Vertices[i];
                Vector3 normal = vert.Normal;
                normal.Normalize();
                vert.Normal = normal;
                Vertices[i] = vert;
            }
        }

        /// <summary>
        /// Rotating indices until the smallest comes first keeps the winding: (5,2,7) becomes
        /// (2,7,5). Sorting then groups equal faces, and one pass keeps the first of each run in
        /// place. Opposite windings such as (2,5,7) stay distinct.
        /// </summary>
        public void OrderFacesAndRemoveDuplicates()
        {
            // Also keeps Faces[0] below from failing on an empty list.
            if (Faces.Count < 2) return;
            Face tempF;

            for (int i = Faces.Count - 1; i >= 0; i--)
            {
                Face f = Faces[i];
                if (f.a > f.b || f.a > f.c)
                {
                    do
                    {
                        int temp = f.a;
                        f.a = f.b;
                        f.b = f.c;
                        f.c = temp;
                    } while (f.a > f.b || f.a > f.c);
                    Faces[i] = f;
                }
            }
            Faces.Sort(
                delegate(Face x, Face y)
                {
                    int n = x.a.CompareTo(y.a);
                    if (n == 0) n = x.b.CompareTo(y.b);
                    if (n == 0) n = x.c.CompareTo(y.c);
                    return n;
                });
            int j = 1;
            tempF = Faces[0];
            for (int i = 1; i < Faces.Count; i++)
            {
                Face newF = Faces[i];
                if (newF.a != tempF.a || newF.b != tempF.b || newF.c != tempF.c)
                {
                    Faces[j++] = newF;
                    tempF = newF;
                }
            }
            Faces.RemoveRange(j, Faces.Count - j);
        }

        /// <summary>
        /// The dominant normal axis picks the other two world axes as texture directions, so
        /// normals must be set first. The face pass skips vertices no face uses and rewrites shared
        /// ones with the same result.
        /// </summary>
        public void BoxTexture(float texturescale, bool vertexbased)
        {
            if (vertexbased)
            {
                for (int i = 0; i < Vertices.Count; i++)
                {
                    BoxTextureVertex(texturescale, i);
                }
            }
            else
            {
                foreach (Face f in Faces)
                {
                    BoxTextureVertex(texturescale, f.a);
                    BoxTextureVertex(texturescale, f.b);
                    BoxTextureVertex(texturescale, f.c);
                }
            }
        }

        private void BoxTextureVertex(float scale, int i)
        {
            CustomVertex.PositionNormalTextured vert = Vertices[i];
            float absx = Math.Abs(vert.Normal.X);
            float absy = Math.Abs(vert.Normal.Y);
            float absz = Math.Abs(vert.Normal.Z);
            // Ties fall through: equal X and Y use the Y projection, and equal Y and Z use the Z
            // one.
            if (absx > absy && absx > absz)
            {
                vert.Tu = vert.Z * scale;
                vert.Tv = vert.Y * scale;
            }
            else
            {
                if (absy > absz)
                {
                    vert.Tu = vert.X * scale;
                    vert.Tv = vert.Z * scale;
                }
                else
                {
                    vert.Tu = vert.X * scale;
                    vert.Tv = vert.Y * scale;
                }
            }
            Vertices[i] = vert;
        }

        /// <summary>
        /// Each axis is handled on its own, and coordinates equal to the centre go the negative
        /// way. With centre 0 and offset (1,1,1), (2,-3,0) becomes (3,-4,-1).
        /// </summary>
        public void MoveApart(Vector3 center, Vector3 offset)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                CustomVertex.PositionNormalTextured vert = Vertices[i];

                // do it for each coordinate!    We need to be cube-looking by zero-width cutouts!
                vert.X = vert.X + (vert.X > center.X ? offset.X : -offset.X);
                vert.Y = vert.Y + (vert.Y > center.Y ? offset.Y : -offset.Y);
                vert.Z = vert.Z + (vert.Z > center.Z ? offset.Z : -offset.Z);
                Vertices[i] = vert;
            }
            SetDirty();
        }







        /// <summary>
        /// Joins a circle of radius at y 0 to a width by height rectangle at y length, both in x-z.
        /// slices is rounded up to a multiple of four, so 10 becomes 12 with 3 per side. Model 2
        /// pairs each circle point with an interpolated rectangle point, model 1 with a whole
        /// corner, and any other value uses four shared corners.
        /// </summary>
        public static MeshBuilder CreateRoundSquareConversion(float radius, float width, float height, float length, int slices, int tesselationmodel, bool backfaces)
        {
            MeshBuilder tempmesh = new MeshBuilder();

            int slicesizes = (slices + 3) / 4;
            slices = slicesizes * 4;

            float[] cornersx = new float[] { 1, 1, -1, -1 };
            float[] cornersy = new float[] { 1, -1, -1, 1 };

            if (tesselationmodel == 2)
            {

                //Square version!

                for (int i = 0; i < slices; i++)
                {
                    // Even indices hold circle points and odd indices rectangle points; the extra
                    // 45 degrees aligns the first quarter with the side from corner (1,1) to
                    // (1,-1).
                    float angle = (float)((-i + 0.5f) * Math.PI * 2 / slices + Math.PI*0.25);
                    tempmesh.Vertices.Add(new CustomVertex.PositionNormalTextured((float)Math.Cos(angle) * radius, 0, (float)Math.Sin(angle) * radius, 0, 0, 0, 0, 0));
                    //find the interpolation between the nearest two squares.
                    int i1 = i / slicesizes;
                    int i2 = (i / slicesizes + 1) % 4;
                    // With 3 per side, i 4 gives i1 1, i2 2 and f 1/3, which puts the point at x =
                    // width/6, z = -height/2.
                    float f = (float)(i % slicesizes) / (float)slicesizes;
                    tempmesh.Vertices.Add(new CustomVertex.PositionNormalTextured((cornersx[i1] * (1 - f) + cornersx[i2] * f) * width / 2, length, (cornersy[i1] * (1 - f) + cornersy[i2] * f) * height / 2, 0, 0, 0, 0, 0));

                    // The modulo wraps the last quad back to vertices 0 and 1.
                    tempmesh.Faces.Add(new Face(i * 2, (i * 2 + 2) % (slices * 2), i * 2 + 1));
                    tempmesh.Faces.Add(new Face((i * 2 + 2) % (slices * 2), (i * 2 + 3) % (slices * 2), i * 2 + 1));

                }
            }
            else if (tesselationmodel == 1)
            {
                for (int i = 0; i < slices; i++)
                {
                    float angle = (float)((-i + 0.5f) * Math.PI * 2 / slices + Math.PI / 2);
                    float nx = (float)Math.Sin(angle);
                    float nz = (float)Math.Cos(angle);
                    tempmesh.Vertices.Add(new CustomVertex.PositionNormalTextured(nz * radius, 0, nx * radius, nz, 0, nx, 0, 0));
                    // Every circle point in a quarter pairs with that quarter's corner, so each
                    // slice adds one triangle.
                    tempmesh.Vertices.Add(new CustomVertex.PositionNormalTextured(cornersx[i / slicesizes] * width / 2, length, cornersy[i / slicesizes] * height / 2, nz, 0, nx, 0, 0));


                    tempmesh.Faces.Add(new Face(i * 2 + 1, i * 2, (i * 2 + 2) % (slices * 2)));
                    if (i % slicesizes == 0)
                    {
                        // At the start of each quarter, this triangle fills the flat side from the
                        // previous corner; for i 0 the index wraps to the last vertex.
                        tempmesh.Faces.Add(new Face(i * 2, i * 2 + 1, (i * 2 - 1 + slices * 2) % (slices * 2)));
                    }
                }
            }
            else
            {
                // Corners take indices 0–3 in the order of cornersx and cornersy, and circle
                // points start at 4.
                tempmesh.Vertices.Add(new CustomVertex.PositionNormalTextured(width / 2, length, height / 2, 0, 0, 0, 0, 0));
                tempmesh.Vertices.Add(new CustomVertex.PositionNormalTextured(width / 2, length, -height / 2, 0, 0, 0, 0, 0));
                tempmesh.Vertices.Add(new CustomVertex.PositionNormalTextured(-width / 2, length, -height / 2, 0, 0, 0, 0, 0));
                tempmesh.Vertices.Add(new CustomVertex.PositionNormalTextured(-width / 2, length, height / 2, 0, 0, 0, 0, 0));

                for (int i = 0; i < slices; i++)
                {
                    float angle = (float)((-i + 0.5f) * Math.PI * 2 / slices + Math.PI / 2);
                    tempmesh.Vertices.Add(new CustomVertex.PositionNormalTextured((float)Math.Cos(angle) * radius, 0, (float)Math.Sin(angle) * radius, 0, 0, 0, 0, 0));

                    tempmesh.Faces.Add(new Face(i / slicesizes , 4+ i, 4+(i + 1) % slices));
                    if (i % slicesizes==0)
                    {
                        // The previous corner is (quarter + 3) % 4, so quarter 0 links back to
                        // corner 3.
                        tempmesh.Faces.Add(new Face(i / slicesizes, (i/slicesizes+3)%4 , 4+ i));
                    }
                }
            }
            

            // Normals are computed before the reversed copies exist, so they follow the front
            // faces only.
            tempmesh.CalcNormals();
            if (backfaces)
            {

                // Counting first ensures only the original faces are mirrored.
                int fcount = tempmesh.Faces.Count;
                for (int i = 0; i < fcount; i++)
                    tempmesh.Faces.Add(new Face(tempmesh.Faces[i].a, tempmesh.Faces[i].c, tempmesh.Faces[i].b));
            }
            return tempmesh;
        }

    }

}
