using System;
using System.IO;
using System.Xml;
using VConfig.Data;
using System.Collections.Generic;

namespace VConfigData
{
	/// <summary>
	/// Data container that handles files for applications, etc.
	/// Depands on the Class "SceneFileManager" to store the actual files.
	///
	/// * Add - adds a file to the data model
	/// * Remove - removes a file from the data model
	/// * List - lists the handles (separated by ";") into the output
	/// * Get - copies the file of a handle to a target path
	/// 
	/// </summary>
	public class FileContainerDataSet
	{
		public bool AllowAllPaths;
		public VarInstanceValueType InputVarLink;
		public VarInstanceValueType OutputVarLink;

		public void Load(XmlNode node, ItemClass item_class)
		{
			AllowAllPaths = ToolsIO.GetBoolValue(node, "AllowAllPaths");
			InputVarLink = Tools.FindVarInstance(item_class, ToolsIO.GetStringValue(node, "InputVarLink")) as VarInstanceValueType;
			OutputVarLink = Tools.FindVarInstance(item_class, ToolsIO.GetStringValue(node, "OutputVarLink")) as VarInstanceValueType;
		}

		public void Save(XmlWriter writer)
		{
			writer.WriteAttributeString("AllowAllPaths", AllowAllPaths.ToString());
			writer.WriteAttributeString("InputVarLink", InputVarLink != null ? InputVarLink.Name : "");
			writer.WriteAttributeString("OutputVarLink", OutputVarLink != null ? OutputVarLink.Name : "");
		}

		/// <summary>
		/// Runs every command in the input variable and returns an error message, or "" when all
		/// commands ran or there was nothing to do.
		/// </summary>
		public string Calculate(ClassInstance class_instance)
		{
			// Variables are matched by name in the instance; a linked variable that is not a
			// string counts as missing.
			VarInstanceString input_var = InputVarLink != null ? Tools.FindVarInstance(class_instance.Variables, InputVarLink.Name) as VarInstanceString : null;
			if (input_var == null || input_var.Value == "") return ""; // we don't need to do anything
			
			// Commands and their arguments share one ";" list, e.g. "add;C:\a.txt;list" gives
			// three entries. Empty entries are dropped, so an empty argument shifts every later
			// token.
			string[] commands = input_var.Value.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);

			if (commands.Length < 1) return "";

			VarInstanceString output_var = OutputVarLink != null ? Tools.FindVarInstance(class_instance.Variables, OutputVarLink.Name) as VarInstanceString : null;
			if (output_var == null) return "No output defined";

			// Clearing the input keeps the same commands from running again on the next
			// calculation; the output holds only this run's results.
			input_var.Value = "";
			output_var.Value = "";
			
			// 4 operations handled, list files, add file, remove file, get file
			for (int i = 0; i < commands.Length; i++)
			{
				// Once output is non-empty, a newline goes in before each command, so a command
				// with no output still leaves an empty line.
				if (output_var.Value != "")
				{
					output_var.Value += "\n";
				}

				// Only the command name is lowercased; arguments keep their case. Unknown commands
				// are ignored.
				string cmd = commands[i].ToLower();

				switch (cmd)
				{
					case "list":
						// return the handles
						string outhandles = "";
						string[] handles = SceneFileManager.ListHandles(class_instance).ToArray();
						foreach (string handle in handles)
						{
							outhandles += (outhandles == "" ? "" : ";") + handle;
						}

						output_var.Value += outhandles;
						break;
					case "add": // filepath
						// ++i consumes the argument so the loop skips it; a trailing command
						// without its argument throws IndexOutOfRangeException.
						string filepath = commands[++i];

						// is the file path allowed? regular application runs use this switch
						if (!AllowAllPaths && !ToolsIO.IsFileContained("", filepath))
							return "Illegal file path: " + filepath;

						// check if file exists
						if (!File.Exists(filepath))
							return "File does not exist: " + filepath;

						output_var.Value += SceneFileManager.AddFile(class_instance, filepath);
						break;
					case "remove": // handle
						string remove_handle = commands[++i];

						SceneFileManager.RemoveFile(class_instance, remove_handle);
						break;
					case "get": // handle, target filepath
						string get_handle = commands[++i];
						string get_new_folder = commands[++i];

						// is the file path allowed? regular application runs use this switch
						if (!AllowAllPaths && !ToolsIO.IsFileContained("", get_new_folder))
							return "Illegal file path: " + get_new_folder;

						// based on the handle, retrieve a file from the data cache
						string existing_filepath = SceneFileManager.GetFilename(class_instance, get_handle);
						if (!File.Exists(existing_filepath))
						{
							// Returning stops the remaining commands; output from earlier ones
							// stays and the input is already cleared.
							return "Unknown handle: " + get_handle;
						}
                        // An existing target file is overwritten.
                        File.Copy(existing_filepath, get_new_folder, true);
						break;
				}
			}

			return "";
		}
	}
}
