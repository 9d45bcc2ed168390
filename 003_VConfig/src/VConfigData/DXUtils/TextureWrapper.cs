/*
 * Loads images into Direct3D 11 textures with a shader resource view, from a file, a stream, or a
 * ".mpng" container of length-prefixed PNG images, one per mip level. Ordinary images are clamped
 * to at most 16384 pixels per side with their aspect ratio kept, and non-DDS images get generated
 * mip maps on request. Both Load methods return null when no texture was created. The wrapper
 * holds the texture and view and releases them in its finalizer, and SetItemMaterial and
 * ClearItemMaterial attach the texture to an ItemMaterial or detach it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;

using VConfig.Data;
using Calbedex.Shared;

using System.Windows;

namespace VConfigData.DXUtils
{
    public class TextureWrapper
    {
        private int _width;
        private int _height;
        private SlimDX.Direct3D11.Texture2D texture;
        private ShaderResourceView view;

        public int Width { get { return _width; } }
        public int Height { get { return _height; } }

        ~TextureWrapper()
        {
            // Objects already disposed elsewhere are skipped rather than disposed twice.
            if (view != null && !view.Disposed) view.Dispose();
            if (texture != null && !texture.Disposed) texture.Dispose();
            view = null; texture = null;
        }

        public static TextureWrapper Load(string filename, bool forcemipmaps=false)
        {
            var ret = new TextureWrapper();
            // Lower-casing makes the extension test case-insensitive.
            if (filename.ToLower().EndsWith(".mpng"))
            {
                // read a multi-resolution PNG texture:
                System.IO.FileStream filestream = System.IO.File.OpenRead(filename);
                var pnggrps=new List<byte[]>();
                // Each group starts with a 4-byte little-endian length, so bytes 10 02 00 00 give
                // 16 + 2 × 256 = 528.
                while (filestream.Position < filestream.Length)
                {
                    // read length:
                    int length = filestream.ReadByte() + 256 * (filestream.ReadByte() + 256 * (filestream.ReadByte() + 256 * filestream.ReadByte()));
                    // ReadByte returns -1 at end of file, so a header cut short comes out negative
                    // and is rejected, as is any length that runs past the end.
                    if (length < 0 || length > filestream.Length - filestream.Position)
                    {
                        filestream.Close();
                        throw new System.IO.InvalidDataException("Invalid png group length in " + filename);
                    }
                    
                    // read png group:
                    var bs = new byte[length];
                    filestream.Read(bs, 0, length);
                    pnggrps.Add(bs);
                }
                filestream.Close();

                // get info about base element:
                var baseimginfo=ImageInformation.FromMemory(pnggrps[0]);
                // The first group is the base level, and its size defines the texture; each
                // further group fills the next mip level.
                int fulltexwidth = baseimginfo.Value.Width, fulltexheight = baseimginfo.Value.Height;
                ret._width = fulltexwidth; ret._height = fulltexheight;

                // create a 2d-texture:
                ret.texture = new SlimDX.Direct3D11.Texture2D(VConfig.Data.DB.device,
                    new Texture2DDescription()
                    {
                        Width = fulltexwidth,
                        Height = fulltexheight,
                        BindFlags = BindFlags.ShaderResource,
                        Format = Format.R8G8B8A8_UNorm,
                        MipLevels = pnggrps.Count,
                        ArraySize = 1,
                        Usage = ResourceUsage.Default,
                        SampleDescription = new SampleDescription(1, 0)
                    }
                );

                // create subresources:
                for (int mipidx = 0; mipidx < pnggrps.Count; mipidx++)
                {
                    // Each PNG is decoded as a single level at the current level's size with point
                    // filtering, so it is used at its stored resolution.
                    var ldinfo = ImageLoadInformation.FromDefaults();
                    ldinfo.MipLevels = 1;
                    ldinfo.Width = fulltexwidth;
                    ldinfo.Height = fulltexheight;
                    ldinfo.FilterFlags = FilterFlags.Point;
                    
                    var mipmap=Texture2D.FromMemory(VConfig.Data.DB.device, pnggrps[mipidx], ldinfo);
                    VConfig.Data.DB.device.ImmediateContext.CopySubresourceRegion(mipmap, 0, new ResourceRegion(0,0,0,fulltexwidth, fulltexheight, 1), ret.texture, mipidx, 0, 0, 0);
                    mipmap.Dispose();

                    // Integer halving gives the next level's size, e.g. 1024×512, then 512×256,
                    // then 256×128.
                    fulltexwidth = fulltexwidth / 2; fulltexheight = fulltexheight / 2;
                }
            }
            else
            {
                // try to read a normal texture file:
                var imginfo = ImageInformation.FromFile(filename);
                // Without image information the texture stays null, and Load returns null.
                if (imginfo != null)
                {
                    int width = imginfo.Value.Width, height = imginfo.Value.Height;
                    // clamp to 16k:
                    if (width > 16384)
                    {
                        // A 32768×8192 image becomes 16384×4096; the second check then handles
                        // images that are still too tall.
                        height = height * 16384 / width;
                        width = 16384;
                    }
                    if (height > 16384)
                    {
                        width = width * 16384 / height;
                        height = 16384;
                    }
                    ret._width = width; ret._height = height;
                    // DDS files keep their own mip chain. Otherwise MipLevels 0 with
                    // GenerateMipMap asks for a full chain, which Direct3D 11 allows only when the
                    // texture is also bound as a render target.
                    var dogenmips = imginfo.Value.FileFormat != ImageFileFormat.Dds && forcemipmaps;
                    var memory = ImageLoadInformation.FromDefaults();
                    memory.Width = width; memory.Height = height;
                    memory.MipLevels = (dogenmips)? 0 : imginfo.Value.MipLevels;
                    memory.OptionFlags = (dogenmips)? ResourceOptionFlags.GenerateMipMap : ResourceOptionFlags.None;
                    memory.MipFilterFlags = FilterFlags.Linear;
                    memory.BindFlags = (dogenmips) ? BindFlags.RenderTarget | BindFlags.ShaderResource : BindFlags.ShaderResource;
                    ret.texture = Texture2D.FromFile(VConfig.Data.DB.device, filename, memory);
                }
            }

            // The view exists only when a texture was created, so GetView returns null only
            // together with a null result.
            ret.view = (ret.texture != null) ? new ShaderResourceView(VConfig.Data.DB.device, ret.texture) : null;

            if (ret.texture == null) return null;
            else return ret;
        }

        public static TextureWrapper Load(System.IO.Stream stream, bool forcemipmaps = false)
        {
            var ret = new TextureWrapper();

            // read the whole stream into memory:
            var memstream = new System.IO.MemoryStream();
            var chunk = new byte[8192];
            int read;
            // Copies the stream to the end in 8 KB chunks and leaves the stream itself open.
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                memstream.Write(chunk, 0, read);
            // When the written data fills the memory stream's buffer exactly, that buffer is used
            // without a copy; otherwise ToArray copies only the written bytes.
            var data = (memstream.Length == memstream.GetBuffer().Length) ? memstream.GetBuffer() : memstream.ToArray();

            var imginfo = ImageInformation.FromMemory(data);
            if (imginfo != null)
            {
                int width = imginfo.Value.Width, height = imginfo.Value.Height;
                // clamp to 16k:
                if (width > 16384)
                {
                    height = height * 16384 / width;
                    width = 16384;
                }
                if (height > 16384)
                {
                    width = width * 16384 / height;
                    height = 16384;
                }
                ret._width = width; ret._height = height;
                var dogenmips = imginfo.Value.FileFormat != ImageFileFormat.Dds && forcemipmaps;
                var memory = ImageLoadInformation.FromDefaults();
                memory.Width = width; memory.Height = height;
                memory.MipLevels = (dogenmips) ? 0 : imginfo.Value.MipLevels;
                memory.OptionFlags = (dogenmips) ? ResourceOptionFlags.GenerateMipMap : ResourceOptionFlags.None;
                memory.MipFilterFlags = FilterFlags.Linear;
                memory.BindFlags = (dogenmips) ? BindFlags.RenderTarget | BindFlags.ShaderResource : BindFlags.ShaderResource;
                ret.texture = Texture2D.FromMemory(VConfig.Data.DB.device, data, memory);
            }

            ret.view = (ret.texture != null) ? new ShaderResourceView(VConfig.Data.DB.device, ret.texture) : null;

            if (ret.texture == null) return null;
            else return ret;
        }

        public static System.Drawing.Size GetSize(string filename)
        {
            ImageInformation? info;
            // Only the first group's size is read: BinaryReader.ReadInt32 is little-endian like
            // the manual decoding in Load, and the PNG bytes are written to a temporary file
            // because the size is then read from a file.
            if (filename.ToLower().EndsWith("mpng"))
            {
                // read a multi-resolution PNG texture:
                var stream = new System.IO.BinaryReader(System.IO.File.OpenRead(filename));
                int length = stream.ReadInt32();
                if (length < 0 || length > stream.BaseStream.Length - stream.BaseStream.Position)
                {
                    stream.Close();
                    throw new System.IO.InvalidDataException("Invalid png group length in " + filename);
                }

                var tmppath = Calbedex.Shared.Globals.GetTempFileName("png");
                var image = stream.ReadBytes(length);
                System.IO.File.WriteAllBytes(tmppath, image);

                info = ImageInformation.FromFile(tmppath);

                System.IO.File.Delete(tmppath);
            }
            else
            {
                info=ImageInformation.FromFile(filename);
            }
            // Unreadable images give a size of 0×0 rather than an error.
            if (info == null) return new System.Drawing.Size(0,0);
            else return new System.Drawing.Size(info.Value.Width, info.Value.Height);
        }

        public ShaderResourceView GetView()
        {
            return view;
        }

        public SlimDX.Direct3D11.Texture2D GetTexture()
        {
            return texture;
        }

        public void SetItemMaterial(ItemMaterial mat)
        {
            // The material receives the raw texture, not the shader resource view.
            mat.SetD3DTexture(texture);
        }
        public void ClearItemMaterial(ItemMaterial mat)
        {
            mat.SetD3DTexture(null);
        }
    }
}
