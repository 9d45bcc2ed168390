/*
 * Loads a family description from XML whose root is RevitFamily into a dictionary of typed
 * elements keyed by id. Callers can edit parameters and connector properties, merge other such
 * files in, and write the result back. Each element's ReadXml copies all attributes except Id into
 * a generic attribute map. It then removes the ones it parses into fields, so attributes it does
 * not know are written back unchanged. Add loads a second file, moves its elements into place
 * through that file's parent connector, and shifts every id past the host's largest id so
 * references between elements still match.
 */
using SlimDX;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using VConfig.Data;
using VConfig.Graphics3D;

namespace VConfigData.FileFormats
{
    public class RFAXmlFile
    {
        public enum UpEnum
        {
            y, z
        }
        /// <summary>
        /// Stays null unless the root's Up attribute is exactly y or z, with case mattering; when
        /// null, WriteToXml omits the attribute.
        /// </summary>
        public UpEnum? Up;
        public string Name;

        /// <summary>
        /// Top-level elements keyed by their id. Ids must be unique, since Dictionary.Add throws on
        /// a repeated key both when loading and when merging.
        /// </summary>
        public Dictionary<int, Element> Elements = new Dictionary<int, Element>();

        /// <summary>
        /// Vertex list and index list held by an element and written as two comma-separated
        /// attributes of a Geometry child.
        /// </summary>
        public class Geometry
        {
            public List<Vector3> vertices = new List<Vector3>();
            public List<int> indices = new List<int>();
        }

        /// <summary>
        /// An XML node kept as its name plus its attributes. Subclasses add typed fields and
        /// override reading, writing and Transform. Plain RFANode instances stand for profile
        /// entries that are neither Line nor Arc.
        /// </summary>
        public class RFANode
        {
            public string nodeName;
            public Dictionary<string, string> attributes = new Dictionary<string, string>();

            /// <summary>
            /// Writes the leftover attributes, those not parsed into fields, so they survive a
            /// read-write round trip.
            /// </summary>
            protected void WriteGenericNodeData(XmlWriter writer)
            {
                foreach (KeyValuePair<string, string> att in attributes)
                {
                    writer.WriteAttributeString(att.Key, att.Value);
                }
            }

            /// <summary>
            /// Called by subclasses after base.ReadXml to drop the attributes they parse into
            /// fields, so those are not written a second time from the map.
            /// </summary>
            protected void RemoveAttributes(params string[] names)
            {
                foreach (string name in names)
                {
                    if (attributes.ContainsKey(name))
                        attributes.Remove(name);
                }
            }

            /// <summary>
            /// Writes the node as an empty element carrying only its leftover attributes; this is
            /// what unknown profile entries produce.
            /// </summary>
            public virtual void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement(nodeName);
                WriteGenericNodeData(writer);
                writer.WriteEndElement();
            }
            /// <summary>
            /// Id is skipped because Element reads it into id and writes it itself. Every other
            /// attribute goes into the map, and subclasses then remove the ones they own.
            /// </summary>
            public virtual void ReadXml(XmlNode node)
            {
                nodeName = node.Name;
                foreach (XmlAttribute att in node.Attributes)
                {
                    if (att.Name == "Id") continue;
                    attributes.Add(att.Name, att.Value);
                }
            }

            /// <summary>
            /// Does nothing by default, so nodes of unknown kind keep their coordinates when a file
            /// is merged.
            /// </summary>
            public virtual void Transform(Matrix transformation)
            {

            }
        }

        /// <summary>
        /// Top-level element with a numeric id and optional geometry. Its WriteXml writes no start
        /// tag: each subclass opens its own element, writes its typed attributes and then calls
        /// base. That order matters because an XmlWriter accepts attributes only before any child
        /// element, such as Geometry.
        /// </summary>
        public class Element : RFANode
        {
            public int id;
            public Geometry geometry;

