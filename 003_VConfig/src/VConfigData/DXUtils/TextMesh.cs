/*
 * Builds 3D text meshes with the Direct3D 9 D3DX text generator and copies them into a CPUMesh. A
 * shared null-reference device, created lazily under a lock, only hosts the generator. Vertices
 * are read back as position/normal pairs and indices as 16- or 32-bit values according to the mesh
 * options. Underlined or struck-out fonts get four extra vertices and two triangles forming a bar
 * across the text width. Errors are reported through Tools.CallError and yield null, and the D3DX
 * mesh is disposed whenever one was created.
 */
using System;
using System.Linq;
using SlimDX;
using SlimDX.Direct3D9;
using VConfig.Data;

namespace VConfigData.DXUtils
{
    public class TextMesh
    {
        public static Device device = null;
        /// <summary>
        /// The lock covers only the creation check; mesh generation runs outside it on a device
        /// created with the Multithreaded flag.
        /// </summary>
        static object devicelock = new object();

        /// <summary>
        /// Matches the Position|Normal vertex format, six floats and 24 bytes, so the mesh's vertex
        /// buffer can be read straight into an array of these.
        /// </summary>
        private struct PositionNormal
        {
            public const VertexFormat Format = VertexFormat.Position | VertexFormat.Normal;
            public float X;
            public float Y;
            public float Z;
            public float Nx;
            public float Ny;
            public float Nz;
            public PositionNormal(Vector3 pos, Vector3 nor)
            {
                X = pos.X;
                Y = pos.Y;
                Z = pos.Z;
                Nx = nor.X;
                Ny = nor.Y;
                Nz = nor.Z;
            }
            public Vector3 Position
            {
                get { return new Vector3(X, Y, Z); }
                set { X = value.X; Y = value.Y; Z = value.Z; }
            }
            public Vector3 Normal
            {
                get { return new Vector3(Nx, Ny, Nz); }
                set { Nx = value.X; Ny = value.Y; Nz = value.Z; }
            }
            public static int StrideSize
            {
                get { return D3DX.GetFVFVertexSize(Format); }
            }
        }

