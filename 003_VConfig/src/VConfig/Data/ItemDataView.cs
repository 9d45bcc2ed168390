/*
 * Holds one data view: its XSL text, a set of output formats, a release flag, attached file names
 * and its place in a folder tree. The constructor registers the view with the model, picks the
 * first free NewView name and fills in a placeholder stylesheet, and Save and Load write and read
 * the same DataView element, keeping the XSL as CDATA.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;

namespace VConfig.Data
{
	/// <summary>
	/// Dataviews are defined as XSL-documents that are transformed to xml,html,word or excel-sheets
	/// </summary>
	public class ItemDataView : IFolder
    {
        public ReportFormats ReportFormat;
		public bool Released;
		private ItemFolder _ParentFolder;

		[System.ComponentModel.Browsable(false)]
		new public ItemFolder ParentFolder
		{
			get
			{
				return _ParentFolder;
			}
			set
			{
				// Clearing the parent removes this view from the old folder's children; a new
				// parent is told through MakeChild.
				if (value==null && _ParentFolder!=null)
					_ParentFolder.Children.Remove(this);
				if (value!=null)
					value.MakeChild(this);
				_ParentFolder=value;
			}
		}

		public string xsl_code = "";
		private string name	   = "";
		public string last_saved_name = "";

		public Guid dataview_id = Guid.NewGuid();
		public int version = 1; // revision of the dataview
	
		public ItemDataView(Model model)
		{
			model.AddDataView(this);
			// The Name setter ignores names already in use, so Name stays "" and the loop moves
			// on; with NewView1 taken, the view becomes NewView2.
			for (int number=1;Name=="";number++)
			{
				Name = "NewView" + number.ToString();
			}
			InitXSL();
		}

		public void Dispose()
		{
			ParentFolder = null;
			DB.model.RemoveDataView(this);
		}

		private void InitXSL()
		{
			xsl_code = "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n";
			xsl_code += "<xsl:stylesheet version=\"1.0\"	xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">\n";
			xsl_code += "<xsl:template match=\"/\">\n";
			// start of model
			xsl_code += "<html>\n<body>\n<h2>Empty XSL definition</h2>\n";
			// end of model
			xsl_code += "</body>\n</html>\n</xsl:template>\n</xsl:stylesheet>\n";
		}

		[System.ComponentModel.Browsable(false)]
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				// A name already used by another view is dropped without error, and the old name
				// stays.
				if(DB.model.GetDataView(value)==null)
					name=value;
			}
		}

		private ArrayList files = new ArrayList();
		
		/// <summary>
		/// Records the name as given, without checking or copying the file.
		/// </summary>
		public void InsertFile(string filename)
		{
			files.Add(filename);
		}

		/// <summary>
		/// Copies an existing file into the dataview directory and records only its short name;
		/// nothing happens if the file is missing, a view has that name, the path has no directory
		/// part, or it already points at the copy target.
		/// </summary>
		public void AddFile(string filename)
		{
			if(File.Exists(filename))
			{
				if(DB.model.GetDataView(filename)!=null)
					return;
				string shortname=FileHandle.GetFullFileName(filename);
				string path=FileHandle.GetDataViewDir();
				string new_file=path+shortname;
				
				if(FileHandle.GetFilePath(filename)!=""&&filename!=new_file)
				{
					File.Copy(filename,new_file,true);
					files.Add(shortname);
				}
			}
		}

		public void RemoveFile(string filename)
		{
			files.Remove(filename);
		}

		public string[] GetFiles()
		{
			string[] sa = (string[])files.ToArray(typeof(string));

			return sa;
		}

		public void Save(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("DataView");
			writer.WriteAttributeString("Name",Name);
			writer.WriteAttributeString("dataview_id",dataview_id.ToString());
			writer.WriteAttributeString("version",version.ToString());
			writer.WriteAttributeString("ParentFolderName",ParentFolder.Name);
			writer.WriteAttributeString("ParentFolder",ParentFolder.guid.ToString());

			string reports="";
			if((ReportFormat&ReportFormats.Xml)==ReportFormats.Xml)
			{
				// Each set flag is appended comma-separated, e.g. Xml and Html give "Xml,Html".
				reports+=(reports==""?"":",")+"Xml";
			}
			if((ReportFormat&ReportFormats.Word)==ReportFormats.Word)
			{
				reports+=(reports==""?"":",")+"Word";
			}
			if((ReportFormat&ReportFormats.Excel)==ReportFormats.Excel)
			{
				reports+=(reports==""?"":",")+"Excel";
			}
			if((ReportFormat&ReportFormats.Html)==ReportFormats.Html)
			{
				reports+=(reports==""?"":",")+"Html";
			}
			writer.WriteAttributeString("Formats", reports);
			
			writer.WriteAttributeString("Released",Released.ToString());
			writer.WriteCData(xsl_code);
			writer.WriteEndElement();
		}

		public void Load(System.Xml.XmlNode node)
		{
			Name=node.Attributes["Name"].Value;
			XmlAttribute attribute;
			// Formats are matched by substring, so their order in the saved list does not matter.
			string s = ToolsIO.GetStringValue(node, "Formats");
			ReportFormat = ReportFormats.None;
			if (s.IndexOf("Xml")>=0)
			{
				this.ReportFormat |= ReportFormats.Xml;
			}
			if (s.IndexOf("Word")>=0)
			{
				this.ReportFormat |= ReportFormats.Word;
			}
			if (s.IndexOf("Excel")>=0)
			{
				this.ReportFormat |= ReportFormats.Excel;
			}
			if (s.IndexOf("Html")>=0)
			{
				ReportFormat |= ReportFormats.Html;
			}
			Released = ToolsIO.GetBoolValue(node, "Released");

			attribute = node.Attributes["dataview_id"];
			// A view saved with dataview_id must also carry version; without the id, the random id
			// and version 1 from the field initializers stay.
			if (attribute != null)
			{
				version = int.Parse(node.Attributes["version"].Value);
				dataview_id = new Guid(node.Attributes["dataview_id"].Value);
			}
	
			Guid parentfolderid = new Guid(node.Attributes["ParentFolder"].Value);
			// The parent is looked up by GUID among the model's dataview folders; the folder name
			// written by Save is not read back.
			this.ParentFolder = Tools.FindFolder(DB.model.folder_dataviews, parentfolderid);
			
			// InnerText gives back the CDATA written by Save, that is the XSL code.
			xsl_code = node.InnerText;
		}
	}
}
