/*
 * Keeps positions, plus optional normals, texture coordinates and packed colours, in CPU-side
 * lists, and uploads each attribute into its own Direct3D 11 vertex buffer at draw time. An
 * optional attribute exists from its first Add call and must match the position count before any
 * draw. Each Last*Count field holds the element count last uploaded, and a buffer is rebuilt only
 * when that count changes, so edits that keep the count stay unseen until a Reset sets it to -1.
 * Every Draw builds a new input layout from the attributes present, binds the buffers to
 * consecutive slots, issues the draw and disposes the layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SlimDX;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D11;
using SlimDX.DXGI;

using VConfig.Data;

using Buffer = SlimDX.Direct3D11.Buffer;

namespace VConfigData.DXUtils
{
    public class SimpleVertexBuffer : IDrawableMesh
    {
        protected List<Vector3> Positions;
        protected List<Vector3> Normals;
        protected List<Vector2> TCoords;
        protected List<UInt32> Colors;

        /// <summary>
        /// -1 means the matching attribute has not been uploaded since construction or its last
        /// Reset, so the next Draw uploads it.
        /// </summary>
        protected int LastPositionCount;
        protected int LastNormalCount;
        protected int LastTCoordCount;
        protected int LastColorCount;

        /// <summary>
        /// One GPU buffer per attribute, bound to separate input slots rather than interleaved.
        /// </summary>
        protected Buffer PBuffer = null, NBuffer = null, TBuffer = null, CBuffer = null;

        public SimpleVertexBuffer(int vertexcount = 0)
        {
            // The capacity chosen here is later used as the initial capacity of any optional
            // attribute list.
            Positions = (vertexcount > 0) ? new List<Vector3>(vertexcount) : new List<Vector3>();

            LastPositionCount = LastNormalCount = LastTCoordCount = LastColorCount = -1;
        }

        /// <summary>
        /// Releases any GPU buffers still held when the object is collected without DisposeBuffers
        /// having been called.
        /// </summary>
        ~SimpleVertexBuffer()
        {
            DisposeBuffers();
        }

        public void DisposeBuffers()
        {
            if (PBuffer != null) PBuffer.Dispose();
            if (NBuffer != null) NBuffer.Dispose();
            if (TBuffer != null) TBuffer.Dispose();
            if (CBuffer != null) CBuffer.Dispose();
            // Nulling the fields makes a repeated call a no-op.
            PBuffer = NBuffer = TBuffer = null;
            CBuffer = null;
        }

        public bool HasNormals { get { return (Normals != null); } }
        public bool HasTCoords { get { return (TCoords != null); } }
        public bool HasColors { get { return (Colors != null); } }
        public void AddPosition(Vector3 v)
        {
            Positions.Add(new Vector3(v.X, v.Y, v.Z));
        }
        public void AddPosition(float x, float y, float z)
        {
            Positions.Add(new Vector3(x, y, z));
        }
        public void AddNormal(Vector3 v)
        {
            // The first normal creates the list, sized to the positions' capacity, and from then
            // on HasNormals is true and Draw requires one normal per position.
            if (Normals == null) Normals = new List<Vector3>(Positions.Capacity);
            Normals.Add(new Vector3(v.X, v.Y, v.Z));
        }
        public void AddTCoord(Vector2 v)
        {
            if (TCoords == null) TCoords = new List<Vector2>(Positions.Capacity);
            TCoords.Add(new Vector2(v.X, v.Y));
        }
        public void AddTCoord(float u, float v)
        {
            if (TCoords == null) TCoords = new List<Vector2>(Positions.Capacity);
            TCoords.Add(new Vector2(u, v));
        }
        public void AddColor(UInt32 c)
        {
            if (Colors == null) Colors = new List<UInt32>(Positions.Capacity);
            Colors.Add(c);
        }
        public void AddColor(int c)
        {
            if (Colors == null) Colors = new List<UInt32>(Positions.Capacity);
            Colors.Add((UInt32)c);
        }
        public void AddColor(Vector3 v)
        {
            if (Colors == null) Colors = new List<uint>(Positions.Capacity);
            // Color4 converts the RGB vector into a packed ARGB integer, the same 32-bit form the
            // other AddColor overloads take.
            UInt32 c = (UInt32)(new Color4(v)).ToArgb();
            Colors.Add(c);
        }

        public void ResetPositions()
        {
            Positions.Clear();
            // Setting the count to -1 forces a re-upload even if the same number of positions is
            // added again.
            LastPositionCount = -1;
        }
        public void ResetNormals()
        {
            if (Normals != null) Normals.Clear();
            LastNormalCount = -1;
        }
        public void ResetTCoords()
        {
            if (TCoords != null) TCoords.Clear();
            LastTCoordCount = -1;
        }
        public void ResetColors()
        {
            if (Colors != null) Colors.Clear();
            LastColorCount = -1;
        }

        /// <summary>
        /// Builds an immutable-to-CPU default-usage buffer of stride × length bytes from the array,
        /// e.g. 100 positions at stride 12 make a 1200-byte buffer.
        /// </summary>
        private Buffer GetVertexBuffer<T>(T[] data, int stride) where T : struct
        {
            var stream = new DataStream(data, true, false);
            var vertexbuffer = new Buffer(VConfig.Data.DB.device, stream,
                stride * data.Length, ResourceUsage.Default, BindFlags.VertexBuffer,
                CpuAccessFlags.None, ResourceOptionFlags.None, stride);
            return vertexbuffer;
        }

        public void Draw(PrimitiveMode primitivetype, ShaderSignature signature, DeviceContext context)
        {
            // All count checks run before any upload, so a mismatch throws without touching GPU
            // state.
            if (Normals != null)
                if (Normals.Count != Positions.Count)
                    throw new Exception("SimpleVertexBuffer: Wrong amount of normals - "
                                            + Normals.Count + "!=" + Positions.Count);
            if (TCoords != null)
                if (TCoords.Count != Positions.Count)
                    throw new Exception("SimpleVertexBuffer: Wrong amount of tcoords - "
                                            + TCoords.Count + "!=" + Positions.Count);
            if (Colors != null)
                if (Colors.Count != Positions.Count)
                    throw new Exception("SimpleVertexBuffer: Wrong amount of colors - "
                                            + Colors.Count + "!=" + Positions.Count);
            // With no positions nothing is drawn, but attributes that already have elements still
            // fail the checks above.
            if (Positions.Count == 0) return;

            // A buffer is rebuilt only when the count changes, so the old one is disposed first.
            if (LastPositionCount != Positions.Count)
            {
                if (PBuffer != null) PBuffer.Dispose();
                PBuffer = GetVertexBuffer(Positions.ToArray(), 3*4);
                
                LastPositionCount = Positions.Count;
            }

            var vbs = new List<VertexBufferBinding>();
            // Positions always use slot 0 with a 12-byte stride (three floats).
            vbs.Add(new VertexBufferBinding(PBuffer, 3 * 4, 0));

            var lilelements = new List<InputElement>();
            lilelements.Add(new InputElement("POSITION", 0, Format.R32G32B32_Float, 0));
            
            if (Normals != null) {
                if (LastNormalCount != Normals.Count) {
                    if (NBuffer != null) NBuffer.Dispose();
                    NBuffer = GetVertexBuffer(Normals.ToArray(), 3 * 4);
                    
                }
                LastNormalCount = Normals.Count;
                // Using vbs.Count as the slot ties each element to the binding added next; with
                // normals and colours but no texture coordinates, normals go to slot 1 and colours
                // to slot 2.
                lilelements.Add(new InputElement("NORMAL", 0, Format.R32G32B32_Float, vbs.Count));
                vbs.Add(new VertexBufferBinding(NBuffer, 3 * 4, 0));
            }
            if (TCoords != null) {
                if (LastTCoordCount != TCoords.Count) {
                    if (TBuffer != null) TBuffer.Dispose();
                    TBuffer = GetVertexBuffer(TCoords.ToArray(), 2 * 4);
                }
                LastTCoordCount = TCoords.Count;
                lilelements.Add(new InputElement("TEXCOORD", 0, Format.R32G32_Float, vbs.Count));
                vbs.Add(new VertexBufferBinding(TBuffer, 2 * 4, 0));
            }
            if (Colors != null)
            {
                if (LastColorCount != Colors.Count)
                {
                    if (CBuffer != null) CBuffer.Dispose();
                    CBuffer = GetVertexBuffer(Colors.ToArray(), 4);
                }
                LastColorCount = Colors.Count;
                // Packed 0xAARRGGBB values are stored little-endian as bytes B, G, R, A, which
                // matches B8G8R8A8_UNorm.
                lilelements.Add(new InputElement("COLOR", 0, Format.B8G8R8A8_UNorm, vbs.Count));
                vbs.Add(new VertexBufferBinding(CBuffer, 1 * 4, 0));
            }
            // The layout depends on the shader signature passed in, so it is built per call and
            // disposed after the draw.
            var lillayout = new InputLayout(VConfig.Data.DB.device, lilelements.ToArray(), signature);

            context.InputAssembler.SetVertexBuffers(0, vbs.ToArray());
            context.InputAssembler.InputLayout = lillayout;

            int vcount = Positions.Count;
            PrimitiveTopology topology = PrimitiveTopology.TriangleList;
            // Unlisted modes keep the TriangleList default.
            switch (primitivetype)
            {
                case PrimitiveMode.TriangleStrip:
                    topology = PrimitiveTopology.TriangleStrip;
                    vcount -= 2;
                    break;
                case PrimitiveMode.TriangleList:
                    topology = PrimitiveTopology.TriangleList;
                    vcount /= 3;
                    break;
                case PrimitiveMode.LineStrip:
                    topology = PrimitiveTopology.LineStrip;
                    vcount -= 1;
                    break;
                case PrimitiveMode.LineList:
                    topology = PrimitiveTopology.LineList;
                    vcount /= 2;
                    break;
                case PrimitiveMode.PointList:
                    topology = PrimitiveTopology.PointList;
                    break;
            }

            context.InputAssembler.PrimitiveTopology = topology;
            // All positions are submitted as vertices from 0, and the topology decides how they
            // group: 6 vertices make 2 triangles as a list or 4 as a strip.
            context.Draw(Positions.Count, 0);
            lillayout.Dispose();
        }

        /// <summary>
        /// Names must match exactly, without spaces: "POSITION, NORMAL" fails on " NORMAL", and an
        /// empty string splits into one empty name, which also returns false.
        /// </summary>
        public bool Validate(string semanticlist)
        {
            var sems = semanticlist.Split(',');
            foreach (var sem in sems)
            {
                switch (sem)
                {
                    case "POSITION":
                        if (Positions == null) return false;
                        break;
                    case "NORMAL":
                        if (Normals == null) return false;
                        break;
                    case "COLOR":
                        if (Colors == null) return false;
                        break;
                    case "TEXCOORD":
                        if (TCoords == null) return false;
                        break;
                    default:
                        // un-implemented
                        return false;
                }

            }
            return true;
        }

        /// <summary>
        /// The default mode used by the two-argument Draw.
        /// </summary>
        private PrimitiveMode primitivemode = PrimitiveMode.TriangleStrip;
        public void SetPrimitiveMode(PrimitiveMode mode)
        {
            primitivemode = mode;
        }
        public void Draw(ShaderSignature signature, DeviceContext context)
        {
            Draw(primitivemode, signature, context);
        }
    }
}
