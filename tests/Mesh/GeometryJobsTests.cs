using System;
using System.Collections.Generic;
using System.Linq;
using Calbedex.Shared.Geometry3D;
using SlimDX;
using VConfig.Graphics3D;
using VConfig.Graphics3D.GeoTools;
using VConfigData.DXUtils;
using VConfigData.Graphics3D.GeoTools;
using VConfigData.Graphics3D.Reducer;
using Xunit;

namespace Tests.Mesh
{
	public class GeometryJobsTests
	{
		// cube corners numbered x + 2y + 4z, sides wound counterclockwise seen from outside
		static readonly int[] sides = { 0, 4, 6, 2, 1, 3, 7, 5, 0, 1, 5, 4, 2, 6, 7, 3, 0, 2, 3, 1, 4, 5, 7, 6 };

		internal static QuadMesh Box(double x, double y, double z, double size)
		{
			var mesh = new QuadMesh();
			for (int i = 0; i < 8; i++)
				mesh.AddVertex(new Double3(x + (i & 1) * size, y + ((i >> 1) & 1) * size, z + ((i >> 2) & 1) * size));
			for (int s = 0; s < 24; s += 4)
				mesh.AddFace(sides[s], sides[s + 1], sides[s + 2], sides[s + 3]);
			return mesh;
		}

		static double Volume(MeshBuilder mb)
		{
			return mb.ToQuadMesh().VolumeEstimate(Double3.Zero);
		}

		static MeshBuilder Grid(int n, Func<int, int, float> height)
		{
			var mb = new MeshBuilder();
			for (int i = 0; i <= n; i++)
				for (int j = 0; j <= n; j++)
					mb.Vertices.Add(new CustomVertex.PositionNormalTextured(new Vector3(i, height(i, j), j), Vector3.Zero));
			for (int i = 0; i < n; i++)
				for (int j = 0; j < n; j++)
				{
					int a = i * (n + 1) + j;
					mb.Faces.Add(new MeshBuilder.Face(a, a + 1, a + n + 2));
					mb.Faces.Add(new MeshBuilder.Face(a, a + n + 2, a + n + 1));
				}
			return mb;
		}

		[Fact]
		public void PolygonReducerSimplifiesFlatGridsAndCurtainsHeightMaps()
		{
			var reduced = PolygonReducer.Reduce(Grid(8, (i, j) => 0), 8, 0.01f, false, true);
			Assert.InRange(reduced.Faces.Count, 1, 8);
			Assert.All(reduced.Vertices, v => Assert.Equal(0, v.Y, 3));
			Assert.Equal(new Vector3(8, 0, 8), reduced.AABBox.max);

			var quad = PolygonReducer.Reduce(Grid(8, (i, j) => 0).ToQuadMesh(), 8, 0.01f, true, true);
			Assert.InRange(quad.TriangleCount(), 1, 8);

			var hm = PolygonReducer.ReduceHeightMap(Grid(8, (i, j) => i == 4 && j == 4 ? 1 : 0), 40, 0.01f, 2f);
			Assert.True(hm.Faces.Count < 128);
			Assert.Contains(hm.Vertices, v => v.Y == -2f);
			Assert.Contains(hm.Vertices, v => v.Y == 1f);
		}

		[Fact]
		public void CSGCombinesTwoOverlappingBoxes()
		{
			var union = CSGObject.Combine(new CSGObject(Box(0, 0, 0, 2), Double3.Zero), new CSGObject(Box(1, 1, 1, 2), Double3.Zero), CSGObject.Operation.Union, 0.001f, false);
			Assert.Equal(15, union.ToQuadMesh().VolumeEstimate(Double3.Zero), 3);
			var cut = CSGObject.Combine(new CSGObject(Box(0, 0, 0, 2), Double3.Zero), new CSGObject(Box(1, 1, 1, 2), Double3.Zero), CSGObject.Operation.Difference, 0.001f, false);
			Assert.Equal(7, cut.ToQuadMesh().VolumeEstimate(Double3.Zero), 3);
		}

		[Fact]
		public void PlaneCutKeepsThePositiveSideAndCapsIt()
		{
			var plane = new Plane(new Vector3(0, -1, 0), 1);  // keeps y < 1
			var mb = Box(0, 0, 0, 2).ToMeshBuilder();
			mb.CalcNormals();
			var node = new InstanceNode() { geometry = mb.ToItemGeometry(), transform = Matrix.Translation(0, 0, 5) };

			var open = (InstanceNode)PlaneCut.Cut(node, plane, false);
			Assert.All(open.geometry.vertices, p => Assert.True(p.Y <= 1.0001f));
			Assert.Contains(open.geometry.vertices, p => p.Y == 1f);
			Assert.Equal(open.geometry.vertices.Length, open.geometry.normals.Length);

			var capped = (InstanceNode)PlaneCut.Cut(node, plane, true);
			Assert.Equal(4, Volume(ToMeshBuilder(capped.geometry)), 3);
			Assert.Equal(Matrix.Translation(0, 0, 5), capped.transform);

			Assert.Same(node, PlaneCut.Cut(node, new Plane(new Vector3(0, -1, 0), 3), true));
			Assert.Null(PlaneCut.Cut(node, new Plane(new Vector3(0, 1, 0), -3), true));
		}

