using System;
using System.IO;
using System.Windows.Forms;
using VConfig.Data;

namespace Calbedex
{
	/// <summary>
	/// The editor's start: sets up DB and DBGUI, loads the plug-ins, opens the main window with a new model or
	/// the model file named on the command line and renders while idle.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			frmMain frm = Start(new frmMain(), args.Length > 0 ? args[0] : null);
			Application.Idle += delegate
			{
				if (DB.Render && DB.KeepRendering && !DB.ShuttingDown)
				{
					DB.OnTick();
					DB.rendermanager.RenderAll();
				}
			};
			Application.Run(frm);
			DB.ShuttingDown = true;
			DB.OnShutDown();
		}

		/// <summary>
		/// Sets up the main window and opens the model file (a new model in a fresh folder when none is named).
		/// </summary>
		public static frmMain Start(frmMain frm, string model_file)
		{
			DBGUI.devicecontrol.CreateControl();
			ViewerCommon.Instance.ForceInit();
			DB.plugin_manager.LoadPlugin(typeof(Program).Assembly);
			DB.plugin_manager.LoadPlugins(delegate(string status) { Console.WriteLine("Loading " + status); });

			frm.Initialize();
			DB.main_form = frm;
			DB.message_form = frm;
			DB.main_control = frm;
			DBGUI.frmmain = frm;

			if (model_file != null && File.Exists(model_file))
				LoadSave.Load(model_file);
			else
			{
				if (model_file == null)
					model_file = Path.Combine(Path.Combine(Path.GetTempPath(), "CalbedexConfig_NewModel_" + DateTime.Now.Ticks), "NewModel.dcm");
				else
					model_file = Path.GetFullPath(model_file);
				Directory.CreateDirectory(Path.GetDirectoryName(model_file));
				LoadSave.NewModel(model_file);
			}
			DB.OnApplicationStarted();
			return frm;
		}
	}
}
