using System.Collections.Generic;
using System.Linq;
using SlimDX;
using VConfig.Graphics3D;
using VConfigData.DXUtils;
using Xunit;

namespace Tests.Mesh
{
	public class CPUMeshTests
	{
		// cube corners numbered x + 2y + 4z, sides wound counterclockwise seen from outside
		static readonly int[] sides = { 0, 4, 6, 2, 1, 3, 7, 5, 0, 1, 5, 4, 2, 6, 7, 3, 0, 2, 3, 1, 4, 5, 7, 6 };

		static CPUMesh Cube()
		{
			var m = new CPUMesh(8, 12);
			for (int i = 0; i < 8; i++)
				m.Positions[i] = new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1);
			for (int s = 0, x = 0; s < 24; s += 4)
				foreach (int k in new[] { 0, 1, 2, 2, 3, 0 })
					m.Indices[x++] = sides[s + k];
			return m;
		}

		// the cube with a separate vertex for each face corner, as ItemGeometry hands it over
		static CPUMesh Unwelded()
		{
			var cube = Cube();
			var m = new CPUMesh(36, 12, true, false, false, false, true);
			for (int i = 0; i < 36; i++)
			{
				m.Positions[i] = cube.Positions[cube.Indices[i]];
				m.Indices[i] = i;
				m.FaceIDs[i / 3] = 100 + i / 6;
			}
			return m;
		}

		[Fact]
		public void NormalsFollowTheCreaseAngleAndWeldMergesEqualVertices()
		{
			var sharp = Unwelded();
			sharp.CalculateNormals(37);
			sharp.Weld();
			Assert.Equal(24, sharp.Positions.Length);
			Assert.Equal(new Vector3(-1, 0, 0), sharp.Normals[sharp.Indices[0]]);

			var smooth = Unwelded();
			smooth.CalculateNormals(100);
			smooth.Weld();
			Assert.Equal(8, smooth.Positions.Length);
			Assert.All(smooth.Normals, n => Assert.Equal(1f / (float)System.Math.Sqrt(3), System.Math.Abs(n.X), 4));

			// a shared vertex across a crease is split, not averaged
			var welded = Cube();
			welded.CalculateNormals(37);
			Assert.Equal(24, welded.Positions.Length);
			for (int i = 0; i < welded.Indices.Length; i += 3)
			{
				var p = welded.Positions;
				var n = Vector3.Normalize(Vector3.Cross(p[welded.Indices[i + 1]] - p[welded.Indices[i]], p[welded.Indices[i + 2]] - p[welded.Indices[i]]));
				Assert.Equal(1, Vector3.Dot(n, welded.Normals[welded.Indices[i]]), 4);
			}
		}

		[Fact]
		public void CleaningDropsUnusedVerticesAndDuplicateFacesKeepingWindingAndIDs()
		{
			var m = new CPUMesh(5, 3, false, false, false, false, true);
			for (int i = 0; i < 5; i++) m.Positions[i] = new Vector3(i, i * i, 0);
			m.Indices = new[] { 4, 2, 3, 3, 4, 2, 2, 4, 3 };
			m.FaceIDs = new[] { 7, 8, 9 };
			m.CleanUnusedVertices();
			Assert.Equal(new[] { new Vector3(2, 4, 0), new Vector3(3, 9, 0), new Vector3(4, 16, 0) }, m.Positions);
			m.OrderAndCleanDuplicateFaces();
			Assert.Equal(new[] { 0, 1, 2, 0, 2, 1 }, m.Indices);
			Assert.Equal(new[] { 7, 9 }, m.FaceIDs);
		}

		[Fact]
		public void SplitKeepsEveryFaceWithinTheLimits()
		{
			var parts = new List<KeyValuePair<Matrix, CPUMesh>>();
			for (int i = 0; i < 50; i++)
				parts.Add(new KeyValuePair<Matrix, CPUMesh>(Matrix.Translation(i * 2, 0, 0), Unwelded()));
			var all = CPUMesh.Combine(parts, true);
			Assert.Equal(1800, all.Positions.Length);
			Assert.Equal(new Vector3(98, 0, 0), all.Positions[1800 - 36] - all.Positions[0]);

			var split = all.Split(200, 500, 64, 100, 10);
			Assert.All(split, s => Assert.True(s.Indices.Length / 3 <= 200 && s.Positions.Length <= 500));
			Assert.Equal(all.FaceIDs.OrderBy(x => x), split.SelectMany(s => s.FaceIDs).OrderBy(x => x));
			Assert.Equal(all.Indices.Sum(i => (double)all.Positions[i].X), split.Sum(s => s.Indices.Sum(i => (double)s.Positions[i].X)), 3);
			Assert.Single(all.Split(600, 2000, 64, 100, 10));
		}

