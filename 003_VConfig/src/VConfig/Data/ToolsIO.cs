/*
 * Helpers for reading and writing model data. Attribute getters turn a missing or unparsable XML
 * attribute into a default, and the vector, point and colour formatters and parsers mostly use the
 * shared DB.nfi number format. Collectors gather every file a model needs when it is saved. They
 * resolve bare names against the folders from FileHandle, so FileHandle.Filename must be set
 * first. Two tolerance comparisons for floats and doubles complete the set.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Collections;
using System.Globalization;


using System.Windows.Forms;
using System.Drawing;


using System.Xml;
using SlimDX.Direct3D9;

using SlimDX;

using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;

using VConfigData.Render;

namespace VConfig.Data
{
    public class ToolsIO
    {
        /// <summary>
        /// A missing attribute gives "", which each typed getter below then maps to its own
        /// default.
        /// </summary>
        public static string GetValue(XmlNode node, string parameter)
        {
            if (node.Attributes[parameter] != null)
            {
                return node.Attributes[parameter].Value;
            }
            return ""; 
        }

        /// <summary>
        /// Any parse failure, including a missing attribute, returns 0. Numbers are read with
        /// DB.nfi rather than the current culture.
        /// </summary>
        public static int GetIntValue(XmlNode node, string parameter)
        {
            string value = GetValue(node, parameter);

            int out_value;

            if (Int32.TryParse(value, NumberStyles.Integer, DB.nfi, out out_value))
                return out_value;

            return 0;
        }

        public static float GetFloatValue(XmlNode node, string parameter)
        {
            string value = GetValue(node, parameter);
            float n;

            // NumberStyles.Any also accepts thousands separators, exponents and currency symbols
            // as DB.nfi defines them.
            if (value == "" || !Single.TryParse(value, NumberStyles.Any, DB.nfi, out n))
                n = 0.0f;

            return n; 
        } 

        public static double GetDoubleValue(XmlNode node, string parameter)
        {
            string value = GetValue(node, parameter);

            double n = 0.0d; 

            // Parse throws on an empty or malformed string; the exception is swallowed, so the
            // result stays 0.
            try
            {
                n = Double.Parse(value, DB.nfi);
            }
            catch (Exception e) { }

            return n;
        }

        /// <summary>
        /// On failure res keeps the value the caller passed in, so callers can preset a default.
        /// Boolean.Parse accepts "true" or "false" in any letter case.
        /// </summary>
        public static void GetBoolValue(XmlNode node, string parameter, ref bool res)
        {
            string value = GetValue(node, parameter);

            try
            {
                res = Boolean.Parse(value);
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Returns false both for a missing attribute and for text that is not a boolean.
        /// </summary>
        public static bool GetBoolValue(XmlNode node, string parameter)
        {
            string value = GetValue(node, parameter);

            bool res; 

            if( bool.TryParse(value, out res) )
                return res;

            return false;
        }

        /// <summary>
        /// The try block cannot change the result: the value is whatever GetValue returned, which
        /// is "" when the attribute is missing.
        /// </summary>
        public static string GetStringValue(XmlNode node, string parameter)
        {
            string value = GetValue(node, parameter);

            string v = "";

            try
            {
                v = value;
            }
            catch (Exception e) { }

            return v;
        }

        /// <summary>
        /// Gathers the existing files a material uses: its texture, its fx file and the textures
        /// that fx file names. A texture name without '/' or '\\' is taken as relative to the
        /// material folder, so "wood.png" becomes ".../Textures/wood.png"; the fx file and its
        /// textures are always resolved there. Keying the Hashtable by path removes duplicates, and
        /// missing files are dropped without error. Hashtable enumeration order is unspecified, so
        /// the returned order need not match insertion order.
        /// </summary>
        public static String[] GetAllFilesInMaterial(ItemMaterial material)
        {
            Hashtable files = new Hashtable();

            string texture = material.TextureFilename;

            if (!texture.Contains("/") && !texture.Contains("\\"))
                texture = FileHandle.GetMaterialDir() + texture;

            if (!files.ContainsKey(texture) && File.Exists(texture))
                files.Add(texture, texture);

            texture = FileHandle.GetMaterialDir() + material.fx_filename;

            if (!files.ContainsKey(texture) && File.Exists(texture))
                files.Add(texture, texture);


            // The variable now holds the fx path, so this checks the fx file before reading the
            // textures it lists.
            if (File.Exists(texture))
            {
                String[] tfiles = FXManager.GetTextureFiles(texture);

                foreach (String nfile in tfiles)
                {
                    texture = FileHandle.GetMaterialDir() + nfile;
                    if (!files.ContainsKey(texture) && File.Exists(texture))
                        files.Add(texture, texture);
                }
            }

            String[] fileArray_ = new String[files.Count];

            int i_ = 0;

            foreach (String file in files.Values)
            {
                fileArray_[i_] = file;
                i_++;
            }
            return fileArray_;
        }

        /// <summary>
        /// Adds the files the class references and the files each option of its scene depends on,
        /// skipping entries already present. Null lists are ignored.
        /// </summary>
        protected static void GetFilesFromClass(ItemClass item_class, ArrayList files)
        {
            List<string> additional_files = item_class.GetReferencedFiles();
            
            if( additional_files != null )
                foreach (String file in additional_files)
                {
                    if (!files.Contains(file))
                        files.Add(file);
                }

            if (item_class.scene != null)
            {
                foreach (ISceneOption so in item_class.scene.Options)
                {
                    additional_files = so.GetDependentFiles();
                    if (additional_files != null)
                        foreach (String file in additional_files)
                        {
                            if (!files.Contains(file))
                                files.Add(file);
                        }
                }
            }
        }

        /// <summary>
        /// Collects files in a fixed order: everything under the material folder, each material's
        /// files, each element's file, and the files referenced by classes and their scenes. After
        /// these come the definition file of each class that is neither a system class nor a scene,
        /// and everything under the asset folder. Only the material, element and class-reference
        /// stages check for duplicates; class definitions and asset files are appended as they are.
        /// </summary>
        public static String[] GetAllFilesInModel(Model model)
        {
            ArrayList files = new ArrayList();

            // Directory.GetFiles throws when the folder does not exist, so the material and asset
            // folders must already exist for the current file.
            string[] tfiles = Directory.GetFiles(FileHandle.GetMaterialDir(), "*", SearchOption.AllDirectories);

            foreach (string file in tfiles)
            {
                files.Add(file);
            }

            List<ItemMaterial> materials = model.GetMaterials();

            foreach (ItemMaterial m in materials)
            {
                string[] files_ = GetAllFilesInMaterial(m);

                foreach (String file in files_)
                {
                    if (!files.Contains(file))
                        files.Add(file);
                }
            }

            List<ItemElement> elements = model.GetElements();

            foreach (ItemElement element in elements)
            {
                string file = element.GetFullFilePath();

                // A missing element file aborts the whole collection with its path in the message,
                // instead of producing a list with a gap.
                if (!File.Exists(file))
                    throw new Exception("file not found while saving: \"" + file + "\"");

                if (!files.Contains(file))
                    files.Add(file);
            }


            List<ItemClassProxy> proxies = model.GetClassProxies();

            foreach (ItemClassProxy icp in proxies)
            {
                GetFilesFromClass(icp.GetClass(), files);
            }

            foreach (ItemClassProxy icp in proxies)
            {
                if (!icp.IsSystemClass() && !DB.scenemanager.IsScene(icp))
                {
                    files.Add(DB.model.GetClassFullPath(icp.Name));
                }
            }

            string directory = FileHandle.GetAssetDir();

            String[] fileArray = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);

            foreach (String file in fileArray)
            {
                files.Add(file);
            }

            
            String[] fileArray_ = new String[files.Count];

            int i_ = 0;

            foreach (String file in files)
            {
                fileArray_[i_] = file;
                i_++;
            }
            return fileArray_;
        }

        /// <summary>
        /// Appending "xxx" and taking its directory turns basepath into a full path without a
        /// trailing separator, whether or not it had one. The file's own folder is then compared as
        /// a string prefix: basepath "C:\a" and file "C:\a\b\c.txt" give "C:\a" and "C:\a\b", so
        /// the result is true.
        /// </summary>
        public static bool IsFileContained(string basepath, string filename)
        {
            string normBasepath = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(basepath, "xxx")));
            string normFilename = Path.GetDirectoryName(Path.GetFullPath(filename));

            return (normFilename.StartsWith(normBasepath));
        }

        /// <summary>
        /// An invalid XPath expression gives false instead of throwing.
        /// </summary>
        public static bool XmlHasNode(XmlDocument doc, string xpath)
        {
            try
            {
                return doc.SelectSingleNode(xpath) != null;
            }
            catch (System.Xml.XPath.XPathException e)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes decimal channel values separated by spaces, red first and alpha last: opaque
        /// (255, 128, 0) gives "255 128 0 255".
        /// </summary>
        public static string Color2String(Color col)
        {
            return col.R + " " + col.G + " " + col.B + " " + col.A;
        }

        /// <summary>
        /// Reads the format that Color2String writes. Fewer than three parts gives black, three
        /// give an opaque colour, and a fourth sets alpha. Byte.Parse uses the current culture and
        /// throws on non-numeric or out-of-range parts such as "256".
        /// </summary>
        public static Color String2Color(string str)
        {
            string[] split = str.Split(' ');

            if (split.Length < 3)
                return Color.Black;

            byte r = Byte.Parse( split[0] );
            byte g = Byte.Parse(split[1]);
            byte b = Byte.Parse(split[2]);

            if (split.Length < 4)
                return Color.FromArgb(r, g, b);

            byte a = Byte.Parse(split[3]);

            return Color.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// Components are joined by single spaces, which ParseVector4 splits back apart.
        /// </summary>
        public static string Vector4ToString(Vector4 v)
        {
            return v.X.ToString(DB.nfi) + " " + v.Y.ToString(DB.nfi) + " " + v.Z.ToString(DB.nfi) + " " + v.W.ToString(DB.nfi);
        }


        public static string Vector3ToString(Vector3 in_vec)
        {
            return in_vec.X.ToString(DB.nfi) + " " + in_vec.Y.ToString(DB.nfi) + " " + in_vec.Z.ToString(DB.nfi);
        }

        public static string Vector3ToString(Vector3 in_vec, string format)
        {
            return in_vec.X.ToString(format, DB.nfi) + " " + in_vec.Y.ToString(format, DB.nfi) + " " + in_vec.Z.ToString(format, DB.nfi);
        }

        public static void WriteVector3(XmlWriter writer, string parameter_name, Vector3 vec)
        {
            writer.WriteAttributeString(parameter_name, Vector3ToString(vec));
        }

        public static void WriteVector2(XmlWriter writer, string parameter_name, Vector2 vec)
        {
            writer.WriteAttributeString(parameter_name, vec.X.ToString(DB.nfi) + " " + vec.Y.ToString(DB.nfi));
        }

        /// <summary>
        /// Separators shared by ParseVector3, ParseVector4 and ParsePointF. Split keeps empty
        /// entries, so two separators in a row put an empty string where a number is expected.
        /// </summary>
        public static char[] ar = { '\n', '\r', '\t', ' ' };

        /// <summary>
        /// Needs at least three numbers: fewer throw when indexing, and extra parts are ignored.
        /// </summary>
        public static Vector3 ParseVector3(string in_str)
        {
            Vector3 vec = new Vector3();

            string[] st = in_str.Split(ar);

            vec.X = float.Parse(st[0], DB.nfi);
            vec.Y = float.Parse(st[1], DB.nfi);
            vec.Z = float.Parse(st[2], DB.nfi);

            return vec;
        }

        public static Vector4 ParseVector4(string in_str) 
        {
            Vector4 vec = new Vector4();

            string[] st = in_str.Split(ar);

            vec.X = float.Parse(st[0], DB.nfi);
            vec.Y = float.Parse(st[1], DB.nfi);
            vec.Z = float.Parse(st[2], DB.nfi);
            vec.W = float.Parse(st[3], DB.nfi);

            return vec;
        }

        public static String Double2ToString(Double2 in_vec)
        {
            return in_vec.X.ToString(DB.nfi) + " " + in_vec.Y.ToString(DB.nfi);
        }

        public static void WriteDouble2(XmlWriter writer, String parameter_name, Double2 vec)
        {
            writer.WriteAttributeString(parameter_name, Double2ToString(vec));
        }

        /// <summary>
        /// A missing attribute gives default(Double3); parsing text that is present is left to
        /// Double3.Parse.
        /// </summary>
        public static Double3 GetDouble3(XmlNode node, string parameter_name)
        {
            if (node.Attributes[parameter_name] != null)
            {
                string st = node.Attributes[parameter_name].Value;

                return Double3.Parse(st);               
            }

            return default(Double3); 
        }

        public static Double2 GetDouble2(XmlNode node, string parameter_name)
        {
            if (node.Attributes[parameter_name] != null)
            {
                string st = node.Attributes[parameter_name].Value;

                return Double2.Parse(st);
            }

            return default(Double2);
        }

        /// <summary>
        /// A missing attribute gives the zero vector, but malformed text that is present throws
        /// from ParseVector3.
        /// </summary>
        public static Vector3 GetVector3(XmlNode node, string parameter_name)
        {
            Vector3 vec = new Vector3();

            if (node.Attributes[parameter_name] != null)
            {
                string st = node.Attributes[parameter_name].Value;

                vec = ParseVector3(st);
            }

            return vec;
        }

        /// <summary>
        /// Any failure leaves the fields not yet parsed at 0. So "2.5" alone gives (2.5, 0): X is
        /// set before reading Y throws.
        /// </summary>
        public static PointF ParsePointF(string s)
        {
            PointF p = new PointF(0.0f, 0.0f);

            try
            {
                string[] split = s.Split(ar);

                p.X = float.Parse(split[0], DB.nfi);
                p.Y = float.Parse(split[1], DB.nfi);
            }
            catch (Exception e) { }

            return p;
        }

        /// <summary>
        /// A missing attribute becomes "", which fails to parse and so yields (0, 0).
        /// </summary>
        public static PointF GetPointF(XmlNode node, string parameter_name)
        {
            return ParsePointF(GetStringValue(node,parameter_name));
        }

        /// <summary>
        /// Values come through PointF, so coordinates are limited to float precision before the
        /// Vec2 is built.
        /// </summary>
        public static Vec2 GetVec2(XmlNode node, string parameter_name)
        {
            PointF p = GetPointF(node, parameter_name);
            
            Vec2 v = new Vec2(p.X, p.Y);

            return v;
        }

        public static Point2D GetPoint2D(XmlNode node, string parameter_name)
        {
            PointF p = GetPointF(node, parameter_name);

            Point2D v = new Point2D(p.X, p.Y);

            return v;
        }
        public static Point3D GetPoint3D(XmlNode node, string parameter_name)
        {
            Vector3 v = GetVector3(node, parameter_name);

            return new Point3D(v.X, v.Y, v.Z);
        }

        /// <summary>
        /// Uses an absolute, exclusive tolerance of 0.001: 1.0 and 1.0005 are equal, 1.0 and 1.002
        /// are not. The tolerance is the same at every magnitude.
        /// </summary>
        public static bool DoubleEqual(double d0, double d1)
        {
            if (Math.Abs(d0 - d1) < 0.001)
                return true;
            return false;
        }

        /// <summary>
        /// The same test for floats; Math.Abs yields a float, which is compared with the double
        /// constant.
        /// </summary>
        public static bool FloatEqual(float f0, float f1)
        {
            if (Math.Abs(f0 - f1) < 0.001)
                return true;
            return false;
        }

    }
}
