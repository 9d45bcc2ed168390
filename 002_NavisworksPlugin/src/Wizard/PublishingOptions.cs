/*
 * Collects the settings the publish wizard gathers into one mutable object shared by its pages:
 * endpoints and credentials, building and view choices, and the models chosen for export. The
 * Navisworks document it carries is tied to the thread that assigned it. The local format and path
 * choices can be written to a small XML string and read back from it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Linq;
using System.Windows.Forms;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Data;
using Autodesk.Navisworks.Api.DocumentParts;

using Calbedex.Shared.Geometry3D;


using NavisworksPlugin.CADService;
using NavisworksPlugin.Box;


namespace NavisworksPlugin.Wizard
{
    public class PublishingOptions {
        public Double3 SharedOrigin;

        private Document _Document;
        private Thread _NavisThread;

        /// <summary>
        /// The setter records the calling thread and the getter throws from any other thread.
        /// Before the first assignment the recorded thread is null, so every read throws.
        /// </summary>
        public Document Document {
            get {
                if (System.Threading.Thread.CurrentThread != _NavisThread)
                    throw new InvalidOperationException("Navisworks document may only be used on the navisworks thread");
                return _Document;
            }
            set {
                _NavisThread = System.Threading.Thread.CurrentThread;
                _Document = value;
            }
        }

        public string BimServiceEndpoint;
        public string BimVersionEndpoint;
        public string BoxServiceEndpoint;
        public string UserServiceEndpoint;
        public string Environment;
        public string OldExternalID;
        public string OldFileID;
        public string proxyUrl;

        public Export plugin;
        public string Auth;
        public int SiteID;
        public int AdminSiteRightsID;

        public BoxCADSettings BoxSettings;

        public List<string> OldExternalIDs = new List<string>();
        public List<string> OldFileIDs = new List<string>();

        /// <summary>
        /// Builds a new client on each call from the current Auth and BimServiceEndpoint, so those
        /// fields have to be set before calling.
        /// </summary>
        public NavisworksClient GetService() {
            return new NavisworksClient(Auth, BimServiceEndpoint);
        }

        public int BuildingID;
        public int BuildingBaseID;
        public int BuildingType;
        public bool SurroundingsOnly;
        public bool Export3DRooms = true;
        public bool ExportViews;
        public bool ExportSheets = true;
        public string RoomPhase;

        public ViewCaptureGroup ExportCaptureGroup;
        public string newCaptureGroupName;

        public bool ViewsAsDWFx;
        public bool FileStoreEnabled;
        public bool LevelsAllowed;
        public int NameFormatIndex;

        public int? View3DID = null;
        public string View3DName;

        public string OutputNWD;

        public string FileFormat = "";
        public string LocalPath = "";

        public List<ExportModel> ExportModels = new List<ExportModel>();
        public Dictionary<string, string> ExistingUploads = new Dictionary<string, string>();

        public bool Publish;

        /// <summary>
        /// Writes a SelectionInfo element with a nameformatidx attribute and a Local child holding
        /// format and path, the shape UnpackSelectionInfo reads back.
        /// </summary>
        public string PackSelectionInfo() {
        
            XElement publishingOptionsXML = new XElement("SelectionInfo");
            XElement localXmlData = new XElement("Local");
            localXmlData.SetAttributeValue("format", this.FileFormat);
            localXmlData.SetAttributeValue("path", this.LocalPath);
            publishingOptionsXML.Add(localXmlData);
            publishingOptionsXML.SetAttributeValue("nameformatidx", this.NameFormatIndex.ToString());
            return publishingOptionsXML.ToString();
        }

        /// <summary>
        /// Ignores any text before the first '&lt;', so a string with a prefix still parses; null,
        /// or text without '&lt;', leaves every field as it was. Parsing happens before any
        /// assignment, so malformed XML, whose exception is swallowed, also changes nothing. A
        /// missing Local element keeps FileFormat and LocalPath, and missing attributes become
        /// empty strings.
        /// </summary>
        public void UnpackSelectionInfo(string s) {
            if (s == null)
                return;
            int ix = s.IndexOf("<");
            if (ix < 0)
                return;
            try {
                s = s.Substring(ix);
                var doc = XDocument.Parse(s);
                var publishingOptionsXML = doc.Root;
                var localXmlData = publishingOptionsXML.Element("Local");
                if (localXmlData != null) {
                    var fmt = localXmlData.Attribute("format");
                    var path = localXmlData.Attribute("path");
                    this.FileFormat = fmt == null ? "" : fmt.Value;
                    this.LocalPath = path == null ? "" : path.Value;
                }

                XAttribute nfmt = publishingOptionsXML.Attribute("nameformatidx");
                // Reset first so a missing attribute gives 0; TryParse also yields 0 for
                // non-numeric text such as "abc".
                this.NameFormatIndex = 0;
                if (nfmt != null)
                    int.TryParse(nfmt.Value, out this.NameFormatIndex);
            } catch (Exception) {
            }
        }


        /// <summary>
        /// Describes one model chosen for export, together with its selected levels, file names and
        /// upload records.
        /// </summary>
        public class ExportModel {
            public Model model;
            public bool UploadRooms;
            public List<LevelInfo> selectedLevels = new List<LevelInfo>();
            public string FileName;
            public string SourceName;
            public string ModelName;
            public List<BoxCADFile> BoxFiles = new List<BoxCADFile>();
            public int BuildingModelID;
            public string ExternalID;
        }
        public class ParameterMapping {
            public string DisciplineParameter;
            public string ConstantDiscipline;
            public string SubDisciplineParameter;

            /// <summary>
            /// Joins the three fields with ';'. A null field becomes empty, so setting only the
            /// outer two gives "A;;C".
            /// </summary>
            public override string ToString() {
                return DisciplineParameter + ";" + ConstantDiscipline + ";" + SubDisciplineParameter;
            }
        }

        public class SheetSelectionObject
        {
            public int ViewID;
            public int? ActiveViewPortID;
            public UpdateOperation Operation;
            public enum UpdateOperation {New, Update, Delete, Invalid};
            public string FileStorePath;
            public string FragmentExternalID;
            public string DrawingUniqueID;
            public string Name;
            public string SheetNumber;
        }
    }


}
