using CalbedexID.ClientLib;
using Calbedex.Shared.Extensions;
using Calbedex.Shared.Geometry3D;
using Calbedex.Shared.Xml;
using NavisworksPlugin.Box;
using NavisworksPlugin.CADService;
using NavisworksPlugin.Wizard;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Xml.Linq;
using NavisworksPlugin.Extensions;
using Autodesk.Navisworks.Api;
using NavisworksPlugin;

namespace NavisworksPlugin
{
    [Autodesk.Navisworks.Api.Plugins.Plugin("CalbedexExport", "CALB", DisplayName = "Calbedex Export", ToolTip = "Publish the open models to Calbedex")]
    [Autodesk.Navisworks.Api.Plugins.AddInPlugin(Autodesk.Navisworks.Api.Plugins.AddInLocation.AddIn)]
    public class Export : Autodesk.Navisworks.Api.Plugins.AddInPlugin
    {
        public const string PluginVersion = "1.2.2";

        PublishingOptions Options;
        public Result result;
        public bool isPointCloudExport = false;

        public class EndPoints
        {
            internal string BIMServiceEndpoint;
            internal string UserServiceEndpoint;
            internal string BoxServiceEndpoint;
            internal string FieldAngularClient;
            internal string Redirection;

            public EndPoints(string environment = null)
            {
                switch (environment)
                {
                    case "peek":
                        BIMServiceEndpoint = "https://stage.vendor.example/bimserver/servicestage/CAD.aspx";
                        UserServiceEndpoint = "https://id.vendor.example/service.aspx";
                        BoxServiceEndpoint = "https://dev.vendor.example/build/peek/public/service/EntryPoints/BoxCAD/BoxCADService.aspx";
                        FieldAngularClient = "https://dev.vendor.example/build/peek/public/client/";
                        Redirection = "https://dev.vendor.example/build/trunkdev/public/service/Redirection.aspx";
                        break;
                    case "dev":
                        BIMServiceEndpoint = "https://stage.vendor.example/bimserver/service/CAD.aspx";
                        UserServiceEndpoint = "https://stage.vendor.example/identity/service.aspx";
                        BoxServiceEndpoint = "https://dev.vendor.example/build/trunkdev/public/service/EntryPoints/BoxCAD/BoxCADService.aspx";
                        FieldAngularClient = "https://dev.vendor.example/build/trunkdev/public/client/";
                        Redirection = "https://dev.vendor.example/build/trunkdev/public/service/Redirection.aspx";
                        break;
                    default:
                        BIMServiceEndpoint = "https://bim.vendor.example/servicebuild/CAD.aspx";
                        UserServiceEndpoint = "https://id.vendor.example/service.aspx";
                        BoxServiceEndpoint = "https://field.vendor.example/service/EntryPoints/BoxCAD/BoxCADService.aspx";
                        FieldAngularClient = "https://field.vendor.example/client/";
                        Redirection = "https://field.vendor.example/service/Redirection.aspx";
                        break;
                }
            }
        }

        private class NavisworksClientTimeout : NavisworksClient
        {
            public NavisworksClientTimeout(string auth, string serviceurl, int timeoutminutes) : base(auth, serviceurl)
            {
                TimeoutMilis = timeoutminutes * 60 * 1000;
            }
        }

        private class BoxClientTimeout : BoxService
        {
            public BoxClientTimeout(string auth, int projectID, string serviceUrl, int timeoutminutes) : base(auth, projectID, serviceUrl)
            {
                TimeoutMilis = timeoutminutes * 60 * 1000;
            }
        }

        private class ExtendedBinaryUploadClientTimeout : ExtendedBinaryUploadClient
        {
            public ExtendedBinaryUploadClientTimeout(string serviceUrl, int timeoutminutes) : base(serviceUrl)
            {
                TimeoutMilis = timeoutminutes * 60 * 1000;
            }
        }

        internal class DbeFileCreator : IDisposable
        {
            public string DisplayName;
            public string ModelName;
            public int BuildingModelID;
            public string ExportID;
            public List<XElement> BasePoints;
            public Double3 Project2SharedOrigin;
            public double Project2SharedRotation;
            public Double3 Project2Dbe;
            public string globalModelbv;
            public int PolyCount;
            public int RoomCount;
            public List<LevelInfo> Levels;
            public List<BoxCADFile> boxFiles;

            public string PayloadFile;
            public string ZipFile;
            public string GeoSelection;
            public string ContentPath { get; private set; }
            public List<DbeContentReference> content = new List<DbeContentReference>();
            public string FileID;
            public bool ContainsModel = true;

            void Init(string contentPath)
            {
                if (File.Exists(contentPath))
                {
                    throw new Exception("File already exists at specified path");
                }
                if (Directory.Exists(contentPath))
                {
                    throw new Exception("Directory already exists at specified path");
                }
                Directory.CreateDirectory(contentPath);
                this.ContentPath = contentPath;
            }

            public DbeFileCreator(string contentPath)
            {
                Init(contentPath);
            }

            public DbeFileCreator()
            {
                string contentPath = Path.GetTempFileName();
                File.Delete(contentPath);
                Init(contentPath);
            }

            public void CreateManifest(string navisworksversion)
            {
                XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));

                XElement root = new XElement("dbe");
                doc.Add(root);

                root.SetAttributeValue("displayname", DisplayName.Replace('\x1F', ' '));
                root.SetAttributeValue("id", ExportID);
                root.SetAttributeValue("origin", Project2Dbe.ToString());
                root.SetAttributeValue("rotation", Project2SharedRotation.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture));
                root.SetAttributeValue("hashguids", "2");

