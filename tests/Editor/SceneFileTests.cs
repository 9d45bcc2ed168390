using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Calbedex.Graphics3D;
using SlimDX;
using VConfig.Data;
using VConfig.Graphics3D;
using Xunit;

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
		public override void RelinkAfterCopy(IVisual copy_of, System.Collections.Hashtable link_visuals) { UpdateSnapItems(); }
	}

	public class SceneFileTests
	{
		[Fact]
		public void ScenesAreSavedPackedOpenedAndPlaced()
		{
			ItemClassInitializer table = SceneEditingTests.TableModel();
			ItemClassInitializer marker = new ItemClassInitializer(MarkerClass.Create().HolderProxy, "", "");
			Scene scene = DB.CurrentScene;
			Calbedex.SceneView3D placer = new Calbedex.SceneView3D(null);
			UndoRedo.AddAndExecuteCommand(new CreateClass(scene, placer, table, scene.item_class, new Vector3(1, 0, 0)));
			UndoRedo.AddAndExecuteCommand(new CreateClass(scene, placer, table, scene.item_class, new Vector3(4, 0, 2)));
			UndoRedo.AddAndExecuteCommand(new CreateClass(scene, placer, marker, scene.item_class, new Vector3(-2, 0, 0)));
			List<IVisual> all = new List<IVisual>();
			Tools.FindIVisuals(scene.GetVarInstances(), ref all);
			scene.selection.SelectList(all);
			CommandTools.GroupSelection(scene);
			ItemViewPoint front = new ItemViewPoint(scene.folder_viewpoints, "Front");
			front.InterestPoint = new Vector3(1, 2, 3);
			scene.work_level = 0.5f;

			string dir = FileHandle.GetSceneDir();
			string dcs = Path.Combine(dir, "kitchen.dcs");
			DB.model.SaveCurrentSceneToFile(dcs);
			string dcz = Path.Combine(dir, "kitchen.dcz");
			DB.scenemanager.CurrentSceneFileName = dcz;
			DB.scenemanager.SaveCurrent();
			Assert.True(File.Exists(dcz));
			Assert.False(DB.scenemanager.SceneChangedSinceLastSave());

			foreach (string file in new[] { dcz, dcs })
			{
				DB.scenemanager.NewScene(false);
				Assert.Empty(DB.CurrentScene.GetVarInstances());
				Assert.True(DB.scenemanager.OpenScene(file, true), file);
				Scene opened = DB.CurrentScene;
				Assert.Equal(new[] { "Marker", "Table", "Table1" }, opened.GetVarInstances().Select(v => v.Name).OrderBy(s => s));
				Assert.Equal(-2f, ((IVisual)opened.GetVarInstances().Single(v => v is Marker)).GetPosition().X);
				Assert.Equal(4f, opened.GetVarInstances().SelectMany(v => v.Variables.OfType<ElementInstance>()).Max(e => e.GetPosition().X));
				Assert.Equal(3, opened.Groups.Single().GetIVisuals().Count);
				Assert.Equal(new Vector3(1, 2, 3), opened.folder_viewpoints.Children.OfType<ItemViewPoint>().Single().InterestPoint);
				Assert.Equal(0.5f, opened.work_level);
			}

			// the saved scene placed into the open one (through the view's renderer), moved by an offset
			DB.CurrentSceneRender = placer;
			Assert.True(DB.scenemanager.PlaceScene(dcs, new Vector3(10, 0, 0), false), "place");
			Assert.Equal(4, DB.CurrentScene.GetVarInstances().Count);	// the scene's visual instance is placed
			Assert.Equal(10f, DB.CurrentScene.selection.GetCurrent().GetPosition().X);
		}

		[Fact]
		public void ASceneIsSavedOverTheFilesOfAnEarlierSceneOfItsName()
		{
			SceneEditingTests.TableModel();
			ItemClassInitializer marker = new ItemClassInitializer(MarkerClass.Create().HolderProxy, "", "");
			Scene scene = DB.CurrentScene;
			UndoRedo.AddAndExecuteCommand(new CreateClass(scene, new Calbedex.SceneView3D(null), marker, scene.item_class, new Vector3(1, 0, 0)));
			ClassInstance ci = (ClassInstance)scene.GetVarInstances()[0];
			string src = Path.GetTempFileName();
			File.WriteAllText(src, "new");
			string handle = SceneFileManager.AddFile(ci, src);
			// an earlier scene of that name left a file of the same name in the scene's folder
			string folder = Path.Combine(FileHandle.GetSceneDir(), "over");
			Directory.CreateDirectory(folder);
			string saved = Path.Combine(folder, Path.GetFileName(SceneFileManager.GetFilename(ci, handle)));
			File.WriteAllText(saved, "old");
			DB.model.SaveCurrentSceneToFile(folder + ".dcs");
			Assert.Equal("new", File.ReadAllText(saved));
		}

		[Fact]
		public void SnapItemsKeepTheirKindAndAngleWhereCommasMarkDecimals()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				WallSnapItem wall = new WallSnapItem(null, 0);
				wall.Load(Tests.Render.SceneGraphTests.SaveToNode(new WallSnapItem(null, 0) { kind = WallSnapItem.Kind.Outside }.Save));
				Assert.Equal(WallSnapItem.Kind.Outside, wall.kind);
				ArcSnapItem arc = new ArcSnapItem(null, 0);
				arc.Load(Tests.Render.SceneGraphTests.SaveToNode(new ArcSnapItem(null, 0) { angle = 1.5f }.Save));
				Assert.Equal(1.5f, arc.angle);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void ViewpointsSnappingAndTheSceneAsData()
		{
			ItemClassInitializer table = SceneEditingTests.TableModel();
			ItemClassInitializer marker = new ItemClassInitializer(MarkerClass.Create().HolderProxy, "", "");
			Scene scene = DB.CurrentScene;
			Calbedex.SceneView3D placer = new Calbedex.SceneView3D(null);
			UndoRedo.AddAndExecuteCommand(new CreateClass(scene, placer, table, scene.item_class, new Vector3(2, 0, 0)));
			UndoRedo.AddAndExecuteCommand(new CreateClass(scene, placer, marker, scene.item_class, new Vector3(0, 0, 0)));
			UndoRedo.AddAndExecuteCommand(new CreateClass(scene, placer, marker, scene.item_class, new Vector3(3, 0, 0)));
			List<IVisual> markers = scene.GetVarInstances().OfType<IVisual>().ToList();

			// the moved marker's side snaps onto the other's
			GridSnap gs = new GridSnap();
			scene.selection.Select(markers[1]);
			Snapping3D.SetSnapAlign(markers, scene.selection, gs.snap_lines);
			Vector3 to = new Vector3(1.04f, 0, 0.3f);
			Snapping3D.DoSnapAlign(new Point3D(to + new Vector3(-0.5f, 0, -0.5f)), new Point3D(to + new Vector3(0.5f, 1, 0.5f)), new Point3D(to), gs.snap_lines);
			markers[1].InitMove(markers[1].GetPosition());
			markers[1].MoveTo(to, gs);
			Assert.Equal(1f, markers[1].GetPosition().X, 4);
			Assert.Equal(0.3f, markers[1].GetPosition().Z, 4);

			// a ray picks its point on a snap line
			LineSnapItem edge = new LineSnapItem(markers[0], 0) { start_point = new Vector3(0, 0, 0), end_point = new Vector3(4, 0, 0) };
			Assert.Equal(1f, edge.CreateInstance(new Vector3(1, 5, 1), new Vector3(0, -1, -0.2f)).GetPosition().X, 4);

			ItemViewPoint top = ItemViewPoint.VP_TopView(scene.folder_viewpoints);
			top.ZoomAll(markers, 1f);
			Vector3 dir, orig;
			top.GetRay(50, 50, 100, 100, out dir, out orig);
			Assert.True(dir.Y < -0.99f * dir.Length());	// straight down through the middle
			float dist = float.MaxValue;
			Assert.True(markers[0].TestHit(ref dist, dir, orig, true, false) || markers[1].TestHit(ref dist, dir, orig, true, false));

			string xml = new SceneExtractor(scene.item_class).GetSceneAsXML();
			Assert.Contains("ClassName=\"Table\"", xml);
			Assert.Contains("Name=\"Width\" Value=\"2\"", xml);
			string err;
			string html = new SceneExtractor(scene.item_class).XslTransform(
				"<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\">" +
				"<p><xsl:value-of select=\"count(//Item[@ClassName='Table'])\"/></p></xsl:template></xsl:stylesheet>", out err);
			Assert.Contains("<p>1</p>", html);
		}
	}
}