        public static CPUMesh CreateMesh(System.Drawing.Font font, string txt,
            float deviation, float extrusion, out Vector2 size)
        {
            // The glyph metrics set size: width is the sum of CellIncX and height the largest
            // BlackBoxY. Glyphs with CellIncX 0.5 and 0.6 and BlackBoxY 0.7 and 0.72 give (1.1,
            // 0.72).
            size = new Vector2(0, 0);
            lock (devicelock)
            {
                if (device == null) CreateDevice();
                // If the device could not be created, the result is null and size stays (0, 0).
                if (device == null) return null;
            }

            Mesh mesh = null;
            try
            {
                GlyphMetricsFloat[] metrics;
                mesh = Mesh.CreateText(device, font, txt, 0.01f, 0.01f, out metrics);
                foreach (var m in metrics) size = new Vector2(size.X +m.CellIncX, Math.Max(size.Y,m.BlackBoxY));
                
                if (mesh == null) return null;
                CPUMesh cpumesh;
                if ((font.Underline || font.Strikeout) && metrics.Length>0)
                {
                    // The bar's four vertices and two faces come after the D3DX data, so the copy
                    // loops below, which fill from index 0, do not overwrite them.
                    cpumesh = new CPUMesh(mesh.VertexCount + 4, mesh.FaceCount + 2, true, false, false, false, false);
                    int addex = mesh.VertexCount;
                    // For font size 10, an underline spans y from -0.15 to -0.195; a strikeout
                    // spans 0.23 to 0.276 and wins when both styles are set.
                    float bot = -font.Size * 0.015f; float top = bot * 1.3f;
                    if (font.Strikeout) { top = font.Size * 0.023f; bot = top * 1.2f; }

                    cpumesh.Positions[addex + 0] = new Vector3(0, top, 0);
                    cpumesh.Positions[addex + 1] = new Vector3(size.X, top, 0);
                    cpumesh.Positions[addex + 2] = new Vector3(size.X, bot, 0);
                    cpumesh.Positions[addex + 3] = new Vector3(0, bot, 0);
                    for (int i = 0; i < 4; i++)
                        cpumesh.Normals[addex + i] = new Vector3(0, 0, 1);
                    for (int i = 0; i < 6; i++)
                        cpumesh.Indices[mesh.FaceCount * 3 + i] = (new int[] { addex + 0, addex + 1, addex + 2, addex + 0, addex + 2, addex + 3 })[i];

                }
                else
                {
                    cpumesh = new CPUMesh(mesh.VertexCount, mesh.FaceCount, true, false, false, false, false);
                }

                // Only position/normal vertices are accepted; any other format throws into the
                // catch and yields null.
                if (mesh.VertexFormat == (VertexFormat.Position | VertexFormat.Normal))
                {
                    PositionNormal[] pns = ReadVertexBufferData<PositionNormal>(mesh);
                    for (int i = 0; i < pns.Length; i++)
                    {
                        cpumesh.Positions[i] = pns[i].Position;
                        cpumesh.Normals[i] = pns[i].Normal;
                    }

                    // The Use32Bit flag tells whether the index buffer holds 32-bit or 16-bit
                    // values, so it must be read with the matching element type.
                    if ((mesh.CreationOptions & MeshFlags.Use32Bit) > 0)
                    {
                        var tris = ReadIndexBufferData<int>(mesh);
                        for (int i = 0; i < tris.Length; i++)
                            cpumesh.Indices[i] = tris[i];
                    }
                    else
                    {
                        var shorttris = ReadIndexBufferData<ushort>(mesh);
                        for (int i = 0; i < shorttris.Length; i++)
                            cpumesh.Indices[i] = shorttris[i];
                    }
                }
                else
                {
                    throw new Exception("Textmesh vertex format not PositionNormal!?");
                }
                return cpumesh;
            }
            catch (Exception ex)
            {
                // Failures become a warning, and control falls through to the null return after
                // the finally block.
                Tools.CallError("Invalid txt mesh: " + txt + " - " + ex.Message, 12391, ErrorLevel.Warning, ex);
            }
            finally
            {
                // Errors from disposing are swallowed so they cannot replace the result or the
                // reported error.
                try { if (mesh != null) mesh.Dispose(); }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// A NullReference device with a 1×1 windowed back buffer renders nothing; it only hosts
        /// D3DX mesh generation. On failure the error is reported and device stays null.
        /// </summary>
        private static void CreateDevice()
        {
            try
            {
                device = null;
                Direct3D direct3d = new Direct3D();
                PresentParameters presentParams = new PresentParameters();
                presentParams.Windowed = true;
                presentParams.BackBufferHeight = presentParams.BackBufferWidth = 1;
                presentParams.BackBufferFormat = SlimDX.Direct3D9.Format.A8R8G8B8;
                device = new Device(direct3d, 0, SlimDX.Direct3D9.DeviceType.NullReference, Calbedex.DBGUI.devicecontrol.Handle,
                    CreateFlags.MixedVertexProcessing | CreateFlags.Multithreaded, presentParams);
            }
            catch (Exception ex)
            {
                Tools.CallError("Error creating device for text meshes: " + ex.Message, 8571, ErrorLevel.Exception);
                device = null;
            }
        }

        /// <summary>
        /// Locks the vertex buffer read-only and reads VertexCount elements, so T must match the
        /// vertex size exactly.
        /// </summary>
        private static T[] ReadVertexBufferData<T>(Mesh mesh) where T : struct
        {
            var readdata = new T[mesh.VertexCount];
            using (var stream = mesh.LockVertexBuffer(LockFlags.ReadOnly))
            {
                stream.ReadRange<T>(readdata, 0, readdata.Length);
            }
            mesh.UnlockVertexBuffer();
            return readdata;
        }

        /// <summary>
        /// Reads three indices per face, so T must match the index width chosen by the caller.
        /// </summary>
        private static T[] ReadIndexBufferData<T>(Mesh mesh) where T : struct
        {
            var readdata = new T[mesh.FaceCount * 3];
            using (var stream = mesh.LockIndexBuffer(LockFlags.ReadOnly))
            {
                stream.ReadRange<T>(readdata, 0, readdata.Length);
            }
            mesh.UnlockIndexBuffer();
            return readdata;
        }
    }
}
