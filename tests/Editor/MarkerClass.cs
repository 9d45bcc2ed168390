using System.Collections;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;

namespace Tests.Editor
{
	/// <summary>A plug-in's class of placeable items: unit boxes standing on their level.</summary>
	public class MarkerClass : ItemClass
	{
		public MarkerClass() { }
		public MarkerClass(bool add_to_model) : base(add_to_model) { }

		public static MarkerClass Create()
		{
			MarkerClass c = new MarkerClass(true);
			c.Name = "Marker";
			c.AddVariable(new VarInstanceBoolean("Visible", true));
			c.AddVariable(new VarInstanceFloat("Level", 0));
			c.AddVariable(new VarInstanceBoolean("Locked", false));
			c.AddVariable(new Transform());
			return c;
		}

		public override ClassInstance CreateInstance(bool IncludeVariables)
		{
			Marker m = new Marker(this);
			BaseInitNewInstance(m, IncludeVariables);
			return m;
		}
	}

	public class Marker : Calbedex.ClassInstanceDefaultTransformed
	{
		public Marker() { }
		public Marker(ItemClass c) : base(c) { }

		public override AABBox GetLocalAABBox() { return new AABBox(new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 1, 0.5f)); }
		public override bool TestHit(ref float dist, Vector3 dir, Vector3 orig, bool pick, bool transparents)
		{
			Matrix inv = Matrix.Invert(Transformation.GetMatrix());
			return GetLocalAABBox().Intersect(ref dist, Vector3.TransformNormal(dir, inv), Vector3.TransformCoordinate(orig, inv));
		}
		public override ScalingOptions ScalingAxes() { return ScalingOptions.XYZ; }
		public override ScalingOptions ScalingLock() { return ScalingOptions.None; }
		public override Vector3 Scale { get { return Transformation.Scale.Vec; } set { Transformation.Scale.Vec = value; } }
		public override void RelinkAfterCopy(IVisual copy_of, Hashtable link_visuals) { UpdateSnapItems(); }
	}
}
