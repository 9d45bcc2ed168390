/*
 * Defines four kinds of snappable geometry: a line segment, a point, a circle and an arc. Each has
 * an item that holds the shape's coordinates and an instance that marks one snap position on it.
 * An item's CreateInstance builds an instance that keeps a reference to that item, so instance
 * positions are computed from the item's current fields on every call. Items write their own XML
 * element, while instances write only attributes into an element the caller already has open. A
 * loaded instance holds only the visual name and ID strings and reports IsValid false until
 * Connect finds its item in a list; Clone shares that same item.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using SlimDX;

using VConfig.Data;
using VConfig.Graphics3D;

namespace Calbedex.Graphics3D
{
	/// <summary>
	/// Line segment from start_point to end_point, tied to visual vis and the ID given at
	/// construction; its public fields are read live by every LineSnapInstance that references it.
	/// </summary>
	public class LineSnapItem : ISnapItem
    {
        IVisual vis;
		public Vector3 start_point;
        public Vector3 end_point;

		private int _ID = -1;

        public LineSnapItem(IVisual vis, int in_ID)
		{
			this.vis = vis;
			this._ID = in_ID;
		}

        /// <summary>
        /// Intersects the ray from o along dir with the line through the segment and keeps only
        /// outv, the parameter along dif; outu is discarded. The point can fall beyond either end,
        /// because the instance constructor clamps it through FindSnapPoint.
        /// </summary>
        public ISnapInstance CreateInstance(Vector3 o, Vector3 dir)
        {
            float outu, outv;
            Vector3 dif = end_point - start_point;
            Algo3D.RayRayISect(
                o,  dir,
                start_point,    dif,
                out outu, out outv);
            return new LineSnapInstance(this, start_point + dif * outv);
		}

        public IVisual GetIVisual()
		{
			return vis;
		}

		/// <summary>
		/// Reads only the two endpoints; vis and ID are not stored in XML and come solely from the
		/// constructor.
		/// </summary>
		public void Load(System.Xml.XmlNode node)
		{
			start_point = ToolsIO.GetVector3(node,"start_point");
			end_point = ToolsIO.GetVector3(node,"end_point");
		}

		/// <summary>
		/// Writes one LineSnapItem element with both endpoints under the names Load reads back.
		/// </summary>
		public void Save(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("LineSnapItem");
			ToolsIO.WriteVector3(writer, "start_point", start_point);
			ToolsIO.WriteVector3(writer, "end_point", end_point);

			writer.WriteEndElement();
		}

		/// <summary>
		/// Each component property reads or writes one coordinate of the public field, so an edit
		/// shows up at once in any instance referencing this item.
		/// </summary>
		public float Start_X
		{
			get
			{
				return start_point.X;
			}
			set
			{
				start_point.X = value;
			}
		}

		public float Start_Y
		{
			get
			{
				return start_point.Y;
			}
			set
			{
				start_point.Y = value;
			}
		}

		public float Start_Z
		{
			get
			{
				return start_point.Z;
			}
			set
			{
				start_point.Z = value;
			}
		}

		public float End_X
		{
			get
			{
				return end_point.X;
			}
			set
			{
				end_point.X = value;
			}
		}

		public float End_Y
		{
			get
			{
				return end_point.Y;
			}
			set
			{
				end_point.Y = value;
			}
		}

		public float End_Z
		{
			get
			{
				return end_point.Z;
			}
			set
			{
				end_point.Z = value;
			}
		}

        /// <summary>
        /// Browsable(false) hides the read-only ID from a PropertyGrid; Connect matches instances
        /// against its decimal string.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public int ID
        {
            get { return _ID; }
        }
        /// <summary>
        /// Projects point onto the segment: k is the projection parameter along a = end - start,
        /// clamped to [0,1] so the result stays on the segment. With start (0,0,0), end (10,0,0)
        /// and point (3,5,0), k = 30/100 = 0.3 and (3,0,0) is returned; point (-4,1,0) gives k =
        /// -0.4, clamped to 0, returning start. Coincident endpoints make Dot(a,a) zero, so
        /// endpoints must differ.
        /// </summary>
        public Vector3 FindSnapPoint(Vector3 point)
        {
            Vector3 a = end_point - start_point;
            float k = Vector3.Dot(a, point - start_point) / Vector3.Dot(a, a);

            k = (float)Math.Min(Math.Max(k, 0), 1);

            return start_point + a * k;
        }
    }

    // Specifies a position (snap point) on a line feature,
    // that can be dragged to snap.
    public class LineSnapInstance : ISnapInstance
    {
        /// <summary>
        /// Null for instances made by the parameterless constructor, and after Load until Connect
        /// finds a match; IsValid reports this.
        /// </summary>
        private LineSnapItem m_line;
        internal LineSnapInstance() { }

        /// <summary>
        /// Stores percent as the snapped point's distance from end_point over the segment length,
        /// so 1 means start_point and 0 means end_point. Continuing the FindSnapPoint example,
        /// snapped (3,0,0) gives |(7,0,0)| / 10 = 0.7.
        /// </summary>
        public LineSnapInstance(LineSnapItem line, Vector3 point)
        {
            m_line = line;
            visual_name = line.GetIVisual().Name;
            visual_id = line.ID.ToString();
            percent = (line.end_point - line.FindSnapPoint(point)).Length() / (line.end_point - line.start_point).Length();
        }

        /// <summary>
        /// Weights start_point by percent, inverting the constructor's measure: percent 0.7 on
        /// (0,0,0)-(10,0,0) gives 0.7*0 + 0.3*10 = 3 on X. Only the fraction is kept, so moving an
        /// endpoint moves this position proportionally.
        /// </summary>
        public Vector3 GetPosition()
        {
            return percent * m_line.start_point + (1-percent)*m_line.end_point;
        }

        /// <summary>
        /// Returns whichever endpoint lies less far along dir. With start (0,0,0), end (10,0,0) and
        /// dir (1,0,0), the dots are 0 and 10, so start is returned; on a tie, end_point wins.
        /// </summary>
        public Vector3 GetClosestPosition(Vector3 dir)
        {
            // Depends only on direction, so the instance is immutable.
            if (Vector3.Dot(m_line.start_point, dir) < Vector3.Dot(m_line.end_point, dir))
                return m_line.start_point;
            return m_line.end_point;
        }

        /// <summary>
        /// Points from end_point toward start_point and is not normalized, so its length equals the
        /// segment length.
        /// </summary>
        public Vector3 GetDirection()
        {
            return m_line.start_point - m_line.end_point;
        } 

        public IVisual GetIVisual()
        {
            return m_line.GetIVisual();
        }

        public ISnapItem GetISnapItem()
        {
            return m_line;
        }

        /// <summary>
        /// Lookup keys for Connect: the item's visual Name and the decimal string of its ID.
        /// </summary>
        private string visual_name = "";
        private string visual_id = "";
        /// <summary>
        /// Fraction toward start_point as set in the constructor; saved with the DB.nfi number
        /// format.
        /// </summary>
        private float percent;
        /// <summary>
        /// Restores only the keys and percent; m_line is untouched, so a fresh instance stays
        /// invalid until Connect runs.
        /// </summary>
        public void Load(System.Xml.XmlNode node)
        {
            visual_name = ToolsIO.GetStringValue(node, "visual_name");
            visual_id = ToolsIO.GetStringValue(node, "visual_id");
            percent = ToolsIO.GetFloatValue(node, "percent");
        }

        /// <summary>
        /// Takes name and ID from the linked item rather than the stored keys, so m_line must be
        /// set before saving.
        /// </summary>
        public void Save(System.Xml.XmlWriter writer)
        {
            writer.WriteAttributeString("instance_type", "Line");
            writer.WriteAttributeString("visual_name", m_line.GetIVisual().Name);
            writer.WriteAttributeString("visual_id", m_line.ID.ToString());
            writer.WriteAttributeString("percent", percent.ToString(DB.nfi));
        }

        /// <summary>
        /// A non-null vis overrides the loaded name. Every item is then checked for a matching
        /// visual Name, a matching ID string and the LineSnapItem type; a later match replaces an
        /// earlier one, and no match leaves m_line as it was. Every item's GetIVisual must be
        /// non-null, since its Name is read.
        /// </summary>
        public void Connect(IVisual vis, List<ISnapItem> snap_items)
        {
            if (vis != null)
            {
                visual_name = vis.Name;
            }
            foreach (ISnapItem item in snap_items)
            {
                if (item.GetIVisual().Name == visual_name)//name == element name
                {
                    if (item.ID.ToString() == visual_id)// ID == elements ID in ipnselementslot
                    {
                        if (item is LineSnapItem)
                            m_line = item as LineSnapItem;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the keys and percent but shares the LineSnapItem, so edits to the item move both
        /// instances.
        /// </summary>
        public ISnapInstance Clone()
        {
            LineSnapInstance other = new LineSnapInstance();
            other.m_line = m_line;
            other.percent = percent;
            other.visual_name = visual_name;
            other.visual_id = visual_id;
            return other;
        }

    	/// <summary>
    	/// True once an item is linked, either by the public constructor or by a matching Connect.
    	/// </summary>
    	public bool IsValid()
    	{
    		return m_line != null;
    	}
    }

	/// <summary>
	/// Single fixed point tied to visual vis; instances read its point field on every call.
	/// </summary>
	public class PointSnapItem : ISnapItem
    {
        IVisual vis;
		public Vector3 point;

		private int _ID = -1;

        public PointSnapItem(IVisual vis, int in_ID)
		{
			this.vis = vis;
			this._ID = in_ID;
		}

		/// <summary>
		/// Ignores the ray, since an instance on a point can only sit at the point.
		/// </summary>
		public ISnapInstance CreateInstance(Vector3 o, Vector3 dir)
		{
            return new PointSnapInstance(this);
		}

        public IVisual GetIVisual()
        {
            return vis;
        }

        public void Load(System.Xml.XmlNode node)
        {
            point = ToolsIO.GetVector3(node, "point");
        }

        /// <summary>
        /// Writes a PointSnapItem element holding the point under the name Load reads.
        /// </summary>
        public void Save(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("PointSnapItem");
            ToolsIO.WriteVector3(writer, "point", point);

            writer.WriteEndElement();
        }

		/// <summary>
		/// Component properties write straight through to point, which PointSnapInstance reads each
		/// time it is asked for a position.
		/// </summary>
		public float X
		{
			get
			{
				return point.X;
			}
			set
			{
				point.X = value;
			}
		}

		public float Y
		{
			get
			{
				return point.Y;
			}
			set
			{
				point.Y = value;
			}
		}

		public float Z
		{
			get
			{
				return point.Z;
			}
			set
			{
				point.Z = value;
			}
		}

        [System.ComponentModel.Browsable(false)]
        public int ID
        {
            get { return _ID; }
        }
    }

    // Specifies a position (snap point) on a point feature,
    // that can be dragged to snap.
    public class PointSnapInstance : ISnapInstance
    {
    	/// <summary>
    	/// Null until the public constructor or Connect links an item; Clone keeps the same
    	/// reference.
    	/// </summary>
    	private PointSnapItem m_point;
    	internal PointSnapInstance() { }

    	public PointSnapInstance(PointSnapItem point)
        {
    		m_point = point;
            visual_name = point.GetIVisual().Name;
            visual_id = point.ID.ToString();
        }

        /// <summary>
        /// Reflects the item's current point, because the instance stores no position of its own.
        /// </summary>
        public Vector3 GetPosition()
        {
            return m_point.point;
        }

        /// <summary>
        /// Ignores dir, since a point offers only one position.
        /// </summary>
        public Vector3 GetClosestPosition(Vector3 dir)
        {
            // Depends only on direction, so the instance is immutable.
            return m_point.point;
        }

        public IVisual GetIVisual()
        {
            return m_point.GetIVisual();
        }

        public ISnapItem GetISnapItem()
        {
            return m_point;
        }

        private string visual_name = "";
        private string visual_id = "";
        /// <summary>
        /// Restores only the lookup keys; there is no position to load.
        /// </summary>
        public void Load(System.Xml.XmlNode node)
        {
            visual_name = ToolsIO.GetStringValue(node, "visual_name");
            visual_id = ToolsIO.GetStringValue(node, "visual_id");
        }

        /// <summary>
        /// As with the line instance, name and ID come from m_point, so it must be linked before
        /// saving.
        /// </summary>
        public void Save(System.Xml.XmlWriter writer)
        {
            writer.WriteAttributeString("instance_type", "Point");
            writer.WriteAttributeString("visual_name", m_point.GetIVisual().Name);
            writer.WriteAttributeString("visual_id", m_point.ID.ToString());
        }

        /// <summary>
        /// Uses the same matching rule as the line instance, accepting only a PointSnapItem; the
        /// last match wins.
        /// </summary>
        public void Connect(IVisual vis, List<ISnapItem> snap_items)
        {
            if (vis != null)
            {
                visual_name = vis.Name;
            }
            foreach (ISnapItem item in snap_items)
            {
                if (item.GetIVisual().Name == visual_name)//name == element name
                {
                    if (item.ID.ToString() == visual_id)// ID == elements ID in ipnselementslot
                    {
                        if (item is PointSnapItem)
                            m_point = item as PointSnapItem;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the keys and shares the PointSnapItem with the original.
        /// </summary>
        public ISnapInstance Clone()
        {
            PointSnapInstance other = new PointSnapInstance();
            other.visual_id = visual_id;
            other.visual_name = visual_name;
            other.m_point = m_point;
            return other;
        }

    	public bool IsValid()
    	{
    		return m_point != null;
    	}
    }

	/// <summary>
	/// Circle given by center, a stored radius and a normal that defaults to +Y; its instance's
	/// GetClosestPosition never reads the normal.
	/// </summary>
	public class CircleSnapItem : ISnapItem
    {
        IVisual vis;
		public Vector3 center_point;
		public Vector3 normal = new Vector3(0,1,0);
		public float radius;

		private int _ID = -1;

        public CircleSnapItem(IVisual vis, int in_ID)
		{
			this.vis = vis;
			this._ID = in_ID;
		}

        /// <summary>
        /// Ignores the ray; instances are positioned from the center.
        /// </summary>
        public ISnapInstance CreateInstance(Vector3 o, Vector3 dir)
        {
            return new CircleSnapInstance(this);
		}

        public IVisual GetIVisual()
        {
            return vis;
        }

        /// <summary>
        /// Load replaces the +Y default with whatever normal the node supplies.
        /// </summary>
        public void Load(System.Xml.XmlNode node)
        {
            center_point = ToolsIO.GetVector3(node, "center_point");
            radius = ToolsIO.GetFloatValue(node, "radius");
            normal = ToolsIO.GetVector3(node, "normal");
        }

        /// <summary>
        /// Writes center and normal through ToolsIO and radius as a DB.nfi-formatted attribute,
        /// under the names Load reads.
        /// </summary>
        public void Save(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("CircleSnapItem");
            ToolsIO.WriteVector3(writer, "center_point", center_point);
            writer.WriteAttributeString("radius", radius.ToString(DB.nfi));
            ToolsIO.WriteVector3(writer, "normal", normal);
            writer.WriteEndElement();
        }

        public float Center_X
        {
            get
            {
                return center_point.X;
            }
            set
            {
                center_point.X = value;
            }
        }

        public float Center_Y
        {
            get
            {
                return center_point.Y;
            }
            set
            {
                center_point.Y = value;
            }
        }

        public float Center_Z
        {
            get
            {
                return center_point.Z;
            }
            set
            {
                center_point.Z = value;
            }
        }

		/// <summary>
		/// Here radius is a stored field; ArcSnapItem instead derives its Radius from center and
		/// start.
		/// </summary>
		public float Radius
		{
			get
			{
				return radius;
			}
			set
			{
				radius = value;
			}
		}

		/// <summary>
		/// Normal components are set one at a time and are never renormalized.
		/// </summary>
		public float Normal_X
		{
			get
			{
				return normal.X;
			}
			set
			{
				normal.X = value;
			}
		}
		public float Normal_Y
		{
			get
			{
				return normal.Y;
			}
			set
			{
				normal.Y = value;
			}
		}
		public float Normal_Z
		{
			get
			{
				return normal.Z;
			}
			set
			{
				normal.Z = value;
			}
		}

        [System.ComponentModel.Browsable(false)]
        public int ID
        {
            get { return _ID; }
        }
    }

    // Specifies a position (snap point) on a circle feature,
    // that can be dragged to snap.
    public class CircleSnapInstance : ISnapInstance
    {
    	/// <summary>
    	/// Null until the public constructor or Connect links a CircleSnapItem.
    	/// </summary>
    	private CircleSnapItem m_circle;
    	internal CircleSnapInstance() { }

    	public CircleSnapInstance(CircleSnapItem circle)
        {
    		m_circle = circle;
            visual_name = circle.GetIVisual().Name;
            visual_id = circle.ID.ToString();
        }

        /// <summary>
        /// Returns the circle's center, not a point on the rim.
        /// </summary>
        public Vector3 GetPosition()
        {
            return m_circle.center_point;
        }

        /// <summary>
        /// Flattens dir onto the XZ plane, normalizes it and steps one radius back from the center,
        /// which gives the rim point facing against dir. For center (0,0,0), radius 2 and dir
        /// (1,5,0), dir becomes (1,0,0) and (-2,0,0) is returned. A purely vertical dir leaves a
        /// zero vector to normalize, so dir needs an X or Z component.
        /// </summary>
        public Vector3 GetClosestPosition(Vector3 dir)
        {
            dir.Y = 0;
            dir.Normalize();
            // Depends only on direction, so the instance is immutable.
            return m_circle.center_point - m_circle.radius * dir;
        }

        public IVisual GetIVisual()
        {
            return m_circle.GetIVisual();
        }

        public ISnapItem GetISnapItem()
        {
            return m_circle;
        }

        private string visual_name = "";
        private string visual_id = "";
        public void Load(System.Xml.XmlNode node)
        {
            visual_name = ToolsIO.GetStringValue(node, "visual_name");
            visual_id = ToolsIO.GetStringValue(node, "visual_id");
        }

        /// <summary>
        /// Unlike the line and point instances, this falls back to the stored keys when no item or
        /// visual is linked, so an unconnected instance still writes the keys it loaded.
        /// </summary>
        public void Save(System.Xml.XmlWriter writer)
        {
            writer.WriteAttributeString("instance_type", "Circle");

            writer.WriteAttributeString("visual_name", m_circle != null && m_circle.GetIVisual() != null ? m_circle.GetIVisual().Name : this.visual_name);
            writer.WriteAttributeString("visual_id", m_circle != null ? m_circle.ID.ToString() : this.visual_id);
        }

        /// <summary>
        /// Uses the same matching as the other instances, keeping only a CircleSnapItem.
        /// </summary>
        public void Connect(IVisual vis, List<ISnapItem> snap_items)
        {
            if ( vis != null )
            {
                visual_name = vis.Name;
            }
            foreach (ISnapItem item in snap_items)
            {
                if (item.GetIVisual().Name == visual_name)//name == element name
                {
                    if (item.ID.ToString() == visual_id)// ID == elements ID in ipnselementslot
                    {
                        if (item is CircleSnapItem)
                            m_circle = item as CircleSnapItem;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the keys and shares the CircleSnapItem with the original.
        /// </summary>
        public ISnapInstance Clone()
        {
            CircleSnapInstance other = new CircleSnapInstance();
            other.visual_id = visual_id;
            other.visual_name = visual_name;
            other.m_circle = m_circle;
            return other;
        }

    	public bool IsValid()
    	{
    		return m_circle != null;
    	}
    }

	/// <summary>
	/// Arc defined by center, a start point on the rim, a normal that defaults to +Y and an angle
	/// swept from the start; its radius is derived, not stored.
	/// </summary>
	public class ArcSnapItem : ISnapItem
    {
        IVisual vis;
		public Vector3 center_point;
		public Vector3 normal = new Vector3(0,1,0);
		public Vector3 start_point;
		public float angle;

		private int _ID = -1;

        public ArcSnapItem(IVisual vis, int in_ID)
		{
			this.vis = vis;
			this._ID = in_ID;
		}

        /// <summary>
        /// Ignores the ray; the instance snaps to the center.
        /// </summary>
        public ISnapInstance CreateInstance(Vector3 o, Vector3 dir)
        {
            return new ArcSnapInstance(this);
		}

        public IVisual GetIVisual()
        {
            return vis;
        }

        /// <summary>
        /// Reads center, start, normal and angle; the radius then follows from center and start.
        /// </summary>
        public void Load(System.Xml.XmlNode node)
        {
            center_point = ToolsIO.GetVector3(node, "center_point");
            start_point = ToolsIO.GetVector3(node, "start_point");
            normal = ToolsIO.GetVector3(node, "normal");
            angle = ToolsIO.GetFloatValue(node, "angle");
        }

        /// <summary>
        /// Writes the vectors through ToolsIO and the angle as a DB.nfi attribute, under the names
        /// Load reads.
        /// </summary>
        public void Save(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("ArcSnapItem");
            ToolsIO.WriteVector3(writer, "center_point", center_point);
            ToolsIO.WriteVector3(writer, "start_point", start_point);
            ToolsIO.WriteVector3(writer, "normal", normal);
            writer.WriteAttributeString("angle", angle.ToString(DB.nfi));
            writer.WriteEndElement();
        }

        public float Center_X
        {
            get
            {
                return center_point.X;
            }
            set
            {
                center_point.X = value;
            }
        }

        public float Center_Y
        {
            get
            {
                return center_point.Y;
            }
            set
            {
                center_point.Y = value;
            }
        }

        public float Center_Z
        {
            get
            {
                return center_point.Z;
            }
            set
            {
                center_point.Z = value;
            }
        }

        public float Start_X
        {
            get
            {
                return start_point.X;
            }
            set
            {
                start_point.X = value;
            }
        }

        public float Start_Y
        {
            get
            {
                return start_point.Y;
            }
            set
            {
                start_point.Y = value;
            }
        }

        public float Start_Z
        {
            get
            {
                return start_point.Z;
            }
            set
            {
                start_point.Z = value;
            }
        }

        /// <summary>
        /// EndPoint passes this value to Math.Cos and Math.Sin, so it is taken in radians.
        /// </summary>
        public float Angle
        {
            get
            {
                return angle;
            }
            set
            {
                angle = value;
            }
        }

        public float Normal_X
        {
            get
            {
                return normal.X;
            }
            set
            {
                normal.X = value;
            }
        }
        public float Normal_Y
        {
            get
            {
                return normal.Y;
            }
            set
            {
                normal.Y = value;
            }
        }
        public float Normal_Z
        {
            get
            {
                return normal.Z;
            }
            set
            {
                normal.Z = value;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public int ID
        {
            get { return _ID; }
        }

		/// <summary>
		/// Builds a frame whose rows are aVec (the unit center-to-start vector), bVec (unit normal
		/// × aVec) and normal, translated to the center. It then maps the local point (R cos angle,
		/// R sin angle, 0) into world space. Example: with center at the origin, start (2,0,0),
		/// normal (0,1,0) and angle π/2, aVec is (1,0,0) and bVec is (0,0,-1), so local (0,2,0)
		/// maps to (0,0,-2). The local Z is zero, so the normal's length has no effect, but start
		/// must differ from center and the normal must not be parallel to aVec.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
        public Vector3 EndPoint
        {
            get
            {
                Vector3 aVec = start_point - center_point;
                aVec.Normalize();
                Vector3 bVec = Vector3.Cross(normal, aVec);
                bVec.Normalize();
            
                Matrix invtrans = Matrix.Identity;
                invtrans.M11 = aVec.X;
                invtrans.M12 = aVec.Y;
                invtrans.M13 = aVec.Z;
                invtrans.M21 = bVec.X;
                invtrans.M22 = bVec.Y;
                invtrans.M23 = bVec.Z;
                invtrans.M31 = normal.X;
                invtrans.M32 = normal.Y;
                invtrans.M33 = normal.Z;
                invtrans.M41 = center_point.X;
                invtrans.M42 = center_point.Y;
                invtrans.M43 = center_point.Z;

                Vector3 ep = new Vector3((float)Math.Cos(angle) * Radius,
                    (float)Math.Sin(angle) * Radius, 0);

                return Vector3.TransformCoordinate(ep, invtrans);
            }  
        }

		/// <summary>
		/// Recomputed on every read as the center-to-start distance, so moving either point changes
		/// it.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public float Radius
		{
			get
			{
				return (center_point - start_point).Length();
			}
		}
    }

    // Specifies a position (snap point) on an arc feature,
    // that can be dragged to snap to its center.
    public class ArcSnapInstance : ISnapInstance
    {
    	/// <summary>
    	/// Null until the public constructor or Connect links an ArcSnapItem.
    	/// </summary>
    	private ArcSnapItem m_arc;
    	internal ArcSnapInstance() { }
        
    	public ArcSnapInstance(ArcSnapItem arc)
        {
    		m_arc = arc;
            visual_name = arc.GetIVisual().Name;
            visual_id = arc.ID.ToString();
        }


        /// <summary>
        /// Returns the center rather than any point along the arc.
        /// </summary>
        public Vector3 GetPosition()
        {
            return m_arc.center_point;
        }

        /// <summary>
        /// Uses the same construction as the circle with the derived Radius; the result lies on the
        /// full circle and is not limited to the arc's angle.
        /// </summary>
        public Vector3 GetClosestPosition(Vector3 dir)
        {
            dir.Y = 0;
            dir.Normalize();
            // Depends only on direction, so the instance is immutable.
            return m_arc.center_point - m_arc.Radius * dir;
        }

        public IVisual GetIVisual()
        {
            return m_arc.GetIVisual();
        }

        public ISnapItem GetISnapItem()
        {
            return m_arc;
        }

        private string visual_name = "";
        private string visual_id = "";
        public void Load(System.Xml.XmlNode node)
        {
            visual_name = ToolsIO.GetStringValue(node, "visual_name");
            visual_id = ToolsIO.GetStringValue(node, "visual_id");
        }

        /// <summary>
        /// Falls back to the stored keys when unlinked, matching the circle instance's behaviour.
        /// </summary>
        public void Save(System.Xml.XmlWriter writer)
        {
            writer.WriteAttributeString("instance_type", "Arc");

            writer.WriteAttributeString("visual_name", m_arc != null && m_arc.GetIVisual() != null ? m_arc.GetIVisual().Name : this.visual_name);
            writer.WriteAttributeString("visual_id", m_arc != null ? m_arc.ID.ToString() : this.visual_id);
        }

        /// <summary>
        /// Uses the same matching as the other instances, keeping only an ArcSnapItem.
        /// </summary>
        public void Connect(IVisual vis, List<ISnapItem> snap_items)
        {
            if (vis != null)
            {
                visual_name = vis.Name;
            }
            foreach (ISnapItem item in snap_items)
            {
                if (item.GetIVisual().Name == visual_name)//name == element name
                {
                    if (item.ID.ToString() == visual_id)// ID == elements ID in ipnselementslot
                    {
                        if (item is ArcSnapItem)
                            m_arc = item as ArcSnapItem;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the keys and shares the ArcSnapItem with the original.
        /// </summary>
        public ISnapInstance Clone()
        {
            ArcSnapInstance other = new ArcSnapInstance();
            other.visual_id = visual_id;
            other.visual_name = visual_name;
            other.m_arc = m_arc;
            return other;
        }

    	public bool IsValid()
    	{
    		return m_arc != null;
    	}
    }
}
