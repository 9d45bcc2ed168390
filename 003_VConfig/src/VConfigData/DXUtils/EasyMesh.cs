/*
 * Builds box, cylinder and sphere meshes as CPU-side position, normal and triangle index arrays,
 * and wraps a CPU mesh for drawing and ray picking. The static builders fill a CPUMesh centred at
 * the origin, and the constructor uploads it at once to a GPU copy. Draw and Validate rebuild the
 * GPU copy from the CPU data whenever it is missing or reports itself invalid. Ray intersection
 * always runs on the CPU data, so the CPU mesh is the one that must stay current.
 */
using System;
using System.Linq;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.D3DCompiler;

namespace VConfigData.DXUtils
{
    public class EasyMesh : IDrawableMesh
    {
        public CPUMesh CPU;
        /// <summary>
        /// Rebuilt from CPU on demand in Validate and Draw.
        /// </summary>
        GPUMesh GPU;

        /// <summary>
        /// Each face gets its own four vertices, so the 8 corners become 24 vertices and every
        /// vertex carries its face's flat normal; the box spans plus and minus half of width,
        /// height and depth around the origin.
        /// </summary>
        public static CPUMesh CreateBox(float width, float height, float depth)
        {
            var mesh = new CPUMesh(24, 12, true, false, false, false, false);

            // Unit cube corners with coordinates of plus or minus 1; corner k takes x from bit 2,
            // y from bit 1 and z from bit 0, so k=5 is (+1,-1,+1).
            float[] v = new float[]
            {
                -1, -1, -1, // 0
                -1, -1, +1, // 1
                -1, +1, -1, // 2
                -1, +1, +1, // 3

                +1, -1, -1, // 4
                +1, -1, +1, // 5
                +1, +1, -1, // 6
                +1, +1, +1, // 7
            };

            // One normal per face, in the same face order as vi below.
            float[] n = new float[]
            {
                -1, 0, 0,
                +1, 0, 0,
                0, -1, 0,
                0, +1, 0,
                0, 0, -1,
                0, 0, +1,
            };

            // Four corner numbers per face, walked round the face so the two triangles written
            // later split it along the f+0 to f+2 diagonal.
            int[] vi = new int[]
            {
                0, 1, 3, 2, // -x
                4, 6, 7, 5, // +x
                0, 4, 5, 1, // -y
                6, 2, 3, 7, // +y
                0, 2, 6, 4, // -z
                1, 5, 7, 3, // +z    
            };

            // Write cursor into Indices; it ends at 36 after six faces of two triangles each.
            int x = 0;
            for (int f = 0; f < 24; f+=4)
            {
                // f/4 is the face number; for f=4 (+x) this reads n[3..5] = (+1,0,0).
                Vector3 normal = new Vector3(n[f / 4 * 3], n[f / 4 * 3 + 1], n[f / 4 * 3 + 2]);
                for (int v12 = 0; v12 < 4; v12++)
                {
                    mesh.Normals[f + v12] = normal;
                    // Corner coordinates are scaled by the half extents; for f=4, v12=0, vi[4]=4
                    // reads (+1,-1,-1) and gives (width/2, -height/2, -depth/2).
                    mesh.Positions[f + v12] =
                        new Vector3(v[vi[f + v12] * 3] * width * 0.5f,
                                    v[vi[f + v12] * 3 + 1] * height * 0.5f,
                                    v[vi[f + v12] * 3 + 2] * depth * 0.5f);
                }
                // Two triangles (0,1,2) and (2,3,0) per face, all indexing only this face's four
                // vertices.
                mesh.Indices[x++] = f + 0;
                mesh.Indices[x++] = f + 1;
                mesh.Indices[x++] = f + 2;

                mesh.Indices[x++] = f + 2;
                mesh.Indices[x++] = f + 3;
                mesh.Indices[x++] = f + 0;
            }

            return mesh;
        }

