using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace VConfig.Data
{
	/// <summary>
	/// One named program option and the object holding its values.
	/// </summary>
	public class Option
	{
		public string Name = "";
		public IOptionValue Value;
	}

	/// <summary>
	/// The program's options, kept in the options file beside the program:
	/// &lt;Options&gt;&lt;Option Name="..." attributes of the option/&gt;...&lt;/Options&gt;
	/// </summary>
	public static class Options
	{
		private static Dictionary<string, Option> options = new Dictionary<string, Option>();

		public static string OptionsFilePath
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Options.xml"); }
		}

		public static void AddOption(Option option)
		{
			options[option.Name] = option;
		}

		public static object GetValue(string name)
		{
			Option option;
			return options.TryGetValue(name, out option) ? option.Value : null;
		}

		/// <summary>
		/// Loads the named option's values from the options file, if the file has them.
		/// </summary>
		public static void Load(string name)
		{
			Option option;
			if (!options.TryGetValue(name, out option) || !File.Exists(OptionsFilePath))
				return;
			XmlDocument document = new XmlDocument();
			document.Load(OptionsFilePath);
			XmlNode node = document.SelectSingleNode("//Option[@Name=\"" + name + "\"]");
			if (node != null)
				option.Value.Load(node);
		}
	}

	/// <summary>
	/// Options of how the program runs (file handling).
	/// </summary>
	public class RunmodeOption : IOptionValue
	{
		public const string optiontag = "RunmodeOptions";
		public static bool _SaveSceneBackupFiles = true;

		static RunmodeOption()
		{
			Option op = new Option();
			op.Name = optiontag;
			op.Value = new RunmodeOption();
			Options.AddOption(op);
			Options.Load(optiontag);
		}

		public void Load(XmlNode node)
		{
			if (node.Attributes["SaveSceneBackupFiles"] != null)
				_SaveSceneBackupFiles = ToolsIO.GetBoolValue(node, "SaveSceneBackupFiles");
		}

		public void Save(XmlWriter writer)
		{
			writer.WriteAttributeString("SaveSceneBackupFiles", _SaveSceneBackupFiles.ToString());
		}
	}

	/// <summary>
	/// Progress of long operations (load, save). Operations may nest: the outermost one sets the range.
	/// </summary>
	public static class ProgressManager
	{
		private static int depth;
		private static int min, max, step, current;
		private static string message = "";

		public static string ProgressMessage
		{
			get { return message; }
			set { message = value; }
		}

		public static void BeginProgress(int in_min, int in_max, int in_step, string in_title)
		{
			if (depth++ == 0)
			{
				min = in_min;
				max = in_max;
				step = in_step;
				current = in_min;
				message = "";
			}
		}

		public static void StepProgress()
		{
			if (depth == 0)
				return;
			current += step;
			if (max > min && current > max)
				current = max;
		}

		public static void EndProgress()
		{
			if (depth == 0)
				return;
			if (--depth == 0)
			{
				current = max;
				message = "";
			}
		}
	}
}
