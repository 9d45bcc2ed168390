using System.Xml;
using VConfig.Data;
using VConfig.Graphics3D;
using Xunit;

namespace Tests.Editor
{
	/// <summary>A class plug-in: its state is cleared with each new model and prepared when one is loaded or placed.</summary>
	public class CountingPlugin : PluginClass
	{
		public int Cleared, Prepared;
		public override bool VariablesUpdated(ClassInstance o, ItemClass c, System.Guid f, Scene s) { return true; }
		public override void PreparePlugin() { Prepared++; }
		public override void Copy(System.Guid f, System.Guid n) { }
		public override void Clear() { Cleared++; }
		public override bool AddToControl(System.Windows.Forms.Control c, System.Guid f) { return false; }
		public override void SetFormItemClass(ItemClass c, System.Guid f) { }
		public override string GetName() { return "Counting"; }
		public override string TagClass() { return "Counting"; }
		public override string TagClassGlobal() { return "CountingGlobal"; }
		public override void LoadGlobal(XmlNode node) { }
		public override void Load(XmlNode node, ItemClass c) { }
		public override void SaveGlobal(XmlWriter w) { }
		public override void Save(XmlWriter w, ItemClass c, System.Guid f) { }
	}

	/// <summary>A class plug-in whose rule fails each time it runs.</summary>
	public class FailingPlugin : CountingPlugin
	{
		public int Runs;
		public override bool VariablesUpdated(ClassInstance o, ItemClass c, System.Guid f, Scene s) { Runs++; throw new System.InvalidOperationException("rule failed"); }
		public override string GetName() { return "Failing"; }
	}

	public class RulesTests
	{
		[Fact]
		public void AFailingRuleRunsOnceAndACopiedClassInheritsItsParentRulesOnce()
		{
			FailingPlugin plugin = new FailingPlugin();
			DB.plugin_manager.class_plugins.Add(plugin);
			try
			{
				SceneEditingTests.TableModel();
				ItemClass table = DB.model.GetClass("Table");
				table.Functions.Add(new FuncSpec("Failing", table));
				ClassInstance ci = table.CreateInstance();
				ci.ParentContainer = DB.CurrentScene.item_class;
				plugin.Runs = 0;
				table.ExecuteFunctions(ci, DB.CurrentScene);
				Assert.Equal(1, plugin.Runs);

				table.InheritParentRules = true;
				Assert.Single(table.Copy().Functions, f => f.IsParentPlaceHolder);
			}
			finally
			{
				DB.plugin_manager.class_plugins.Remove(plugin);
			}
		}

		[Fact]
		public void ClassPluginsAreClearedAndPrepared()
		{
			CountingPlugin plugin = new CountingPlugin();
			DB.plugin_manager.class_plugins.Add(plugin);
			try
			{
				string file = Fixture.NewModel();
				Assert.True(plugin.Cleared >= 1);
				int prepared = plugin.Prepared;
				Assert.True(LoadSave.Load(file));
				Assert.Equal(prepared + 1, plugin.Prepared);
			}
			finally
			{
				DB.plugin_manager.class_plugins.Remove(plugin);
			}
		}

		[Fact]
		public void DomainsReadTheirTextAndCheckValues()
		{
			IntDomain range = new IntDomain();
			range.FromString("[2..*]");
			Assert.True(range.ValidValue(7));
			Assert.False(range.ValidValue(1));
			Assert.Equal("[2..*]", range.ToString());
			range.FromString("1, 3,5");
			Assert.Equal(new object[] { 1, 3, 5 }, range.GetDiscreetValues());
			Assert.False(range.ValidValue(2));

			StringDomain colors = new StringDomain();
			colors.FromString("\"red\",\"dark \"\"blue\"\"\";\"\"");
			Assert.Equal(new[] { "red", "dark \"blue\"", "" }, colors.DiscreetValues);
			Assert.Equal("\"red\",\"dark \"\"blue\"\"\",\"\"", colors.ToString());
			Assert.False(colors.ValidValue("green"));

			// a variable with a list keeps to it; a changed list moves its value onto it
			VarInstanceInt count = new VarInstanceInt(3);
			((IntDomain)count.Domain).DiscreetValues = new[] { 2, 4 };
			Assert.Contains(count.Value, new[] { 2, 4 });
		}

		[Fact]
		public void TheSceneGraphLoaderRefusesWhatItCannotLoad()
		{
			Assert.False(SceneGraphLoader.FormatSupported("xyz"));
			Assert.Null(SceneGraphLoader.Load("/no/such/file.dc3", false, null));
			Assert.Null(SceneGraphLoader.Load(Options.OptionsFilePath, false, null));	// no loader for .xml
		}
	}
}