        /// <summary>
        /// Vertices form stacks+3 rings of slices each, with ring r, slice s stored at r*slices+s,
        /// followed by the two cap centres. The first and last rings repeat the end side rings with
        /// axial normals so the caps shade flat. The radius runs linearly from radius1 at
        /// z=-length/2 to radius2 at +length/2.
        /// </summary>
        public static CPUMesh CreateCylinder(float radius1, float radius2, float length, int slices, int stacks)
        {
            var mesh = new CPUMesh(slices * (3 + stacks) + 2, slices * (2 + 2 * stacks), true, false, false, false, false);

            // The two cap centres take the last two vertex slots, after all rings.
            int cntr1 = mesh.Positions.Length - 1 - 1, cntr2 = mesh.Positions.Length - 1;

            mesh.Positions[cntr1] = new Vector3(0, 0, -length / 2f);
            mesh.Positions[cntr2] = new Vector3(0, 0, +length / 2f);

            var x = 0;
            for (int s = 0; s < slices; s++)
            {
                // Bottom cap fan over ring 0; the top fan next walks the last ring through
                // cntr1-1-s = (stacks+2)*slices + slices-1-s, in reverse slice order, which still
                // covers each adjacent pair once and gives it the opposite winding.
                mesh.Indices[x++] = cntr1;
                mesh.Indices[x++] = (s + 1) % slices;
                mesh.Indices[x++] = s;
                mesh.Indices[x++] = cntr2;
                mesh.Indices[x++] = cntr1 - 1 - (s + 1) % slices;
                mesh.Indices[x++] = cntr1 - 1 - s;

                // Slices start a quarter pi (45 degrees) round, so with slices=4 the angles are
                // 45, 135, 225 and 315 degrees and the cross-section is a square aligned with the
                // axes.
                var angle = (float)Math.PI * (2f * s / slices + 0.25f);
                var normal = new Vector3((float)Math.Cos(angle), (float)Math.Sin(angle), 0f);

                for (int st = 0; st < stacks + 3; st++)
                {
                    // The clamp maps ring st to height step sti: with stacks=2, rings 0..4 get sti
                    // 0,0,1,2,2, so rings 0 and 4 sit at the same positions as rings 1 and 3.
                    var sti = Math.Min(Math.Max(0, st - 1), stacks);
                    var sv = st * slices + s;
                    var radius = radius1 + ((radius2 - radius1) * sti) / (float)stacks;
                    mesh.Positions[sv] = new Vector3(normal.X * radius, normal.Y * radius, -length * 0.5f + length * sti / (float)stacks);
                    // Cap rings get a plus or minus z normal from the sign of their z; side rings
                    // get the outward radial normal.
                    mesh.Normals[sv] = (st == 0 || st == stacks + 2) ? new Vector3(0, 0, Math.Sign(mesh.Positions[sv].Z)) : normal;
                    // Side quads join ring st to ring st+1 for st=1..stacks, two triangles each.
                    if (st > 0 && st < stacks + 1)
                    {
                        mesh.Indices[x++] = sv;
                        mesh.Indices[x++] = (st + 1) * slices + (s + 1) % slices;
                        mesh.Indices[x++] = sv + slices;

                        mesh.Indices[x++] = sv;
                        mesh.Indices[x++] = st * slices + (s + 1) % slices;
                        mesh.Indices[x++] = (st + 1) * slices + (s + 1) % slices;
                    }
                }
            }
            return mesh;
        }

