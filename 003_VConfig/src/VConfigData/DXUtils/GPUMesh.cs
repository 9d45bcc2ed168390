/*
 * Keeps a mesh's geometry in Direct3D 11 buffers on VConfig.Data.DB.device: one vertex buffer per
 * semantic stream, an optional index buffer, and optional shader-resource buffers for the geometry
 * shader. Callers fill it through the AddVertexBuffer, SetIndexBuffer and AddResourceBuffer
 * overloads. Each vertex or index change drops the cached input layouts and validation results.
 * Draw builds or reuses an input layout for the given shader signature, binds streams, indices and
 * geometry-shader views, issues indexed triangle-list draws, then unbinds those views. Buffer
 * sizes are reported to the GC as memory pressure, and DisposeBuffers releases the buffers so the
 * mesh can be filled again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SlimDX;
using SlimDX.DXGI;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D11;
using VConfigData.Util;
using System.Collections.Concurrent;
using Buffer = SlimDX.Direct3D11.Buffer;
using Resource = SlimDX.Direct3D11.Resource;

namespace VConfigData.DXUtils
{
    public class GPUMesh : IDrawableMesh
    {
        /// <summary>
        /// AddResourceBuffer creates nothing when the target is None; any other value binds the
        /// buffer to the geometry shader.
        /// </summary>
        public enum ShaderTarget { None = 0, GeometryShader = 1 }

        /// <summary>
        /// Semantic names that are matched exactly against element and resource semantics; only
        /// POSITION and PACKEDPOSITIONNORMAL streams update the vertex count.
        /// </summary>
        public const string SEMANTIC_POSITION = "POSITION";
        public const string SEMANTIC_NORMAL = "NORMAL";
        public const string SEMANTIC_COLOR = "COLOR";
        public const string SEMANTIC_TEXCOORD0 = "TEXCOORD";
        public const string SEMANTIC_TEXCOORD1 = "TEXCOORD1_";
        public const string SEMANTIC_FACEID = "FACEID";
        public const string SEMANTIC_PACKEDPOSITIONNORMAL = "PACKEDPOSITIONNORMAL";

        /// <summary>
        /// Each stream's position in this list is the input slot of its element in Elements,
        /// because every AddVertexBuffer overload records the element with Streams.Count before
        /// appending the stream; CopyVertexBuffer relies on e.Slot indexing this list.
        /// </summary>
        protected List<VertexBufferBinding> Streams = new List<VertexBufferBinding>();
        protected List<InputElement> Elements = new List<InputElement>();
        Buffer IndexBuffer = null;
        /// <summary>
        /// R16_UInt when indices are 2 bytes wide, otherwise R32_UInt; chosen in
        /// SetIndexBufferInternal.
        /// </summary>
        Format IndexFormat = Format.R32_UInt;
        protected int vertexcount = 0;
        protected int facecount = 0;
        /// <summary>
        /// Set from a Vector3 POSITION stream or through the BoundingSphere setter.
        /// </summary>
        BoundingSphere boundingsphere;
        /// <summary>
        /// Views bound to geometry-shader slots 0..Count-1 in the order they were added.
        /// </summary>
        List<ShaderResource> GeoShaderResources = new List<ShaderResource>();

        /// <summary>
        /// Input layouts cached by the shader signature's hash code and built lazily in Draw.
        /// </summary>
        protected Dictionary<int, InputLayout> Layouts = new Dictionary<int, InputLayout>();
        /// <summary>
        /// Results of Validate keyed by the exact comma-separated string; cleared by
        /// DisposeLayouts, so any buffer change forces a fresh check.
        /// </summary>
        Dictionary<string, bool> Validates = new Dictionary<string, bool>();

        struct ShaderResource
        {
            public ShaderResourceView Srv;
            public string Semantic;
        }

        public GPUMesh()
        {
        }

        ~GPUMesh()
        {
            DisposeBuffers();
        }

        /// <summary>
        /// Only the index buffer counts, so a mesh with vertex streams but no indices is not valid.
        /// </summary>
        public bool IsValid { get { return IndexBuffer != null;  } }

        /// <summary>
        /// Case-sensitive exact match against both vertex input elements and geometry-shader
        /// resources.
        /// </summary>
        public bool HasSemantic(string semantic)
        {
            foreach (InputElement e in Elements)
            {
                if (e.SemanticName == semantic)
                    return true;
            }
            foreach (ShaderResource sr in GeoShaderResources)
            {
                if (sr.Semantic == semantic)
                    return true;
            }
            return false;
        }

        public int NumFaces { get { return facecount; } }

        public int NumVertices { get { return vertexcount; } }

        public BoundingSphere BoundingSphere { get { return boundingsphere; } set { boundingsphere = value; } }

        public bool NormalizedVertices { get { return HasSemantic(SEMANTIC_PACKEDPOSITIONNORMAL); } }

        /// <summary>
        /// Every comma-separated entry must be present unless it starts with "SV_". Entries are
        /// compared as split, without trimming. Example: "POSITION,SV_Position,NORMAL" is true only
        /// if both POSITION and NORMAL are present.
        /// </summary>
        public bool Validate(string semanticlist)
        {
            bool valid;
            if (!Validates.TryGetValue(semanticlist, out valid))
            {
                valid = true;
                foreach (string s in semanticlist.Split(','))
                {
                    if (!s.StartsWith("SV_")) //system value semantics don't need to be checked (backface, depth, etc)
                    {
                        bool found = false;
                        foreach (InputElement e in Elements)
                        {
                            found |= (e.SemanticName == s);
                        }
                        foreach (ShaderResource sr in GeoShaderResources)
                        {
                            found |= (sr.Semantic == s);
                        }
                        valid &= found;
                    }
                }
                Validates.Add(semanticlist, valid);
            }
            return valid;
        }

        /// <summary>
        /// Disposes streams, geometry-shader views with their underlying resources, and the index
        /// buffer, then clears the lists and layouts; vertexcount, facecount and the bounding
        /// sphere keep their values.
        /// </summary>
        public void DisposeBuffers()
        {
            foreach (VertexBufferBinding b in Streams)
            {
                GC.RemoveMemoryPressure(b.Buffer.Description.SizeInBytes);
                b.Buffer.Dispose();
            }
            foreach (ShaderResource sr in GeoShaderResources)
            {
                Resource res = sr.Srv.Resource;
                sr.Srv.Dispose();
                res.Dispose();
            }
            GeoShaderResources.Clear();
            if (IndexBuffer != null)
            {
                GC.RemoveMemoryPressure(IndexBuffer.Description.SizeInBytes);
                IndexBuffer.Dispose();
                IndexBuffer = null;
            }
            Streams.Clear();
            Elements.Clear();
            DisposeLayouts();
        }

        /// <summary>
        /// Validation results are cleared here too, since both caches depend on the current element
        /// set.
        /// </summary>
        public void DisposeLayouts()
        {
            foreach (InputLayout l in Layouts.Values)
            {
                l.Dispose();
            }
            Layouts.Clear();

            Validates.Clear();
        }

        /// <summary>
        /// The caller gives the stride, and the whole array is uploaded as-is. Example: 800 bytes
        /// with stride 8 counts 100 vertices for a position semantic.
        /// </summary>
        public void AddVertexBuffer(byte[] data, int stride, string semantic, Format format = Format.R16G16B16A16_SInt)
        {
            Elements.Add(new SlimDX.Direct3D11.InputElement(semantic, 0, format, Streams.Count));
            this.AddVertexBuffer<byte>(data, stride, data.Length);
            if (semantic == SEMANTIC_PACKEDPOSITIONNORMAL || semantic == SEMANTIC_POSITION)
            {
                vertexcount = Math.Max(vertexcount, data.Length / stride);
            }
        }

        /// <summary>
        /// The stride in bytes follows from the format: one 16-bit channel gives 2, two give 4,
        /// four give 8, and any other format leaves it at 1. Example: 400 shorts in R16G16B16A16
        /// form 800 bytes, so 800 / 8 = 100 vertices.
        /// </summary>
        public void AddVertexBuffer(short[] data, string semantic, Format format = Format.R16G16B16A16_SInt)
        {
            int stride = 1;
            if (format == Format.R16G16_Typeless || format == Format.R16G16_UNorm || format == Format.R16G16_SNorm || format == Format.R16G16_SInt || format == Format.R16G16_UInt)
                stride = 4;
            if (format == Format.R16G16B16A16_Typeless || format == Format.R16G16B16A16_UNorm || format == Format.R16G16B16A16_SNorm || format == Format.R16G16B16A16_SInt || format == Format.R16G16B16A16_UInt)
                stride = 8;
            if (format == Format.R16_Typeless || format == Format.R16_UNorm || format == Format.R16_SNorm || format == Format.R16_SInt || format == Format.R16_UInt)
                stride = 2;
            Elements.Add(new SlimDX.Direct3D11.InputElement(semantic, 0, format, Streams.Count));
            this.AddVertexBuffer<short>(data, stride, data.Length * 2);
            if (semantic == SEMANTIC_PACKEDPOSITIONNORMAL || semantic == SEMANTIC_POSITION)
            {
                vertexcount = Math.Max(vertexcount, data.Length * 2 / stride);
            }
        }

        /// <summary>
        /// Four bytes per vertex, read by default as a packed B8G8R8A8 color; the vertex count is
        /// not updated.
        /// </summary>
        public void AddVertexBuffer(int[] data, string semantic, Format format = Format.B8G8R8A8_UNorm)
        {
            Elements.Add(new SlimDX.Direct3D11.InputElement(semantic, 0, format, Streams.Count));
            this.AddVertexBuffer<int>(data, 4);
        }

        public void AddVertexBuffer(uint[] data, string semantic, Format format = Format.B8G8R8A8_UNorm)
        {
            Elements.Add(new SlimDX.Direct3D11.InputElement(semantic, 0, format, Streams.Count));
            this.AddVertexBuffer<uint>(data, 4);
        }

        /// <summary>
        /// One 32-bit float per vertex.
        /// </summary>
        public void AddVertexBuffer(float[] data, string semantic)
        {
            Elements.Add(new SlimDX.Direct3D11.InputElement(semantic, 0, Format.R32_Float, Streams.Count));
            this.AddVertexBuffer<float>(data, 4);
        }

        public void AddVertexBuffer(Vector2[] data, string semantic)
        {
            Elements.Add(new SlimDX.Direct3D11.InputElement(semantic, 0, Format.R32G32_Float, Streams.Count));
            this.AddVertexBuffer<Vector2>(data, 8);
        }

        /// <summary>
        /// A POSITION stream also sets the bounding sphere from its points, and the vertex count
        /// becomes the largest seen so far.
        /// </summary>
        public void AddVertexBuffer(Vector3[] data, string semantic)
        {
            Elements.Add(new SlimDX.Direct3D11.InputElement(semantic, 0, Format.R32G32B32_Float, Streams.Count));
            this.AddVertexBuffer<Vector3>(data, 12);
            if (semantic == SEMANTIC_POSITION)
            {
                boundingsphere = BoundingSphere.FromPoints(data);
                vertexcount = Math.Max(vertexcount, data.Length);
            }
        }

        public void AddVertexBuffer(Vector4[] data, string semantic)
        {
            Elements.Add(new SlimDX.Direct3D11.InputElement(semantic, 0, Format.R32G32B32A32_Float, Streams.Count));
            this.AddVertexBuffer<Vector4>(data, 16);
        }

        /// <summary>
        /// srcstride is the byte size of one array element and stride is the byte size of one
        /// index, so the buffer holds data.Length * srcstride bytes. Example: 1200 bytes with
        /// stride 2 make 600 indices, giving facecount 200. Layouts are dropped afterwards.
        /// </summary>
        void SetIndexBufferInternal<T>(T[] data, int srcstride, int stride) where T : struct
        {
            if (IndexBuffer != null)
                IndexBuffer.Dispose();

            using (var ds = new DataStream(data, false, false))
            {
                IndexBuffer = new Buffer(VConfig.Data.DB.device, ds, data.Length * srcstride, ResourceUsage.Default, BindFlags.IndexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, stride);
                GC.AddMemoryPressure(IndexBuffer.Description.SizeInBytes);
            }
            facecount = data.Length * srcstride / stride / 3;
            // Any stride other than 2 is treated as 32-bit indices.
            IndexFormat = (stride == 2) ? Format.R16_UInt : Format.R32_UInt;
            DisposeLayouts();
        }

        /// <summary>
        /// Raw bytes; the caller chooses 2- or 4-byte indices through stride.
        /// </summary>
        public void SetIndexBuffer(byte[] data, int stride)
        {
            this.SetIndexBufferInternal<byte>(data, 1, stride);
        }

        public void SetIndexBuffer(ushort[] data)
        {
            this.SetIndexBufferInternal<ushort>(data, 2, 2);
        }

        public void SetIndexBuffer(uint[] data)
        {
            this.SetIndexBufferInternal<uint>(data, 4, 4);
        }

        public void SetIndexBuffer(short[] data)
        {
            this.SetIndexBufferInternal<short>(data, 2, 2);
        }

        public void SetIndexBuffer(int[] data)
        {
            this.SetIndexBufferInternal<int>(data, 4, 4);
        }

        /// <summary>
        /// A bufferLength of 0 means element count times stride; the byte and short overloads pass
        /// an explicit byte size instead. The stride is also used as the structure byte stride, and
        /// each stream is bound at offset 0.
        /// </summary>
        protected void AddVertexBuffer<T>(T[] data, int stride, int bufferLength = 0) where T : struct
        {
            if (bufferLength == 0)
                bufferLength = data.Length * stride;

            using (DataStream ds = new DataStream(data, false, false))
            {
                Buffer newBuffer = new Buffer(VConfig.Data.DB.device, ds, bufferLength, ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, stride);
                GC.AddMemoryPressure(newBuffer.Description.SizeInBytes);
                Streams.Add(new VertexBufferBinding(newBuffer, stride, 0));
            }
            DisposeLayouts();
        }

        public void AddResourceBuffer(int[] data, ShaderTarget target, string semantic)
        {
            this.AddResourceBuffer<int>(data, target, 4, Format.R32_SInt, semantic);
        }

        /// <summary>
        /// One view element per array element, starting at element 0, in the given format. The view
        /// is added only when both the buffer and the view are non-null.
        /// </summary>
        private void AddResourceBuffer<T>(T[] data, ShaderTarget target, int stride, Format format, string semantic) where T : struct
        {
            if (target == ShaderTarget.None)
                return;

            using (DataStream ds = new DataStream(data, false, false))
            {
                Buffer buff = new Buffer(VConfig.Data.DB.device, ds, data.Length * stride, ResourceUsage.Default, BindFlags.ShaderResource, CpuAccessFlags.None, ResourceOptionFlags.None, stride);
                GC.AddMemoryPressure(buff.Description.SizeInBytes);

                if (buff != null)
                {
                    ShaderResourceView srv = new ShaderResourceView(VConfig.Data.DB.device, buff, new ShaderResourceViewDescription()
                        {
                            Flags = ShaderResourceViewExtendedBufferFlags.None,
                            ArraySize = 1,
                            Dimension = ShaderResourceViewDimension.Buffer,
                            FirstElement = 0,
                            ElementWidth = data.Length,
                            Format = format
                        });
                    if (srv != null)
                    {
                        GeoShaderResources.Add(new ShaderResource() { Srv = srv, Semantic = semantic });
                    }
                }
            }
        }

        public virtual void Draw(ShaderSignature signature, DeviceContext context)
        {
            this.Draw(signature, context, null);
        }

        /// <summary>
        /// indexranges holds pairs of start and end index positions. Example: {0, 30, 60, 90} draws
        /// 30 indices from 0 and 30 from 60. A trailing unpaired entry is skipped by the loop
        /// bound, and null draws all facecount * 3 indices.
        /// </summary>
        public void Draw(ShaderSignature signature, DeviceContext context, int[] indexranges)
        {
            InputLayout layout = null;
            // The first draw with a new signature builds the layout from the current Elements; the
            // cache is cleared whenever streams or indices change.
            if (!Layouts.TryGetValue(signature.GetHashCode(), out layout))
            {
                layout = new InputLayout(VConfig.Data.DB.device, Elements.ToArray(), signature);
                Layouts[signature.GetHashCode()] = layout;
            }
            context.InputAssembler.SetVertexBuffers(0, Streams.ToArray());
            context.InputAssembler.SetIndexBuffer(IndexBuffer, IndexFormat, 0);
            context.InputAssembler.InputLayout = layout;
            context.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            
            if (GeoShaderResources.Count > 0)
            {
                context.GeometryShader.SetShaderResources(GeoShaderResources.Select(x => x.Srv).ToArray(), 0, GeoShaderResources.Count);
            }
            if (indexranges == null)
            {
                context.DrawIndexed(facecount * 3, 0, 0);
            }
            else
            {
                for (int a = 0; a < indexranges.Length - 1; a += 2)
                {
                    context.DrawIndexed(indexranges[a + 1] - indexranges[a], indexranges[a], 0);
                }
            }
            // Clears each geometry-shader slot used above so the views do not stay bound for later
            // draws.
            for (int a = 0; a < GeoShaderResources.Count; a++)
            {
                context.GeometryShader.SetShaderResource(null, a);
            }
        }

        /// <summary>
        /// Uses the first element with the semantic; its Slot selects the stream. It returns a
        /// CPU-readable staging copy owned by the caller, or null if no element matches.
        /// </summary>
        public SlimDX.Direct3D11.Buffer CopyVertexBuffer(DeviceContext context, string semantic)
        {
            foreach (InputElement e in Elements)
            {
                if (e.SemanticName == semantic)
                {
                    VertexBufferBinding binding = Streams[e.Slot];
                    Buffer buffer = new Buffer(context.Device, binding.Buffer.Description.SizeInBytes, ResourceUsage.Staging, BindFlags.None, CpuAccessFlags.Read, ResourceOptionFlags.None, binding.Buffer.Description.StructureByteStride);
                    context.CopyResource(binding.Buffer, buffer);
                    return buffer;
                }
            }
            return null;
        }

        /// <summary>
        /// Requires an index buffer to be set; the returned staging copy is owned by the caller.
        /// </summary>
        public Buffer CopyIndexBuffer(DeviceContext context)
        {
            SlimDX.Direct3D11.Buffer buffer = new Buffer(context.Device, IndexBuffer.Description.SizeInBytes, ResourceUsage.Staging, BindFlags.None, CpuAccessFlags.Read, ResourceOptionFlags.None, IndexBuffer.Description.StructureByteStride);
            context.CopyResource(IndexBuffer, buffer);
            return buffer;
        }
    }
}