		[Fact]
		public void SubSetsAreRunsOfTheIndexBufferBoxingTheirFaces()
		{
			var parts = new List<KeyValuePair<Matrix, CPUMesh>>();
			for (int i = 0; i < 400; i++)
				parts.Add(new KeyValuePair<Matrix, CPUMesh>(Matrix.Translation(i * 2, 0, 0), Unwelded()));
			var all = CPUMesh.Combine(parts, true);
			Assert.Single(all.OrderSubSets(false));

			var subsets = all.OrderSubSets(true);
			Assert.True(subsets.Count > 1);
			Assert.Equal(0, subsets[0].IdLow);
			Assert.Equal(all.Indices.Length, subsets.Last().IdHigh);
			for (int s = 0; s < subsets.Count; s++)
			{
				if (s > 0) Assert.Equal(subsets[s - 1].IdHigh, subsets[s].IdLow);
				for (int i = subsets[s].IdLow; i < subsets[s].IdHigh; i++)
					Assert.True(subsets[s].BBox.Contain(all.Positions[all.Indices[i]]));
			}

			all.OptimizeForZip();
			Assert.Equal(new[] { 0, 1, 2 }, all.Indices.Take(3));
			Assert.True(all.Indices.Max() < all.Positions.Length);
		}

		[Fact]
		public void BoxRayTestsClipAtTheGivenDistance()
		{
			var box = new AABBox();
			Assert.False(box.IsValid());
			box.ExpandTransformed(new AABBox(new Vector3(-1, -1, -1), new Vector3(1, 1, 1)), Matrix.RotationY((float)System.Math.PI / 4) * Matrix.Translation(10, 0, 0));
			Assert.Equal(10 + System.Math.Sqrt(2), box.max.X, 4);
			Assert.Equal(10, box.GetCenter().X, 4);

			float dist = 100;
			Assert.True(box.Intersect(ref dist, new Vector3(2, 0, 0), Vector3.Zero));
			Assert.Equal((10 - System.Math.Sqrt(2)) / 2, dist, 4);
			dist = 100;
			Assert.False(box.Intersect(ref dist, new Vector3(-1, 0, 0), Vector3.Zero));
			dist = 100;
			Assert.True(box.Intersect(ref dist, new Vector3(0, 1, 0), new Vector3(10, 0, 0)));
			Assert.Equal(0, dist);
		}
	}

	public class PointOctreeTests
	{
		[Fact]
		public void NearbyLookupsMatchDistancesAfterGrowingAndRemoving()
		{
			var tree = new VConfigData.Graphics3D.GeoTools.PointOctree<int>(1, Vector3.Zero, 0.01f);
			var points = new List<Vector3>();
			var random = new System.Random(3);
			for (int i = 0; i < 500; i++)
			{
				points.Add(new Vector3((float)random.NextDouble() * 20 - 5, (float)random.NextDouble() * 3, (float)random.NextDouble() * -8));
				tree.Add(i, points[i]);
			}
			for (int i = 0; i < 500; i += 2)
				tree.Remove(i);
			var found = new List<int>() { -1 };
			foreach (var c in new[] { new Vector3(0, 1, -2), new Vector3(14, 0, -7), new Vector3(30, 0, 0) })
			{
				tree.GetNearbyNonAlloc(c, 2.5f, found);
				var expected = Enumerable.Range(0, 500).Where(i => i % 2 == 1 && (points[i] - c).Length() <= 2.5f);
				Assert.Equal(expected, found.OrderBy(i => i));
				Assert.Equal(expected, tree.GetNearby(c, 2.5f).OrderBy(i => i));
			}
		}
	}
}