        /// <summary>
        /// Lays out stacks-1 latitude rings of slices vertices at st*slices+s, then the two poles;
        /// the first and last rings fan to the poles and the rings between are joined by quads.
        /// </summary>
        public static CPUMesh CreateSphere(float radius, int slices, int stacks)
        {
            // Fewer than two stacks would leave no ring; with stacks=2 there is exactly one ring,
            // at the equator.
            if (stacks < 2) stacks = 2;
            var mesh = new CPUMesh(slices * (stacks - 1) + 2, (stacks - 1) * slices * 2, true, false, false, false, false);


            int cntr1 = mesh.Positions.Length - 1 - 1, cntr2 = mesh.Positions.Length - 1;
            mesh.Positions[cntr1] = new Vector3(0, 0, -radius);
            mesh.Positions[cntr2] = -mesh.Positions[cntr1];

            var x = 0;

            for (int st = 0; st < stacks - 1; st++)
            {
                for (int s = 0; s < slices; s++)
                {
                    // With stacks=2 the first ring is also the last, so it gets both pole fans and
                    // no quads: 2 triangles per slice, matching the index count.
                    if (st == 0)
                    {
                        mesh.Indices[x++] = cntr1;
                        mesh.Indices[x++] = (s + 1) % slices;
                        mesh.Indices[x++] = s;                        
                    }

                    if (st == stacks - 2)
                    {
                        mesh.Indices[x++] = cntr2;
                        mesh.Indices[x++] = st * slices + s;
                        mesh.Indices[x++] = st * slices + (s + 1) % slices;
                    }
                    else
                    {
                        mesh.Indices[x++] = st * slices + s;
                        mesh.Indices[x++] = (st + 1) * slices + (s + 1) % slices;
                        mesh.Indices[x++] = (st + 1) * slices + s;

                        mesh.Indices[x++] = st * slices + s;
                        mesh.Indices[x++] = st * slices + (s + 1) % slices;
                        mesh.Indices[x++] = (st + 1) * slices + (s + 1) % slices;
                    }
                    var a1 = (float)(Math.PI * 2 * s / slices);
                    // a2 is the ring's z on the unit sphere, running from -cos(pi/stacks) up to
                    // +cos(pi/stacks); for stacks=4 the rings sit at z = -0.707, 0 and 0.707, and
                    // a2s is the ring's radius factor.
                    var a2 = -(float)Math.Cos(Math.PI * (st + 1) / stacks);
                    var a2s = (float)Math.Sqrt(1 - a2 * a2);
                    mesh.Positions[st * slices + s] = radius * new Vector3((float)Math.Cos(a1) * a2s, (float)Math.Sin(a1) * a2s, a2);
                }
            }

            // The sphere is centred at the origin, so each normalised position is its outward
            // normal, poles included.
            for (int i = 0; i < mesh.Positions.Length; i++)
                mesh.Normals[i] = Vector3.Normalize(mesh.Positions[i]);

            return mesh;
        }



        /// <summary>
        /// Creates the GPU copy immediately.
        /// </summary>
        public EasyMesh(CPUMesh mesh)
        {
            CPU = mesh;
            GPU = mesh.CreateGPUMesh();
        }

        /// <summary>
        /// Rebuilds the GPU copy if needed before it checks the semantics string.
        /// </summary>
        public bool Validate(string semantics)
        {
            if (GPU == null || !GPU.IsValid)
                GPU = CPU.CreateGPUMesh();
            return GPU.Validate(semantics);
        }

        public void Draw(ShaderSignature signature, DeviceContext context)
        {
            if (GPU == null || !GPU.IsValid)
                GPU = CPU.CreateGPUMesh();
            GPU.Draw(signature, context);
        }

        /// <summary>
        /// t starts at float.MaxValue and is passed by reference as the initial value to
        /// CPU.Intersects; the ray's direction goes before its position.
        /// </summary>
        public bool Intersects(Ray ray, out float t)
        {
            t = float.MaxValue;
            return CPU.Intersects(ray.Direction, ray.Position, ref t, false);
        }

        /// <summary>
        /// Here t comes in from the caller by reference and is handed on unchanged as the starting
        /// value.
        /// </summary>
        public bool Intersects(Ray ray, ref float t, out int faceid)
        {
            return CPU.Intersects(ray.Direction, ray.Position, ref t, out faceid, false);
        }

    }
}