		static MeshBuilder ToMeshBuilder(ItemGeometry g)
		{
			var mb = new MeshBuilder();
			mb.AddCPUMesh(g.CreateCPUMesh(true, false), Matrix.Identity);
			return mb;
		}

		[Fact]
		public void RaysHitMeshesAtTheirNearestFace()
		{
			var geometry = ItemGeometry.FromCPUMesh(EasyMesh.CreateSphere(1, 24, 12));
			float dist = float.MaxValue;
			Assert.True(geometry.Intersects(ref dist, new Vector3(0, 0, 2), new Vector3(0.05f, 0.05f, -5)));
			Assert.Equal(2, dist, 1);
			dist = float.MaxValue;
			Assert.False(geometry.Intersects(ref dist, new Vector3(0, 0, 1), new Vector3(1.5f, 0, -5)));
			dist = 1;
			Assert.False(geometry.Intersects(ref dist, new Vector3(0, 0, 1), new Vector3(0, 0, -5)));

			int face;
			var box = EasyMesh.CreateBox(2, 2, 2);
			dist = float.MaxValue;
			Assert.True(box.Intersects(new Vector3(1, 0, 0), new Vector3(-3, 0.5f, 0.2f), ref dist, out face, false));
			Assert.Equal(2, dist, 4);
			Assert.True(box.Normals[box.Indices[face * 3]].X < 0);
		}

		[Fact]
		public void ExtrusionMakesAClosedTube()
		{
			var mb = new MeshBuilder();
			var engine = new ExtrusionEngine() { Profile = ExtrusionEngine.CylinderProfile(0.5f, 16) };
			engine.Extrude(new[] { new Vector3(0, 0, 1), new Vector3(0, 0, 5) }, mb);
			// a 16-gon of circumradius 0.5 times the length; both caps wound outwards like the sides
			Assert.Equal(4 * 8 * 0.25 * Math.Sin(Math.PI / 8), Volume(mb), 4);
			Assert.Equal(1, mb.AABBox.min.Z, 4);
			Assert.Equal(5, mb.AABBox.max.Z, 4);

			// a concave L of three unit squares
			var l = new MeshBuilder();
			engine.Profile = new[] { new Vector2(0, 0), new Vector2(2, 0), new Vector2(2, 1), new Vector2(1, 1), new Vector2(1, 2), new Vector2(0, 2) };
			engine.Extrude(new[] { new Vector3(0, 0, 1), new Vector3(0, 0, 3) }, l);
			Assert.Equal(6, Volume(l), 4);
		}

		[Fact]
		public void QuadMeshConnectivitySplitsComponentsAndAlignsNormals()
		{
			var mesh = Box(0, 0, 0, 1);
			mesh.AddMesh(Box(3, 0, 0, 1));
			Assert.Equal(24, mesh.ToMeshBuilder().Faces.Count);

			var parts = new QuadMeshWithConnectivity(mesh).SplitInConnectedComponents();
			Assert.Equal(2, parts.Count);
			var part = parts[1].Geometry.Clone();
			part.FlipOrientation(2);
			var connected = new QuadMeshWithConnectivity(part);
			Assert.False(connected.IsAligned());
			var aligned = connected.AlignNormals();
			Assert.True(connected.IsAligned());
			Assert.Equal(1, Math.Abs(aligned.VolumeEstimate(Double3.Zero)), 6);
		}

		[Fact]
		public void EasyMeshBuildsBoxCylinderAndSphere()
		{
			var box = EasyMesh.CreateBox(1, 2, 3);
			Assert.Equal(36, box.Indices.Length);
			Assert.Equal(6, ItemGeometry.FromCPUMesh(box).bbox.depth * ItemGeometry.FromCPUMesh(box).bbox.height, 5);

			var cylinder = EasyMesh.CreateCylinder(1, 1, 2, 12, 2);
			Assert.All(cylinder.Indices, i => Assert.InRange(i, 0, cylinder.Positions.Length - 1));
			Assert.All(cylinder.Positions, p => Assert.InRange(Math.Sqrt(p.X * p.X + p.Y * p.Y), 0, 1.0001));

			var sphere = EasyMesh.CreateSphere(2, 16, 8);
			Assert.All(sphere.Positions, p => Assert.Equal(2, p.Length(), 4));
			Assert.All(sphere.Indices, i => Assert.InRange(i, 0, sphere.Positions.Length - 1));
		}
	}
}