                XElement navisworks = new XElement("navisworks");
                navisworks.SetAttributeValue("plugin", Export.PluginVersion);
                navisworks.SetAttributeValue("navisworks", navisworksversion);
                root.Add(navisworks);

                if (this.Levels != null)
                {
                    foreach (var l in this.Levels)
                    {
                        XElement lnode = new XElement("level");
                        root.Add(lnode);
                        lnode.SetAttributeValue("name", l.Name.Replace('\x1F', ' '));
                        lnode.SetAttributeValue("has3d", l.Has3D.ToString());
                        lnode.SetAttributeValue("externalid", l.ExternalID);
                        lnode.SetAttributeValue("elevation", (l.Elevation - this.Project2SharedOrigin.Y).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                foreach (var cr in this.content)
                {
                    root.Add(cr.CreateManifest(Project2Dbe));
                }

                doc.Save(Path.Combine(ContentPath, "manifest.xml"));
            }

            internal void Save()
            {
                TxtDump.WriteLine("Saving dbe");
                this.ZipFile = Path.GetTempFileName();
                using (var z = System.IO.Compression.ZipFile.Open(this.ZipFile, ZipArchiveMode.Update))
                {
                    foreach (DbeContentReference cr in this.content.Where(x => !x.IsPayload))
                    {
                        z.CreateEntryFromFile(Path.Combine(this.ContentPath, cr.FilePath), cr.FilePath, System.IO.Compression.CompressionLevel.Optimal);
                    }
                    z.CreateEntryFromFile(Path.Combine(this.ContentPath, "manifest.xml"), "manifest.xml", System.IO.Compression.CompressionLevel.Optimal);
                }
            }

            public void Dispose()
            {
                try
                {
                    Directory.Delete(this.ContentPath, true);
                    if (this.ZipFile != null && File.Exists(this.ZipFile)) File.Delete(this.ZipFile);
                }
                catch (Exception) { }
                return;
            }
        }

        public class DbePropertiesReference : DbeContentReference
        {
            public DbePropertiesReference(string Name) : base(Name)
            {
            }

            public override string xTypeName
            {
                get { return "propertiesreference"; }
            }
        }

        public static DbeDependencyFile ExportBoxMetaData(string contentPath, BoxCADFile boxFile, string pdfFilePath)
        {
            var bmeta = new BoxUploadMetaData()
            {
                Filename = boxFile.Name,
                FolderID = boxFile.FolderID,
                MasterID = boxFile.MasterID,
                Properties = boxFile.Properties.Select(p => new KeyValueIntString()
                {
                    Key = p.PropertyDefinitionMasterID,
                    Value = p.DummyString
                }).ToList(),
                StatusCodeID = boxFile.SelectedStatusID,
                DbePdfFilePath = pdfFilePath
            };
            string fname = "appmeta.xml";
            string dbepath = Path.Combine(contentPath, fname);
            var e = new Serializer().Serialize(bmeta, fname);
            var xdoc = new XDocument();
            xdoc.Add(e);
            xdoc.Save(dbepath);
            return new DbeDependencyFile(fname);
        }

        public async void dialog(ExportWizard exportWizard)
        {
            TaskCompletionSource<bool?> completion = new TaskCompletionSource<bool?>();

            await exportWizard.Dispatcher.InvokeAsync(() =>
            {
                completion.SetResult(exportWizard.ShowDialog());                
            });
        }

        public static Func<object, string> EnvToUserServiceEndpoint()
        {
            return environment =>
            {
                switch (environment as string)
                {
                    case "dev":
                        return "http://stage.vendor.example/identity/service.aspx";
                    case "prod":
                        return "https://id.vendor.example/service.aspx";
                    case "peek":
                        return "https://id.vendor.example/service.aspx";
                    default:
                        return null;
                }
            };
        }

        public override int Execute(params string[] parameters)
        {
            if (Autodesk.Navisworks.Api.Application.ActiveDocument.Models.Count == 0)
            {
                System.Windows.MessageBox.Show("The current document does not contain any models.\nPlease open one and try again.", "No models");
                return 0;
            }

            var loginInfo = CalbedexID.ClientLib.UserLogin.LoginUser("https://id.vendor.example/service.aspx", EnvToUserServiceEndpoint(), Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle);
            if (loginInfo == null)
            {
                // Failed to login, or user aborted login.
                return 0;
            }

            ExportWizard ew = null;

            ew = new ExportWizard(isPointCloudExport);

            ew.Options.Auth = loginInfo.Auth;
            ew.SetEnvironmentEndpoints(loginInfo.Environment);
            this.Options = ew.Options;

            /////Make sure that the server supports this version of the plugin.
            var nwc = new NavisworksClient("", this.Options.BimServiceEndpoint);
            int count = 0;
            bool b = false;
            do
            {
                try
                {
                    if (!nwc.ValidateVersion(Export.PluginVersion))
                    {
                        System.Windows.MessageBox.Show("Your CalbedexBIM plugin version (" + PluginVersion + ") is no longer supported by the server and can not upload anymore.\nGo get a new one.", "Upload Failed");
                        Process.Start("https://bim.vendor.example/plugins");
                        CalbedexID.ClientLib.UserLogin.Logout();
                        return 0;
                    }
                    b = true;
                }
                catch
                {
                    System.Windows.MessageBox.Show("Could not contact the server.\nAre you connected to the internet?", "Connection failed");
                    return 0;
                }

                if (b)
                    break;
            }while(count++ < 3);

            /////Show the Upload page of the wizared
            try
            {
                ew.SetDocument(Autodesk.Navisworks.Api.Application.ActiveDocument);
                ew.SetPlugin(this);
                ew.SetBindingConfiguration(ew.Options.BimServiceEndpoint, ew.Options.BoxServiceEndpoint);

                ew.PWindow.Pages[0].Activate();
                var helper = new WindowInteropHelper(ew);
                helper.Owner = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;
                ew.ShowDialog();
            }
            catch (Exception ex)
            {
                TxtDump.WriteLine(ex.GetType().ToString() + " caught: " + ex.Message);
            }

            if (!ew.Options.Publish)
                return 0;

            result = new Result();

            ///Use another similar exported, if we are point cloud exporting.
            ExportResult er;
            if(isPointCloudExport)
                er = ThePCExport(this.Options, this.result);
            else
                er = TheExport(this.Options, this.result);

            Autodesk.Navisworks.Api.Application.EndProgress();

            /////Log export results on the server
            try
            {
                if (er.Status == ExportStatus.FAILED || er.Status == ExportStatus.SOMEFAILED || er.Status == ExportStatus.CONNECTION_ERROR)
                {
                    new NavisworksClient(Options.Auth, Options.BimServiceEndpoint).LogError(er.Message + "\n" + TxtDump.GetLog());
                }
            }
            catch (Exception) { }

            result.ExportResult(er);
            result.Show();
            return 0;
        }

        public ExportResult TheExport(PublishingOptions options, Result resultWindow)
        {
            /////Export to Calbedex
            TxtDump.SetPath(null);
            TxtDump.WriteLine("Starting Export");            
            string logstr = "User: " + Login.GetEMailPart(options.Auth) + ", building: " + options.BuildingID + ", model: ";
            foreach(var em in options.ExportModels)
            {
                logstr += em.BuildingModelID + ", ";
            }
            logstr += (" file: " + Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentFileName + ", version: " + PluginVersion + ", Navisworks version: " + Autodesk.Navisworks.Api.Application.Version.RuntimeProductName + ", " + Autodesk.Navisworks.Api.Application.Version.RuntimeMajor + " " + Autodesk.Navisworks.Api.Application.Version.Build);
            TxtDump.WriteLine(logstr);

            List<DbeFileCreator> allFiles = new List<DbeFileCreator>();
            List<string> deletedDrawingExternalIDs = new List<string>();

            ExportStatus anymodelfailed = ExportStatus.SUCCESS;
            bool anymodelsucceeded = false;

            Autodesk.Navisworks.Api.Progress progressBar = Autodesk.Navisworks.Api.Application.BeginProgress("Exporting to Calbedex");

            try
            {
                NavisworksClient svc = options.GetService();
                SiteRestrictions siteAccount = svc.GetSiteRestrictions(options.BuildingID, null);
                int exportedComplexity = 0;
                int usedFromPreviousPublish = 0;

                if(siteAccount == null)
                {
                    return ExportResult.Result(ExportStatus.FAILED, "Program error.\nSite restriction was null.");
                }

                foreach (var em in options.ExportModels)
                {
                    DbeFileCreator exportFiles = new DbeFileCreator();

                    string dbefilename = "model";
                    string displayName = Path.GetFileName(em.FileName);
                    exportFiles.DisplayName = displayName;

                    TxtDump.WriteLine("Starting Model extraction for " + displayName);

                    double perModelOperation = 0.97 / (options.ExportModels.Count- allFiles.Count);

                    progressBar.BeginSubOperation(perModelOperation, "Exporting " + displayName + "..");


                    var shared2Dbe_Extractor = new Extractor();

                    Autodesk.Navisworks.Api.Point3D center = Extractor.GetFirstTriangleGeometry(em.model.RootItem).BoundingBox().Center;
                    Double3 origin = new Double3((long)center.X, (long)center.Y, (long)center.Z);
                    double scale = Utils.GetScale(Autodesk.Navisworks.Api.Application.ActiveDocument.Units);

                    FileType ft = Utils.GetFileType(Path.GetExtension(em.SourceName));
                    double granularity = 0.0005;
                    string bv;
                    string localModelbv;
                    shared2Dbe_Extractor.WriteModel(em.model, Path.Combine(exportFiles.ContentPath, dbefilename), out bv, out localModelbv, origin, scale, granularity, ft, ref progressBar);

                    int faceCount = shared2Dbe_Extractor.triangles;
                    if (faceCount == 0) { 
                        exportFiles.ContainsModel = false;
                        allFiles.Add(exportFiles);
                        continue;
                    }

                    TxtDump.WriteLine("DC3 complete for " + displayName);

                    DbeDc3File dc3File = new DbeDc3File(dbefilename + ".dc3", shared2Dbe_Extractor.elementCount, faceCount, 0.0, bv) { IsPayload = true };

                    exportedComplexity += faceCount;

                    if (CheckBox(options, em) && em.BoxFiles.Exists(x => x.ModelFile))
                    {
                        /////Upload box files and save in payload
                        var bmetafile = em.BoxFiles.Single(x => x.ModelFile);
                        var dependency = ExportBoxMetaData(exportFiles.ContentPath, bmetafile, null);
                        exportFiles.content.Add(dependency);

                        dc3File.BoxMetaDataPath = dependency.FilePath;
                    }
                    else
                        return ExportResult.Result(ExportStatus.FAILED, "Model was not published. Error while generating export packages\nPlease try again or contact Calbedex support");

                    exportFiles.boxFiles = em.BoxFiles;
                    exportFiles.content.Add(dc3File);
                    exportFiles.PayloadFile = dc3File.FilePath;

                    shared2Dbe_Extractor.WriteProperties(exportFiles.ContentPath);
                    progressBar.Update(0.933);
                    TxtDump.WriteLine("Properties export complete for " + displayName);
                    exportFiles.content.Add(new DbePropertiesReference("properties.xml"));

                    if (em.UploadRooms)
                    {
                        shared2Dbe_Extractor.WriteRooms(em.model, ft, exportFiles.ContentPath, scale, origin, granularity);
                        TxtDump.WriteLine("Room export complete for " + displayName);

                        if (shared2Dbe_Extractor.roomCount > 0)
                        {
                            exportFiles.content.Add(new DbeRoomFile("rooms.xml", shared2Dbe_Extractor.roomCount - 1));
                        }
                        progressBar.Update(0.966);
                    }

                    exportFiles.Levels = em.selectedLevels;

                    Vector3D origin3d = new Vector3D(origin.X, origin.Y, origin.Z).Multiply(scale);
                    exportFiles.Project2Dbe = Double4x4.CreateRotationY(Math.PI / 2).TransformCoordinate(new Double3(origin3d.Y, origin3d.Z, origin3d.X));
                    exportFiles.Project2SharedRotation = Math.PI / 2;
                    exportFiles.globalModelbv = localModelbv;
                    exportFiles.PolyCount = faceCount;
                    exportFiles.FileID = em.model.Guid.ToString();
                    exportFiles.RoomCount = shared2Dbe_Extractor.roomCount;
                    exportFiles.BuildingModelID = em.BuildingModelID;
                    exportFiles.ModelName = em.ModelName;
                    exportFiles.ExportID = em.ExternalID;

                    exportFiles.CreateManifest(Autodesk.Navisworks.Api.Application.Version.RuntimeProductName + ", " + Autodesk.Navisworks.Api.Application.Version.Build);

                    allFiles.Add(exportFiles);

                    var nextsite = svc.GetSiteRestrictions(options.BuildingID, exportFiles.BuildingModelID);
                    siteAccount = svc.GetSiteRestrictions(options.BuildingID, null);
                    usedFromPreviousPublish += (siteAccount.UsedBuildingPolygons - nextsite.UsedBuildingPolygons);

                    if (exportedComplexity + siteAccount.UsedBuildingPolygons - usedFromPreviousPublish > siteAccount.MaxBuildingPolygons || faceCount > 120000000)
                    {
                        if (faceCount > 120000000)
                            return ExportResult.Result(ExportStatus.FAILED, displayName + " exceeds maximum model complexity of 120 million faces\n" + displayName + " has " + faceCount + " faces");
                        else
                            return ExportResult.Result(ExportStatus.FAILED, "Export exceeds account model complexity by " + Math.Ceiling(((exportedComplexity + siteAccount.UsedBuildingPolygons - usedFromPreviousPublish) * 100.0 / siteAccount.MaxBuildingPolygons) - 100.0) + "%\nAllowed building complexity for account: " + siteAccount.MaxBuildingPolygons + " faces\nAlready exported: " + siteAccount.UsedBuildingPolygons + " faces\nCurrent export: " + exportedComplexity + " faces\nReduce the 3D view complexity or detail level to get below the limit, reduce in another model - or request an account extension from Calbedex");
                    }else
                        progressBar.EndSubOperation(true);
                }

                TxtDump.WriteLine("Model extraction complete");

                foreach (var exportFiles in allFiles)
                {
                    if (exportFiles.ContainsModel)
                        exportFiles.Save();
                }

                TxtDump.WriteLine("DBEs saved");

                ////Create a binaryupload-session and send the dbe-file through the service
                progressBar.BeginSubOperation(1, "Uploading data..");

                try
                {
                    TxtDump.WriteLine("Sending model to server");
                    progressBar.Update(0.5);

                    foreach (var modelFiles in allFiles)
                    {
                        if (!modelFiles.ContainsModel)
                        {
                            resultWindow.SetStatusList("Upload cancelled for " + modelFiles.DisplayName + "\nbecause it contains no polygons", true);
                            continue;
                        }
                        byte[] dbeContents = File.ReadAllBytes(modelFiles.ZipFile);
                        TxtDump.WriteLine("  Read file (" + dbeContents.Length / 1024 + "kb)");

                        try
                        {
                            File.Delete(modelFiles.ZipFile);
                        }
                        catch(System.Exception) { }

                        int size = dbeContents.Length;
                        FragmentInfo ft = new FragmentInfo()
                        {
                            BoundingVolume = modelFiles.globalModelbv,
                            FileData = dbeContents,
                            FileID = modelFiles.FileID,
                            GeometrySelection = modelFiles.GeoSelection,
                            Drawing = null
                        };
                        ft.PolygonCount = modelFiles.PolyCount;
                        ft.RoomCount = modelFiles.RoomCount;
                        ft.IsMainFile = true;

                        List<FragmentInfo> fi = new List<FragmentInfo>();
                        fi.Add(ft);

                        ExportStatus es = ExportStatus.SUCCESS;
                        var bin = new ExtendedBinaryUploadClientTimeout(options.BimServiceEndpoint.Substring(0, options.BimServiceEndpoint.LastIndexOf("/")) + "/binaryupload.aspx", 20);
                        var nwc = new NavisworksClientTimeout(options.Auth, options.BimServiceEndpoint, 20);

                        TxtDump.WriteLine("  Send file (" + (size / 1024) + "kb)");

                        for (int i = 0; i < 3; i++)
                        {
                            try
                            {
                                nwc.ValidateUser();
                                string bindingBaseGuid = null;

                                if (modelFiles.content.Any(x => x.IsPayload))
                                {
                                    var slots = nwc.CreateUploadSlots(1, options.SiteID);
                                    var payloadPath = Path.Combine(modelFiles.ContentPath, modelFiles.PayloadFile);
                                    bindingBaseGuid = slots[0];

                                    bin.Upload(File.ReadAllBytes(payloadPath), Path.GetFileName(payloadPath), bindingBaseGuid);

                                    fi[0].PayloadGuid = bindingBaseGuid;
                                }
                                nwc.Upload(modelFiles.Levels, fi, deletedDrawingExternalIDs, options.BuildingID, modelFiles.BuildingModelID, options.SurroundingsOnly, modelFiles.ModelName, modelFiles.DisplayName, modelFiles.ExportID, options.proxyUrl);
                                es = ExportStatus.SUCCESS;
                                break;
                            }
                            catch (ExtendedBinaryUploadClient.InvalidInputException e)
                            {
                                var msg = "An error occured. Model is not published.";
                                es = ExportStatus.FAILED;
                                TxtDump.WriteLine(msg + " " + e.Message);
                                i += 2;
                            }
                            catch (NavisworksClient.UnknownAuthenticationException e)
                            {
                                var msg = "Authentication failed upon commit. Is your user still valid?";
                                es = ExportStatus.SERVER_REJECTED_AUTHENTICATION;
                                TxtDump.WriteLine(msg + " " + e.Message);
                                i += 2;
                            }
                            catch (NavisworksClient.InvalidInputException e)
                            {
                                var msg = "An error occured. Model is not published.";
                                es = ExportStatus.FAILED;
                                TxtDump.WriteLine(msg + " " + e.Message);
                                i += 2;
                            }
                            catch (NavisworksClient.InvalidUserInputException e)
                            {
                                var msg = "Error validating upload. " + e.Message;
                                MessageBox.Show(msg, "Validation Error");
                                TxtDump.WriteLine(msg);
                                es = ExportStatus.FAILED;
                                i += 2;
                            }
                            catch (CalbedexShared.RPC.BaseClient.ProtocolException e)
                            {
                                var msg = "Error communicating with the server";
                                es = ExportStatus.CONNECTION_ERROR;
                                TxtDump.WriteLine(msg + " " + e.Message);
                            }
                            catch (CalbedexShared.RPC.BaseClient.NetworkException e)
                            {
                                var msg = "Could not connect to server";
                                es = ExportStatus.CONNECTION_ERROR;
                                TxtDump.WriteLine(msg + " " + e.Message);
                            }
                            catch (CalbedexShared.RPC.BaseClient.ServerException e)
                            {
                                var msg = "An error occured on the server. Model is not published.";
                                es = ExportStatus.FAILED;
                                TxtDump.WriteLine(msg + " " + e.Message);
                            }
                            catch (Exception e)
                            {
                                var msg = "Could not connect to server.";
                                es = ExportStatus.CONNECTION_ERROR;
                                TxtDump.WriteLine(msg + " " + e.ToString());
                            }
                            Thread.Sleep(5000);
                        }

                        if (es != ExportStatus.SUCCESS)
                        {
                            if (anymodelfailed == ExportStatus.SUCCESS)
                                anymodelfailed = anymodelsucceeded ? ExportStatus.SOMEFAILED : ExportStatus.FAILED;

                            TxtDump.WriteLine("Model upload failed");
                            resultWindow.SetStatusList("Upload Failed for " + modelFiles.DisplayName, true);
                        }
                        else
                        {
                            if (anymodelfailed == ExportStatus.FAILED)
                                anymodelfailed = ExportStatus.SOMEFAILED;

                            anymodelsucceeded = true;
                            TxtDump.WriteLine("Model upload complete");
                            resultWindow.SetStatusList("Upload Successful for " + modelFiles.DisplayName, false);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    TxtDump.WriteLine(e.GetType().ToString() + " caught: " + e.Message);
                    TxtDump.WriteLine(e.StackTrace);
                    return ExportResult.Result(ExportStatus.CONNECTION_ERROR, "Model was not published. Try again later.");
                }
            }
            catch (ExportCanceled)
            {
                TxtDump.WriteLine("Export canceled");
                return ExportResult.Result(ExportStatus.CANCELED, "");
            }
            catch (CalbedexShared.RPC.BaseClient.ServerException e)
            {
                TxtDump.WriteLine("ServerException caught: " + e.ResultCode + " " + e.Message);
                TxtDump.WriteLine(e.StackTrace);

                return ExportResult.Result(ExportStatus.FAILED, "Model was not published. Error in service communication");
            }
            catch (System.Exception e)
            {
                TxtDump.WriteLine("Exception caught: " + e.Message);
                TxtDump.WriteLine(e.StackTrace);

                return ExportResult.Result(ExportStatus.FAILED, "Model was not published. Error while generating export packages");
            }
            finally
            {
                foreach (var f in allFiles)
                {
                    f.Dispose();
                }
            }

            progressBar.Update(1);
            progressBar.EndSubOperation(true);
            return ExportResult.Result(anymodelfailed, "");
        }

        public ExportResult ThePCExport(PublishingOptions options, Result resultWindow)
        {
            TxtDump.SetPath(null);
            TxtDump.WriteLine("Starting Export");

            string logstr = "User: " + Login.GetEMailPart(options.Auth) + ", capture group id: " + options.ExportCaptureGroup.ID;
            if (options.ExportCaptureGroup.ID == 0 && !string.IsNullOrEmpty(options.newCaptureGroupName))
            {
                logstr += ", new capture group name: " + options.newCaptureGroupName;
            }
            logstr += ", models: " + options.ExportModels.Count();
            logstr += (" file: " + Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentFileName + ", version: " + PluginVersion + ", Navisworks version: " + Autodesk.Navisworks.Api.Application.Version.RuntimeProductName + ", " + Autodesk.Navisworks.Api.Application.Version.RuntimeMajor + " " + Autodesk.Navisworks.Api.Application.Version.Build);
            TxtDump.WriteLine(logstr);

            List<DbeFileCreator> allFiles = new List<DbeFileCreator>();

            Autodesk.Navisworks.Api.Progress progressBar = Autodesk.Navisworks.Api.Application.BeginProgress("Exporting to Calbedex");
            ExportStatus anymodelfailed = ExportStatus.SUCCESS;
            bool anymodelsucceeded = false;

            try
            {
                foreach (var em in options.ExportModels)
                {
                    DbeFileCreator exportFiles = new DbeFileCreator();

                    string displayName = Path.GetFileName(em.FileName);
                    exportFiles.DisplayName = displayName;

                    string fileName = Path.GetFileNameWithoutExtension(em.FileName);
                    exportFiles.ModelName = fileName + ".xyz";

                    TxtDump.WriteLine("Starting Model extraction for " + displayName);

                    double perModelOperation = 0.97 / (options.ExportModels.Count - allFiles.Count);
                    progressBar.BeginSubOperation(perModelOperation, "Exporting " + displayName + "..");

                    var shared2Dbe_Extractor = new Extractor() { exportFormat = Extractor.Format.XYZ };

                    double scale = Utils.GetScale(Autodesk.Navisworks.Api.Application.ActiveDocument.Units);

                    FileType ft = Utils.GetFileType(Path.GetExtension(em.SourceName));
                    
                    shared2Dbe_Extractor.WritePointCloud(em.model, Path.Combine(exportFiles.ContentPath, fileName), scale, ft, ref progressBar);

                    if (shared2Dbe_Extractor.vertexCountPC == 0)
                    {
                        exportFiles.ContainsModel = false;
                        allFiles.Add(exportFiles);
                        continue;
                    }

                    allFiles.Add(exportFiles);

                    ////Update progressbar
                    progressBar.Update(0.933);
                    progressBar.EndSubOperation(true);
                }

                ////Create a binaryupload-session and send the dbe-file through the service
                progressBar.BeginSubOperation(1, "Uploading data..");
                TxtDump.WriteLine("Sending model to server");
                progressBar.Update(0.5);

                ExportStatus es = ExportStatus.SUCCESS;
                XElement metaInfo = new XElement("descriptor");
                metaInfo.SetAttributeValue("filetype", "xyz");
                XElement ndata = new XElement("navisworks");
                ndata.SetAttributeValue("navisworks", Autodesk.Navisworks.Api.Application.Version.RuntimeProductName + ", " + Autodesk.Navisworks.Api.Application.Version.Build);
                ndata.SetAttributeValue("plugin", Export.PluginVersion);
                metaInfo.Add(ndata);

                var bin = new ExtendedBinaryUploadClientTimeout(options.BimServiceEndpoint.Substring(0, options.BimServiceEndpoint.LastIndexOf("/")) + "/binaryupload.aspx", 20);

                foreach (var modelFiles in allFiles)
                {
                    var payloadPath = Path.Combine(modelFiles.ContentPath, modelFiles.ModelName);
                    if (!modelFiles.ContainsModel)
                    {
                        resultWindow.SetStatusList("Upload cancelled for " + modelFiles.DisplayName + "\nbecause it contains no points.", true);
                        continue;
                    }

                    if (File.Exists(payloadPath) && new FileInfo(payloadPath).Length > 8589934591)
                    {
                        resultWindow.SetStatusList("Upload cancelled for " + modelFiles.DisplayName + "\nbecause it exceeds 8GB in size.", true);
                        continue;
                    }

                    es = ExportStatus.SUCCESS;
                    var nwc = new NavisworksClientTimeout(options.Auth, options.BimServiceEndpoint, 20);

                    try
                    {
                        nwc.ValidateUser();

                        var bindingBaseSlotGuids = nwc.CreateUploadSlots(1, options.SiteID);
                        string bindingBaseSlotGuid = bindingBaseSlotGuids[0];

                        UploadParts(payloadPath, bin, bindingBaseSlotGuid);

                        for (int i = 0; i < 3; i++)
                        {
                            try
                            {
                                if(Options.ExportCaptureGroup.ID == 0)
                                {
                                    Options.ExportCaptureGroup = nwc.CaptureGroupAdd(options.SiteID, Options.newCaptureGroupName);
                                }
                                nwc.CaptureElementUpload(bindingBaseSlotGuid, Options.ExportCaptureGroup.ID, metaInfo.ToString(), CaptureElementTypeEnum.Pointcloud, DateTime.Now, null);
                                es = ExportStatus.SUCCESS;
                                break;
                            }
                            catch (NavisworksClient.UnknownAuthenticationException e)
                            {
                                var msg = "Authentication failed upon commit. Is your user still valid?";
                                es = ExportStatus.SERVER_REJECTED_AUTHENTICATION;
                                TxtDump.WriteLine(msg + " " + e.Message);
                                i += 2;
                            }
                            catch (NavisworksClient.InvalidInputException e)
                            {
                                var msg = "An error occured. Point cloud is not published.";
                                es = ExportStatus.FAILED;
                                TxtDump.WriteLine(msg + " " + e.Message);
                                i += 2;
                            }
                            catch (NavisworksClient.InvalidUserInputException e)
                            {
                                var msg = "Error validating upload. " + e.Message;
                                MessageBox.Show(msg, "Validation Error");
                                TxtDump.WriteLine(msg);
                                es = ExportStatus.FAILED;
                                i += 2;
                            }
                            catch (CalbedexShared.RPC.BaseClient.ProtocolException e)
                            {
                                var msg = "Error communicating with the server.";
                                es = ExportStatus.CONNECTION_ERROR;
                                TxtDump.WriteLine(msg + " " + e.Message);
                            }
                            catch (CalbedexShared.RPC.BaseClient.NetworkException e)
                            {
                                var msg = "Could not connect to server.";
                                es = ExportStatus.CONNECTION_ERROR;
                                TxtDump.WriteLine(msg + " " + e.Message);
                            }
                            catch (CalbedexShared.RPC.BaseClient.ServerException e)
                            {
                                var msg = "An error occured on the server. Point cloud is not published.";
                                es = ExportStatus.FAILED;
                                TxtDump.WriteLine(msg + " " + e.Message);
                            }
                            catch (Exception e)
                            {
                                var msg = "Could not connect to server.";
                                es = ExportStatus.CONNECTION_ERROR;
                                TxtDump.WriteLine(msg + " " + e.ToString());
                            }
                            Thread.Sleep(5000);
                        }
                    }
                    catch (ExtendedBinaryUploadClient.InvalidInputException e)
                    {
                        var msg = "An error occured. Point cloud is not published.";
                        es = ExportStatus.FAILED;
                        TxtDump.WriteLine(msg + " " + e.Message);
                    }
                    catch (Exception e)
                    {
                        var msg = "Could not connect to server.";
                        es = ExportStatus.CONNECTION_ERROR;
                        TxtDump.WriteLine(msg + " " + e.ToString());
                    }

                    if (es != ExportStatus.SUCCESS)
                    {
                        if (anymodelfailed == ExportStatus.SUCCESS)
                            anymodelfailed = anymodelsucceeded ? ExportStatus.SOMEFAILED : ExportStatus.FAILED;

                        TxtDump.WriteLine("Point cloud upload failed");
                        resultWindow.SetStatusList("Upload Failed for " + modelFiles.DisplayName, true);
                    }
                    else
                    {
                        if (anymodelfailed == ExportStatus.FAILED)
                            anymodelfailed = ExportStatus.SOMEFAILED;

                        anymodelsucceeded = true;
                        TxtDump.WriteLine("Point cloud upload complete");
                        resultWindow.SetStatusList("Upload Successful for " + modelFiles.DisplayName, false);
                    }
                }
            }
            catch (ExportCanceled)
            {
                TxtDump.WriteLine("Export canceled");
                return ExportResult.Result(ExportStatus.CANCELED, "");
            }
            catch (Exception ex)
            {
                TxtDump.WriteLine("ThePCExport error message: " + ex.Message);
                return ExportResult.Result(ExportStatus.FAILED, "Error occurred while performing export.");
            }
            finally
            {
                foreach (var f in allFiles)
                {
                    f.Dispose();
                }
            }

            progressBar.Update(1);
            progressBar.EndSubOperation(true);
            return ExportResult.Result(anymodelfailed, "");
        }

        private void UploadParts(string payloadPath, BinaryUploadClient cl, string slotGuid)
        {
            object readLock = new object();
            using (FileStream fsSource = new FileStream(payloadPath,
                FileMode.Open, FileAccess.Read))
            {
                int chunksize = 50 * 1024 * 1024; // 50mb chunk
                long totalBytes = fsSource.Length;
                long numChunks = totalBytes / chunksize + 1;
                TxtDump.WriteLine("  Send file (" + totalBytes / 1024 + "kb) in chunks of (" + chunksize / 1024 + "kb)");
                ConcurrentBag<string> resultCollection = new ConcurrentBag<string>();
                Exception exception = null;
                var paralelOptions = new ParallelOptions()
                {
                    MaxDegreeOfParallelism = 4
                };

                Parallel.For(0, numChunks, paralelOptions, (i, loopState) =>
                {
                    try
                    {
                        int size = totalBytes - chunksize * i > chunksize ? chunksize : (int)(totalBytes - chunksize * i); //length of current part remaining
                        if (size == 0)
                        {
                            resultCollection.Add("success");
                            return;
                        }
                        byte[] bytes = new byte[size];
                        long position = 0;

                        // multithreading requires locking for reading. Simply ensure that all related commands are kept lick in a block
                        lock (readLock)
                        {
                            fsSource.Read(bytes, 0, size); // copy chunk bytes to local variable
                            position = fsSource.Position; // cache the position so we can be sure to send this.
                        }

                        for (int j = 0; j < 3; j++) // retry for a total of three times if an exception is thrown
                        {
                            try
                            {
                                cl.UploadPart(bytes, Path.GetFileName(payloadPath), slotGuid, position - size, totalBytes);
                                resultCollection.Add("success");
                                break;
                            }
                            catch (ExtendedBinaryUploadClient.InvalidInputException e)
                            {
                                j += 2;
                                if (!loopState.IsStopped)
                                {
                                    exception = e;
                                    loopState.Stop();
                                }
                            }
                            catch (Exception e)
                            {
                                // Keep retrying
                                if (j == 2 && !loopState.IsStopped)
                                {
                                    exception = e;
                                    loopState.Stop();
                                }
                            }
                            Thread.Sleep(5000);
                        }                        
                    }
                    catch (Exception exc)
                    {
                        if (!loopState.IsStopped)
                        {
                            exception = exc;
                            loopState.Stop();
                        }
                    }
                }
                );

                if (resultCollection.Count != numChunks)
                {
                    if (exception != null)
                        throw exception;
                    else
                        throw new Exception("point cloud upload failed.");
                }
            }
        }

        private bool ContainsPoints(Autodesk.Navisworks.Api.ModelItem rootItem)
        {
            var g = rootItem.Geometry;
            if(rootItem.HasGeometry && g.PrimitiveTypes == PrimitiveTypes.Points && g.PrimitiveCount > 0)
            {
                return true;
            }

            foreach(var i in rootItem.Children)
            {
                if (ContainsPoints(i))
                    return true;
            }

            return false;
        }

        private bool OnlyContainsPoints(Autodesk.Navisworks.Api.ModelItem rootItem)
        {
            var g = rootItem.Geometry;
            if (rootItem.HasGeometry && g.PrimitiveTypes != PrimitiveTypes.Points && g.PrimitiveCount > 0)
            {
                return false;
            }

            foreach (var i in rootItem.Children)
            {
                if (!OnlyContainsPoints(i))
                    return false;
            }

            return true;
        }

        static List<string> UploadToBox(PublishingOptions options, UploadResult uploadResult, List<string> deletedDrawingExternalIDs, List<BoxCADFile> boxFiles)
        {
            TxtDump.WriteLine("Exporting to Box");
            var box = new BoxClientTimeout(options.Auth, options.BoxSettings.ProjectID, options.BoxServiceEndpoint, 20); // Timeout on 20 minutes instead of default 1 minute.
            var drawingIDsByExternalIDs = uploadResult.Drawings.ToDictionary(d => d.ExternalID, d => d.ID);

            var messages = new List<string>();
            foreach (var boxFile in boxFiles)
            {
                try
                {
                    var md = new BoxUploadMetaData()
                    {
                        Filename = boxFile.Name,
                        FolderID = boxFile.FolderID,
                        MasterID = boxFile.MasterID,
                        Properties = boxFile.Properties.Select(p => new KeyValueIntString()
                        {
                            Key = p.PropertyDefinitionMasterID,
                            Value = p.DummyString
                        }).ToList(),
                        StatusCodeID = boxFile.SelectedStatusID
                    };
                    if (boxFile.ModelFile)
                    {
                        box.UploadFile(null, md, DateTime.Now.Ticks, null, null, uploadResult.BuildingModelID, uploadResult.BuildingModelBaseID);
                    }
                    else
                    {
                        box.UploadFile(null, md, DateTime.Now.Ticks, boxFile.ExternalID, drawingIDsByExternalIDs[boxFile.ExternalID], uploadResult.BuildingModelID, uploadResult.BuildingModelBaseID);
                    }
                }
                catch (Exception e)
                {
                    if (e is BoxService.InvalidUserInputException)
                    {
                        messages.Add("An error occurred uploading " + boxFile.Name + " to box: " + e.Message);
                    }
                    else
                    {
                        messages.Add("An error occurred uploading " + boxFile.Name + " to box");
                    }

                    TxtDump.WriteLine(e.GetType().ToString() + " caught: " + e.Message);
                    TxtDump.WriteLine(e.StackTrace);
                }
            }

            if (deletedDrawingExternalIDs.Any())
            {
                try
                {
                    box.DeleteFiles(deletedDrawingExternalIDs, uploadResult.BuildingModelBaseID);
                }
                catch (Exception e)
                {
                    if (e is BoxService.InvalidUserInputException)
                    {
                        messages.Add(e.Message);
                    }
                    else
                    {
                        messages.Add("An error occurred deleting box files");
                    }
                    TxtDump.WriteLine(e.GetType().ToString() + " caught: " + e.Message);
                    TxtDump.WriteLine(e.StackTrace);
                }
            }

            if (messages.Any())
            {
                return messages;
            }

            return null;
        }

        bool CheckBox(PublishingOptions options, PublishingOptions.ExportModel exportModel)
        {
            if (options.BoxSettings != null)
            {
                if (options.BoxSettings.UploadAllHiddden)
                {
                    /////Get box files so that we may use them if publishing those elements as open geometry.
                    TxtDump.WriteLine("Getting Box files for hidden upload");
                    exportModel.BoxFiles = GetBoxFilesForHiddenUpload(options, exportModel);

                    /////Validate box files so we can show warnings before using "all open geometry"
                    TxtDump.WriteLine("Validating Box files");
                    var warning = ValidateBoxUpload(options, new List<string>(), exportModel);
                    if (warning != null && warning.Any())
                    {
                        MessageBox.Show("An error occurred while validating files:\n" + string.Join("\n", warning), "Error");
                    }
                }
                return exportModel.BoxFiles.Any();
            }
            return false;
        }

        static List<BoxCADFile> GetBoxFilesForHiddenUpload(PublishingOptions options, PublishingOptions.ExportModel exportModel)
        {
            var filesToUpload = new List<KeyValueStringString>();
            var box = new BoxService(options.Auth, options.BoxSettings.ProjectID, options.BoxServiceEndpoint);
            var modelName = Path.GetFileNameWithoutExtension(exportModel.FileName);
            return box.GetFiles(filesToUpload, options.Export3DRooms, modelName, exportModel.BuildingModelID, options.BuildingBaseID);
        }

        static List<string> ValidateBoxUpload(PublishingOptions options, List<string> deletedDrawingExternalIDs, PublishingOptions.ExportModel exportModel)
        {
            var box = new BoxService(options.Auth, options.BoxSettings.ProjectID, options.BoxServiceEndpoint);
            return box.ValidateFiles(exportModel.BoxFiles, deletedDrawingExternalIDs);
        }
    }
}