            public override void WriteXml(XmlWriter writer)
            {
                WriteGenericNodeData(writer);
                writer.WriteAttributeString("Id", id.ToString());
                if (geometry != null)
                {
                    writer.WriteStartElement("Geometry");
                    StringBuilder vertices = new StringBuilder();
                    StringBuilder indices = new StringBuilder();
                    foreach (Vector3 v in geometry.vertices)
                        vertices.Append(ToolsIO.Vector3ToString(v) + ",");
                    foreach (int i in geometry.indices)
                        indices.Append(i.ToString() + ",");

                    // Each value is followed by a comma, so the last one is cut by shortening the
                    // builder by one. Example: indices 0,1,2 build "0,1,2," and end as "0,1,2".
                    // Empty lists stay empty.
                    if (vertices.Length > 0) vertices.Length--;
                    if (indices.Length > 0) indices.Length--;

                    writer.WriteAttributeString("Vertices", vertices.ToString());
                    writer.WriteAttributeString("Indices", indices.ToString());
                    writer.WriteEndElement();
                }
            }
            public override void ReadXml(XmlNode node)
            {
                base.ReadXml(node);
                id = ToolsIO.GetIntValue(node, "Id");
                // Geometry is optional; without that child, geometry stays null and Transform
                // leaves the element unchanged.
                XmlNode geonode = node.SelectSingleNode("Geometry");
                if (geonode != null)
                {
                    geometry = new RFAXmlFile.Geometry();
                    geometry.vertices.AddRange(SceneGraphLoaderUtil.ParseVector3List(ToolsIO.GetStringValue(geonode, "Vertices")));
                    geometry.indices.AddRange(SceneGraphLoaderUtil.ParseIntList(ToolsIO.GetStringValue(geonode, "Indices")));
                }
            }

            public override void Transform(Matrix transformation)
            {
                if (geometry == null) return;
                // The vertices are copied to an array first, because the list is cleared before
                // the transformed points are added back. Translation is applied too, and indices
                // are untouched.
                Vector3[] input = geometry.vertices.ToArray();
                geometry.vertices.Clear();
                geometry.vertices.AddRange(Vector3.TransformCoordinate(input, ref transformation));
            }

            /// <summary>
            /// Shifts this element's own id. Subclasses that hold ids of other elements also shift
            /// those, so references stay valid after Add renumbers a merged file.
            /// </summary>
            public virtual void OffsetIDs(int offset)
            {
                id += offset;
            }
        }

