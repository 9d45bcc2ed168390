using System;
using System.ComponentModel;
using System.Xml;
using SlimDX;
using VConfig.Data.TypeConverters;

namespace VConfig.Data
{
	/// <summary>
	/// A 3D vector variable; changes go through the undo list while UndoRedo.LogVarInstances is on (like Vec2).
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class Vec3 : VarInstanceComplexType
	{
		private Vector3 _Vec = new Vector3(0, 0, 0);

		private bool Changes(double ox, double oy, double oz, double nx, double ny, double nz)
		{
			return Math.Round(ox, 4) != Math.Round(nx, 4) || Math.Round(oy, 4) != Math.Round(ny, 4) || Math.Round(oz, 4) != Math.Round(nz, 4);
		}

		private void Set(double x, double y, double z)
		{
			if (UndoRedo.LogVarInstances && Changes(_Vec.X, _Vec.Y, _Vec.Z, x, y, z))
			{
				UndoRedo.AddAndExecuteCommand(new Vec3Command(this, _Vec.X, _Vec.Y, _Vec.Z, x, y, z));
				return;
			}
			_Vec.X = (float)x;
			_Vec.Y = (float)y;
			_Vec.Z = (float)z;
		}

		[IsVarInstance(typeof(VarInstanceFloat))]
		public double X { get { return _Vec.X; } set { Set(value, _Vec.Y, _Vec.Z); } }

		[IsVarInstance(typeof(VarInstanceFloat))]
		public double Y { get { return _Vec.Y; } set { Set(_Vec.X, value, _Vec.Z); } }

		[IsVarInstance(typeof(VarInstanceFloat))]
		public double Z { get { return _Vec.Z; } set { Set(_Vec.X, _Vec.Y, value); } }

		[Browsable(false)]
		public Vector3 Vec
		{
			get { return _Vec; }
			set { Set(value.X, value.Y, value.Z); }
		}

		public void SetValue(Vec3 val)
		{
			Set(val.X, val.Y, val.Z);
		}

		public Vec3() : this(0, 0, 0) { }

		public Vec3(double x, double y, double z)
		{
			_Vec = new Vector3((float)x, (float)y, (float)z);
			Name = "Vector";
		}

		public Vec3(Vector3 vec) : this(vec.X, vec.Y, vec.Z) { }

		[Browsable(false)]
		public override string Name
		{
			get { return base.Name; }
			set { base.Name = value; }
		}

		public override string ToString()
		{
			return "(" + X.ToString(DB.nfi) + "," + Y.ToString(DB.nfi) + "," + Z.ToString(DB.nfi) + ")";
		}

		public override object Clone()
		{
			Vec3 temp = (Vec3)base.Clone();
			temp._Vec = _Vec;
			return temp;
		}

		public override void Save(XmlWriter writer)
		{
			writer.WriteAttributeString("X", _Vec.X.ToString(DB.nfi));
			writer.WriteAttributeString("Y", _Vec.Y.ToString(DB.nfi));
			writer.WriteAttributeString("Z", _Vec.Z.ToString(DB.nfi));
			base.Save(writer);
		}

		public override void Load(XmlNode node)
		{
			base.Load(node);
			_Vec.X = float.Parse(node.Attributes["X"].Value, DB.nfi);
			_Vec.Y = float.Parse(node.Attributes["Y"].Value, DB.nfi);
			_Vec.Z = float.Parse(node.Attributes["Z"].Value, DB.nfi);
		}
	}

	/// <summary>
	/// A rotation variable: an axis (Vec3) and an angle in radians.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class Quat : VarInstanceComplexType
	{
		private Vec3 _Axis;
		private double _Angle;

		public Vec3 Axis { get { return _Axis; } }

		[IsVarInstance(typeof(VarInstanceFloat))]
		public double Angle { get { return _Angle; } set { _Angle = value; } }

		public Quat() : this(new Vec3(0, 1, 0), 0) { }

		public Quat(Vec3 axis, double angle)
		{
			Name = "Rotation";
			_Axis = new Vec3(axis.X, axis.Y, axis.Z);
			_Axis.Name = "axis";
			_Axis.hide_in_treeview = true;
			Variables.Add(_Axis);
			_Angle = angle;
		}

		public override void LinkVariables()
		{
			base.LinkVariables();
			Vec3 axis = Tools.FindVarInstance(Variables, "axis") as Vec3;
			if (axis != null)
				_Axis = axis;
		}

		public Quaternion GetQuaternion()
		{
			Vector3 axis = _Axis.Vec;
			if (axis.Length() < 1e-6f)
				return Quaternion.Identity;
			axis.Normalize();
			return Quaternion.RotationAxis(axis, (float)_Angle);
		}

		public void SetValue(Quat val)
		{
			_Axis.SetValue(val.Axis);
			_Angle = val.Angle;
		}

		public override string ToString()
		{
			return "(" + _Axis.ToString() + "," + _Angle.ToString(DB.nfi) + ")";
		}

		public override object Clone()
		{
			Quat temp = (Quat)base.Clone();
			temp._Angle = _Angle;
			return temp;
		}

		public override void Save(XmlWriter writer)
		{
			writer.WriteAttributeString("Angle", _Angle.ToString(DB.nfi));
			base.Save(writer);
			writer.WriteStartElement("axis");
			_Axis.Save(writer);
			writer.WriteEndElement();
		}

		public override void Load(XmlNode node)
		{
			base.Load(node);
			_Angle = double.Parse(node.Attributes["Angle"].Value, DB.nfi);
			XmlNode axis = node.SelectSingleNode("axis");
			if (axis != null)
				_Axis.Load(axis);
		}
	}
}