        /// <summary>
        /// Straight profile segment between two points.
        /// </summary>
        public class LineCurve : RFANode
        {
            public Vector3 point0, point1;
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement(nodeName);
                WriteGenericNodeData(writer);
                ToolsIO.WriteVector3(writer, "Point0", point0);
                ToolsIO.WriteVector3(writer, "Point1", point1);
                writer.WriteEndElement();
            }
            public override void ReadXml(XmlNode node)
            {
                base.ReadXml(node);
                RemoveAttributes("Point0", "Point1");
                this.point0 = ToolsIO.GetVector3(node, "Point0");
                this.point1 = ToolsIO.GetVector3(node, "Point1");
            }
            public override void Transform(Matrix transformation)
            {
                point0 = Vector3.TransformCoordinate(point0, transformation);
                point1 = Vector3.TransformCoordinate(point1, transformation);
            }
        }
        /// <summary>
        /// Profile arc stored as its two end points and one point on the arc between them.
        /// </summary>
        public class Arc : RFANode
        {
            public Vector3 point0, point1,arcpoint;

            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement(nodeName);
                WriteGenericNodeData(writer);
                ToolsIO.WriteVector3(writer, "Point0", point0);
                ToolsIO.WriteVector3(writer,"Point1",point1);
                ToolsIO.WriteVector3(writer,"ArcPoint",arcpoint);
                writer.WriteEndElement();
            }
            public override void ReadXml(XmlNode node)
            {
                base.ReadXml(node);

                RemoveAttributes("Point0", "Point1", "ArcPoint","Center","Radius","Param0","Param1");

                // Accepts either form, three explicit points or a center, radius and two angle
                // parameters. The presence of Point0 decides which form is read.
                if (node.Attributes["Point0"] != null)
                {
                    point0 = ToolsIO.GetVector3(node, "Point0");
                    point1 = ToolsIO.GetVector3(node, "Point1");
                    arcpoint = ToolsIO.GetVector3(node, "ArcPoint");
                }
                else
                {
                    Vector3 center = ToolsIO.GetVector3(node, "Center");
                    double radius = ToolsIO.GetDoubleValue(node, "Radius");
                    double param0 = ToolsIO.GetDoubleValue(node, "Param0");
                    double param1 = ToolsIO.GetDoubleValue(node, "Param1");

                    // Angles are in radians and the arc lies in the XY plane around center.
                    // Example: center (0,0,0), radius 2, Param0 0 and Param1 π give Point0
                    // (2,0,0), Point1 (-2,0,0) and ArcPoint at angle π/2, (0,2,0). Only the point
                    // form is written back.
                    point0 = center + (float)radius * new Vector3((float)Math.Cos(param0), (float)Math.Sin(param0), 0);
                    point1 = center + (float)radius * new Vector3((float)Math.Cos(param1), (float)Math.Sin(param1), 0);
                    arcpoint = center + (float)radius * new Vector3((float)Math.Cos((param0 + param1) / 2), (float)Math.Sin((param0 + param1) / 2), 0);
                }
            }
            public override void Transform(Matrix transformation)
            {
                point0 = Vector3.TransformCoordinate(point0, transformation);
                point1 = Vector3.TransformCoordinate(point1, transformation);
                arcpoint = Vector3.TransformCoordinate(arcpoint, transformation);
            }
        }

        /// <summary>
        /// Sketch on a sketch plane, made of profiles; each profile is a list of Line, Arc or other
        /// nodes in document order.
        /// </summary>
        public class Sketch : Element
        {
            public int sketchplane;
            public List<List<RFANode>> profiles = new List<List<RFANode>>();

            public override void WriteXml(XmlWriter writer)
            {
                // SketchPlaneID must be written before base.WriteXml, which may add a Geometry
                // child, after which no attribute can be written.
                writer.WriteStartElement("Sketch");
                writer.WriteAttributeString("SketchPlaneID", sketchplane.ToString());
                base.WriteXml(writer);
                foreach (List<RFANode> profile in profiles)
                {
                    writer.WriteStartElement("Profile");
                    foreach (RFANode node in profile)
                        node.WriteXml(writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            public override void ReadXml(XmlNode node)
            {
                base.ReadXml(node);
                RemoveAttributes("SketchPlaneID");
                sketchplane = ToolsIO.GetIntValue(node, "SketchPlaneID");
                foreach (XmlNode profile in node.SelectNodes("Profile"))
                {
                    List<RFANode> profilenodes = new List<RFANode>();
                    profiles.Add(profilenodes);
                    // Line and Arc become typed curves. Any other child name is kept as a plain
                    // RFANode with its attributes.
                    foreach (XmlNode sub in profile.ChildNodes)
                    {
                        RFANode newnode = null;
                        switch (sub.Name)
                        {
                            case "Line":
                                newnode = new LineCurve();
                                break;
                            case "Arc":
                                newnode = new RFAXmlFile.Arc();
                                break;
                            default:
                                newnode = new RFANode();
                                break;
                        }
                        newnode.ReadXml(sub);
                        profilenodes.Add(newnode);
                    }
                }
            }

            public override void OffsetIDs(int offset)
            {
                base.OffsetIDs(offset);
                // sketchplane holds the id of a SketchPlane element, so it is shifted by the same
                // offset as the ids.
                sketchplane += offset;
            }

            public override void Transform(Matrix transformation)
            {
                // Moves every curve in every profile with the matrix.
                foreach (List<RFANode> profile in profiles)
                    foreach (RFANode node in profile)
                        node.Transform(transformation);
            }
        }
        /// <summary>
        /// Plane frame: an origin point, a normal and two in-plane axes.
        /// </summary>
        public class SketchPlane : Element
        {
            public Vector3 origin, normal, xvec, yvec;
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("SketchPlane");
                ToolsIO.WriteVector3(writer, "Origin", origin);
                ToolsIO.WriteVector3(writer, "Normal", normal);
                ToolsIO.WriteVector3(writer, "XVec", xvec);
                ToolsIO.WriteVector3(writer, "YVec", yvec);
                base.WriteXml(writer);
                writer.WriteEndElement();
            }
            public override void ReadXml(XmlNode node)
            {
                base.ReadXml(node);
                RemoveAttributes("Origin", "Normal", "XVec", "YVec");
                origin = ToolsIO.GetVector3(node, "Origin");
                normal = ToolsIO.GetVector3(node, "Normal");
                xvec = ToolsIO.GetVector3(node, "XVec");
                yvec = ToolsIO.GetVector3(node, "YVec");
            }
            public override void Transform(Matrix transformation)
            {
                // The origin is moved as a point. The direction vectors use TransformNormal, which
                // ignores translation, and are normalized again so any scaling in the matrix does
                // not change their length.
                origin = Vector3.TransformCoordinate(origin, transformation);
                normal = Vector3.TransformNormal(normal, transformation);
                xvec = Vector3.TransformNormal(xvec, transformation);
                yvec = Vector3.TransformNormal(yvec, transformation);
                normal.Normalize();
                xvec.Normalize();
                yvec.Normalize();
                base.Transform(transformation);
            }
        }
        /// <summary>
        /// Connection point with an origin, three basis vectors, a description and free-form
        /// properties. A connector whose Description is parent, in any case, is not written out.
        /// The descriptions in, out and el select the connectors that SetParameter updates.
        /// </summary>
        public class Connector : Element
        {
            public Vector3 origin, basisX, basisY, basisZ;
            public string Description;
            public Dictionary<string, string> properties = new Dictionary<string, string>();

            public override void WriteXml(XmlWriter writer)
            {
                if (Description.ToLower() == "parent") return;
                writer.WriteStartElement("Connector");
                writer.WriteAttributeString("Description", Description);
                ToolsIO.WriteVector3(writer, "Origin", origin);
                ToolsIO.WriteVector3(writer, "BasisX", basisX);
                ToolsIO.WriteVector3(writer, "BasisY", basisY);
                ToolsIO.WriteVector3(writer, "BasisZ", basisZ);
                // A property whose name is also a leftover attribute updates that attribute, which
                // base.WriteXml then writes. Any other property is written as an
                // underscore-prefixed attribute with spaces turned into underscores; for example,
                // Flow Rate becomes _Flow_Rate.
                foreach (KeyValuePair<string, string> kvp in properties)
                {
                    if (attributes.ContainsKey(kvp.Key))
                        attributes[kvp.Key] = kvp.Value;
                    else
                        writer.WriteAttributeString("_" + kvp.Key.Replace(' ', '_'), kvp.Value);
                }
                base.WriteXml(writer);
                writer.WriteEndElement();
            }
            public override void ReadXml(XmlNode node)
            {
                base.ReadXml(node);
                RemoveAttributes("Description", "Origin", "BasisX", "BasisY", "BasisZ");
                origin = ToolsIO.GetVector3(node, "Origin");
                basisX = ToolsIO.GetVector3(node, "BasisX");
                basisY = ToolsIO.GetVector3(node, "BasisY");
                basisZ = ToolsIO.GetVector3(node, "BasisZ");
                Description = ToolsIO.GetStringValue(node, "Description");
                List<string> toremove = new List<string>();
                string radiusstring;

                // Underscore-prefixed attributes hold properties, so they are dropped from the
                // generic map and rebuilt into properties below.
                foreach (string key in attributes.Keys)
                {
                    if (key.StartsWith("_"))
                        toremove.Add(key);
                }
                foreach (string key in toremove)
                    attributes.Remove(key);

                properties.Clear();
                foreach (XmlAttribute att in node.Attributes)
                {
                    // Reverses the write mapping: _Flow_Rate becomes the property Flow Rate.
                    if (att.Name.StartsWith("_"))
                        properties.Add(att.Name.Substring(1).Replace('_', ' '), att.Value);
                }

                // A plain Radius attribute is moved into properties scaled by 1000, so 0.025
                // becomes 25, replacing any _Radius value. If parsing throws, the property is left
                // as it was, but the attribute is still removed.
                if (attributes.TryGetValue("Radius", out radiusstring))
                {
                    try
                    {
                        properties["Radius"] = (float.Parse(radiusstring, DB.nfi) * 1000).ToString(DB.nfi);
                    }
                    catch (Exception)
                    {
                    }
                    attributes.Remove("Radius");
                }
            }
            public override void Transform(Matrix transformation)
            {
                // Same scheme as SketchPlane.Transform: the origin is moved as a point, and the
                // basis vectors are moved as directions and normalized afterwards.
                origin = Vector3.TransformCoordinate(origin, transformation);
                basisX = Vector3.TransformNormal(basisX, transformation);
                basisY = Vector3.TransformNormal(basisY, transformation);
                basisZ = Vector3.TransformNormal(basisZ, transformation);
                basisX.Normalize();
                basisY.Normalize();
                basisZ.Normalize();
                base.Transform(transformation);
            }

            /// <summary>
            /// Builds a matrix whose first three rows are the x, y and z axes and whose fourth row
            /// is the origin, the row-vector layout SlimDX uses. z is basisX × basisY, negated when
            /// flipn is set, and x is then recomputed as y × z so the axes are orthogonal and
            /// right-handed. Example: basisX (1,0,0), basisY (0,1,0) and flipn true give z (0,0,-1)
            /// and x (-1,0,0).
            /// </summary>
            public Matrix GetConnectorTransform(bool flipn)
            {
                Matrix pc = Matrix.Identity;
                Vector3 x = basisX;
                Vector3 y = basisY;
                Vector3 z = Vector3.Cross(x, y);
                if (flipn) z = -z;
                x = Vector3.Cross(y, z);
                x.Normalize();
                y.Normalize();
                z.Normalize();
                pc.M11 = x.X;
                pc.M12 = x.Y;
                pc.M13 = x.Z;
                pc.M21 = y.X;
                pc.M22 = y.Y;
                pc.M23 = y.Z;
                pc.M31 = z.X;
                pc.M32 = z.Y;
                pc.M33 = z.Z;
                pc.M41 = origin.X;
                pc.M42 = origin.Y;
                pc.M43 = origin.Z;
                return pc;
            }
        }

        /// <summary>
        /// Sweep of a profile sketch along a path sketch, both referenced by element id.
        /// </summary>
        public class Sweep : Element
        {
            public int pathsketch;
            public int profilesketch;
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("Sweep");
                writer.WriteAttributeString("PathSketchId", pathsketch.ToString());
                writer.WriteAttributeString("ProfileSketchId", profilesketch.ToString());
                base.WriteXml(writer);
                writer.WriteEndElement();
            }
            public override void ReadXml(XmlNode node)
            {
                base.ReadXml(node);
                RemoveAttributes("PathSketchId", "ProfileSketchId");
                // The ids are also accepted under the names PathSketchid and
                // ProfileSketchSketchid. The larger of the two values read for each is kept, and
                // only the first names are written.
                RemoveAttributes("PathSketchid", "ProfileSketchSketchid");
                pathsketch = ToolsIO.GetIntValue(node, "PathSketchId");
                pathsketch = Math.Max(pathsketch, ToolsIO.GetIntValue(node, "PathSketchid"));
                profilesketch = ToolsIO.GetIntValue(node, "ProfileSketchId");
                profilesketch = Math.Max(profilesketch, ToolsIO.GetIntValue(node, "ProfileSketchSketchid"));
            }
            public override void OffsetIDs(int offset)
            {
                base.OffsetIDs(offset);
                pathsketch += offset;
                profilesketch += offset;
            }
        }

        /// <summary>
        /// Extrusion of a sketch between two offsets, referring to the sketch by id.
        /// </summary>
        public class Extrusion : Element
        {
            public int sketch;
            public double startOffset, endOffset;
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("Extrusion");
                writer.WriteAttributeString("SketchId", sketch.ToString());
                writer.WriteAttributeString("StartOffset", startOffset.ToString(DB.nfi));
                writer.WriteAttributeString("EndOffset", endOffset.ToString(DB.nfi));
                base.WriteXml(writer);
                writer.WriteEndElement();
            }
            public override void ReadXml(XmlNode node)
            {
                base.ReadXml(node);
                RemoveAttributes("SketchId", "StartOffset", "EndOffset");
                sketch = ToolsIO.GetIntValue(node, "SketchId");
                startOffset = ToolsIO.GetDoubleValue(node, "StartOffset");
                endOffset = ToolsIO.GetDoubleValue(node, "EndOffset");
            }
            public override void OffsetIDs(int offset)
            {
                base.OffsetIDs(offset);
                sketch += offset;
            }
        }
        /// <summary>
        /// Revolution of a sketch around the axis through point0 and point1, between two angles;
        /// the axis is written as Axis0 and Axis1.
        /// </summary>
        public class Revolution : Element
        {
            public int sketch;
            public Vector3 point0;
            public Vector3 point1;
            public double startAngle, endAngle;

            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("Revolution");
                writer.WriteAttributeString("SketchId", sketch.ToString());
                ToolsIO.WriteVector3(writer, "Axis0", point0);
                ToolsIO.WriteVector3(writer, "Axis1", point1);
                writer.WriteAttributeString("StartAngle", startAngle.ToString(DB.nfi));
                writer.WriteAttributeString("EndAngle", endAngle.ToString(DB.nfi));
                base.WriteXml(writer);
                writer.WriteEndElement();
            }
            public override void ReadXml(XmlNode node)
            {
                base.ReadXml(node);
                RemoveAttributes("SketchId", "Axis0", "Axis1", "StartAngle", "EndAngle");
                sketch = ToolsIO.GetIntValue(node, "SketchId");
                this.point0 = ToolsIO.GetVector3(node, "Axis0");
                this.point1 = ToolsIO.GetVector3(node, "Axis1");
                this.startAngle = ToolsIO.GetDoubleValue(node, "StartAngle");
                this.endAngle = ToolsIO.GetDoubleValue(node, "EndAngle");
            }
            public override void OffsetIDs(int offset)
            {
                base.OffsetIDs(offset);
                sketch += offset;
            }
            public override void Transform(Matrix transformation)
            {
                // Moves the element geometry and then both axis points; the angles are kept.
                base.Transform(transformation);
                point0 = Vector3.TransformCoordinate(point0, transformation);
                point1 = Vector3.TransformCoordinate(point1, transformation);
            }
        }

        /// <summary>
        /// Named parameter. Group holds the part of a dotted name before its last dot, and Type is
        /// the value type, string unless SetParameter is given another.
        /// </summary>
        public class Parameter : Element
        {
            public string Name;
            public string Value;
            public string Type;
            public string Group;
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("Parameter");
                writer.WriteAttributeString("Name", Name);
                writer.WriteAttributeString("Value", Value);
                writer.WriteAttributeString("Type", Type);
                writer.WriteAttributeString("ParameterGroup", Group);
                base.WriteXml(writer);
                writer.WriteEndElement();
            }
            public override void ReadXml(XmlNode node)
            {
                base.ReadXml(node);
                RemoveAttributes("Name", "Value", "Type", "ParameterGroup");
                Name = ToolsIO.GetStringValue(node, "Name");
                Value = ToolsIO.GetStringValue(node,"Value");
                Type = ToolsIO.GetStringValue(node, "Type");
                Group  = ToolsIO.GetStringValue (node,"ParameterGroup");
            }
        }

        /// <summary>
        /// Chooses the target of SetParameter: a Global parameter element, or the connectors whose
        /// Description is in, out or el.
        /// </summary>
        public enum ParameterType
        {
            Global, InputConnector, OutputConnector, ElectricalConnector
        }

        public RFAXmlFile()
        {

        }
        public RFAXmlFile(string filename)
        {
            init(filename);
        }
        public RFAXmlFile(XmlDocument xml)
        {
            init(xml);
        }
        public void init(string filename)
        {
            XmlDocument xml = new XmlDocument();
            // The resolver is cleared so that loading does not fetch external resources the file
            // refers to, such as a DTD.
            xml.XmlResolver = null;
            xml.Load(filename);
            init(xml);
        }
        /// <summary>
        /// Fills Up, Name and Elements from the RevitFamily root and throws ArgumentException when
        /// that root is absent. Children with other names are ignored and are lost on write.
        /// </summary>
        public void init(XmlDocument xml)
        {
            XmlNode top = xml.SelectSingleNode("RevitFamily");
            if (top == null) throw new ArgumentException("The RFAXML did not contain a RevitFamily node.");
            XmlAttribute upAttr = top.Attributes["Up"];
            if (upAttr != null && Enum.IsDefined(typeof(UpEnum), upAttr.Value))
                Up = (UpEnum)Enum.Parse(typeof(UpEnum), upAttr.Value);
            XmlAttribute nameAttr = top.Attributes["Name"];
            if (nameAttr != null)
                Name = nameAttr.Value;
            foreach (XmlNode child in top.ChildNodes)
            {
                Element e = null;
                switch (child.Name)
                {
                    case "Extrusion":
                        e = new RFAXmlFile.Extrusion();
                        break;
                    case "Sweep":
                        e = new RFAXmlFile.Sweep();
                        break;
                    case "Revolution":
                        e = new RFAXmlFile.Revolution();
                        break;
                    case "Sketch":
                        e = new RFAXmlFile.Sketch();
                        break;
                    case "SketchPlane":
                        e = new RFAXmlFile.SketchPlane();
                        break;
                    case "Connector":
                        e = new RFAXmlFile.Connector();
                        break;
                    case "Parameter":
                        e = new RFAXmlFile.Parameter();
                        break;
                }
                if (e != null)
                {
                    e.ReadXml(child);
                    // A repeated id throws ArgumentException from Dictionary.Add.
                    Elements.Add(e.id, e);
                }
            }
        }
        /// <summary>
        /// When isAssetFile is set, the name is first passed through
        /// Calbedex.AssetManager.GetAssetFileName before loading.
        /// </summary>
        public RFAXmlFile(string filename, bool isAssetFile)
        {
            if (isAssetFile)
            {
                filename = Calbedex.AssetManager.GetAssetFileName(filename);
            }
            init(filename);
        }
        public Parameter SetParameter(string name, string value)
        {
            return SetParameter(name, value, ParameterType.Global, "string");
        }
        public Parameter SetParameter(string name, string value, ParameterType type)
        {
            return SetParameter(name, value, type, "string");
        }
        /// <summary>
        /// Splits a dotted name at its last dot, so Pipe.Size.Diameter gives group Pipe.Size and
        /// name Diameter. For Global, an existing parameter with the same name and group gets the
        /// new value and is returned. Otherwise a new one is added with an id one above the largest
        /// id, for example 8 when the largest is 7. For connector types, the property is set on
        /// every connector whose Description matches, case ignored, and null is returned.
        /// </summary>
        public Parameter SetParameter(string name, string value, ParameterType type, string valueType)
        {
            string group = "";
            int index = 0;
            Parameter param = null;
            if (name.Contains("."))
            {
                group = name.Substring(0, name.LastIndexOf("."));
                name = name.Substring(group.Length + 1);
            }
            foreach (Element e in Elements.Values)
            {
                // The largest id is complete only when the loop runs to the end, which it does
                // whenever no existing parameter matches.
                index = Math.Max(index, e.id);
                if (type == ParameterType.Global)
                {
                    param = e as RFAXmlFile.Parameter;
                    if (param != null && param.Name == name && param.Group == group)
                    {
                        param.Value = value;
                        return param;
                    }
                }
                else
                {
                    Connector c = e as Connector;
                    if (c != null)
                    {
                        if ((type == ParameterType.ElectricalConnector && c.Description.ToLower() == "el") ||
                             (type == ParameterType.InputConnector && c.Description.ToLower() == "in") ||
                             (type == ParameterType.OutputConnector && c.Description.ToLower() == "out"))
                        {
                            c.properties[name] = value;
                        }
                    }
                }
            }
            if (type == ParameterType.Global)
            {
                param = new Parameter();
                param.id = index + 1;
                Elements.Add(param.id, param);
                param.Name = name;
                param.Group = group.ToString();
                param.Value = value;
                param.Type = valueType;
                return param;
            }
            return null;
        }
        /// <summary>
        /// Overload that discards the message text.
        /// </summary>
        public bool Add(string filename, bool isAssetFile, SlimDX.Matrix parenttransformation, float roll)
        {
            string dummy;
            return Add(filename, isAssetFile, parenttransformation, roll, out dummy);
        }
        /// <summary>
        /// Returns the inverse of the parent connector's frame with z flipped. This takes
        /// coordinates of this file into that connector's local frame. Returns null when there is
        /// no parent connector, and only one is used.
        /// </summary>
        public Matrix? ExtractParentConnectorTransform()
        {
            foreach (Element e in Elements.Values)
            {
                Connector c = e as Connector;
                if (c != null && c.Description.ToLower () == "parent")
                {
                    Matrix connectortransform = c.GetConnectorTransform(true);
                    connectortransform.Invert();
                    return connectortransform;
                }
            }
            return null;
        }
        /// <summary>
        /// All connectors except the one described as parent, which ExtractParentConnectorTransform
        /// uses instead.
        /// </summary>
        public List<Connector> ExtractActualConnectors()
        {
            List<Connector> result = new List<Connector>();
            foreach (Element e in Elements.Values)
            {
                Connector c = e as Connector;
                if (c != null && c.Description.ToLower() != "parent") result.Add(c);
            }
            return result;
        }
        /// <summary>
        /// Merges another file into this one. Returns false with a message only when the file does
        /// not exist. A missing parent connector sets errmsg but still merges using
        /// parenttransformation alone and returns true.
        /// </summary>
        public bool Add(string assetfilename, bool isAssetFile, SlimDX.Matrix parenttransformation, float roll, out string errmsg)
        {
            int maxIndex = 0;
            foreach (Element e in Elements.Values)
                maxIndex = Math.Max(maxIndex, e.id);
            string filename = assetfilename;
            if (isAssetFile) filename = Calbedex.AssetManager.GetAssetFileName(filename);
            if (!File.Exists(filename))
            {
                errmsg = assetfilename + " not found";
                return false;
            }

            RFAXmlFile vertical = new RFAXmlFile(filename);
            Matrix trans = parenttransformation;
            Matrix? parenttrans = vertical.ExtractParentConnectorTransform();
            if (parenttrans != null)
            {
                // SlimDX multiplies row vectors from the left. Points are therefore first taken
                // into the parent connector's frame, then rotated by roll radians around that
                // frame's z axis, then placed by parenttransformation.
                trans = SlimDX.Matrix.RotationZ(roll) * parenttrans.Value * trans;
            }
            errmsg = (parenttrans != null) ? "" : filename + ": No parent connector";
            foreach (Element e in vertical.Elements.Values)
            {
                e.Transform(trans);
                // Ids are shifted by the host's largest id, taken before merging. For example,
                // with host ids up to 12, a merged element 3 becomes 15 and its SketchId 2 becomes
                // 14. The loaded elements themselves are moved into Elements, not copied.
                e.OffsetIDs(maxIndex);
                Elements.Add(e.id, e);
            }
            return true;
        }
        public void Write(string filename)
        {
            XmlTextWriter writer = new XmlTextWriter(filename, Encoding.UTF8);
            // WriteToXml closes the writer and with it the file.
            WriteToXml(writer);
        }
        public string ToXml()
        {
            // Utf8StringWriter makes the XML declaration read utf-8, where a plain StringWriter
            // reports UTF-16.
            Utf8StringWriter sw = new Utf8StringWriter();
            XmlTextWriter writer = new XmlTextWriter(sw);
            WriteToXml(writer);
            return sw.ToString();
        }
        protected void WriteToXml(XmlTextWriter writer)
        {
            writer.WriteStartDocument();
            writer.WriteStartElement("RevitFamily");
            if (Up != null)
                writer.WriteAttributeString("Up", Up.ToString());
            if (Name != null)
                writer.WriteAttributeString("Name", Name.ToString());
            // Each element writes its own tag; a Connector described as parent writes nothing.
            foreach (Element e in Elements.Values)
                e.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
        }
    }
}
