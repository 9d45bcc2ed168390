/*
 * Client for the remote box service: each public method builds one named command, sends it as XML
 * and, for queries, reads a typed result back. Every command starts in NewCommand, which stamps in
 * the version plus the auth, projectID and program captured by the constructor. Those fields are
 * therefore the shared state behind all calls. Methods then add their own arguments and call the
 * base class's SendCommandXml. Query methods read the "Value" entry under "Response" from the
 * returned XML through the base serializer and cast it to the expected type.
 */
using Calbedex.Shared;
using NavisworksPlugin.Box;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace NavisworksPlugin.Box
{
    public class BoxCADServiceClient : CalbedexShared.RPC.BaseClient
    {
        /// <summary>
        /// _auth, _projectID and _program are set once in the constructor and copied into every
        /// command by NewCommand.
        /// </summary>
        protected String _auth;
        protected Int32 _projectID;
        protected BoxCADServiceCADProgramEnum _program;
        /// <summary>
        /// Passed to CommandBuilder as the version of every command, so changing it changes all
        /// requests at once.
        /// </summary>
        protected Int32 _version = 1;

        /// <summary>
        /// Create a new instance that sends upload commands to the remote service.
        /// </summary>
        /// <param name="auth"></param>
        /// <param name="projectID"></param>
        /// <param name="program">Program type, Revit, Navisworks, ArchiCAD</param>
        /// <param name="serviceurl"></param>
        public BoxCADServiceClient(String auth, Int32 projectID, BoxCADServiceCADProgramEnum program, String serviceurl) :
            base(serviceurl)
        {
            _auth = auth;
            _projectID = projectID;
            _program = program;
        }

        /// <summary>
        /// Common start of every request: a CommandBuilder named after the service operation,
        /// carrying the version plus auth, projectID and program. These are added before any
        /// argument the calling method adds.
        /// </summary>
        protected CommandBuilder NewCommand(String name)
        {
            CommandBuilder cmd = new CommandBuilder(name, _version);
            // Plain strings, numbers and flags go through AddArgumentSimple; enums, lists,
            // nullable numbers, byte arrays and objects go through AddArgument, as in every method
            // below.
            cmd.AddArgumentSimple("auth", _auth);
            cmd.AddArgumentSimple("projectID", _projectID);
            cmd.AddArgument("program", _program);
            return cmd;
        }
        /// <summary>
        /// Sends an error report to the service.
        /// </summary>
        public void BoxCADErrorReport(BoxCADErrorLogEntry logEntry)
        {
            CommandBuilder cmd = NewCommand("BoxCADErrorReport");
            cmd.AddArgument("logEntry", logEntry);
            // The XML response is not read; the method returns once SendCommandXml does.
            SendCommandXml(cmd);
        }

        /// <summary>
        /// Marks the drawings as Deleted
        /// </summary>
        public void DeleteFiles(List<String> drawingExternalIDs, Int32 buildingModelBaseID)
        {
            CommandBuilder cmd = NewCommand("DeleteFiles");
            cmd.AddArgument("drawingExternalIDs", drawingExternalIDs);
            cmd.AddArgumentSimple("buildingModelBaseID", buildingModelBaseID);
            SendCommandXml(cmd);
        }

        /// <summary>
        /// Gets DRAWING ANd MODEL files
        /// </summary>
        public List<BoxCADFile> GetFiles(List<KeyValueStringString> drawingExtenalAndName, Boolean include3DFile, String modelName, Int32? buildingModelID, Int32 buildingBaseID)
        {
            CommandBuilder cmd = NewCommand("GetFiles");
            cmd.AddArgument("drawingExtenalAndName", drawingExtenalAndName);
            cmd.AddArgumentSimple("include3DFile", include3DFile);
            cmd.AddArgumentSimple("modelName", modelName);
            cmd.AddArgument("buildingModelID", buildingModelID);
            cmd.AddArgumentSimple("buildingBaseID", buildingBaseID);
            XElement root = SendCommandXml(cmd);
            // The same read pattern is used by every query here: take "Value" under "Response" and
            // cast it to the declared result type.
            return (List<BoxCADFile>)serializer.GetValue(typeof(List<BoxCADFile>), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
        }

        /// <summary>
        /// Gets BoxCADSettings
        /// </summary>
        public BoxCADSettings GetSettingsFromSiteRightID(Int32 adminSiteRightID, Int32? buildingModelID)
        {
            CommandBuilder cmd = NewCommand("GetSettingsFromSiteRightID");
            cmd.AddArgumentSimple("adminSiteRightID", adminSiteRightID);
            cmd.AddArgument("buildingModelID", buildingModelID);
            XElement root = SendCommandXml(cmd);
            return (BoxCADSettings)serializer.GetValue(typeof(BoxCADSettings), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
        }

        /// <summary>
        /// Gets Upload data: columns, folders and files
        /// </summary>
        public BoxCADUploadData GetUploadData(List<KeyValueStringString> drawingExtenalAndName, Boolean include3DFile, String modelName, Int32? buildingModelID, Int32 buildingBaseID)
        {
            CommandBuilder cmd = NewCommand("GetUploadData");
            cmd.AddArgument("drawingExtenalAndName", drawingExtenalAndName);
            cmd.AddArgumentSimple("include3DFile", include3DFile);
            cmd.AddArgumentSimple("modelName", modelName);
            cmd.AddArgument("buildingModelID", buildingModelID);
            cmd.AddArgumentSimple("buildingBaseID", buildingBaseID);
            XElement root = SendCommandXml(cmd);
            return (BoxCADUploadData)serializer.GetValue(typeof(BoxCADUploadData), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
        }

        /// <summary>
        /// Gets Upload data: columns, folders and files
        /// </summary>
        public BoxCADUploadData GetUploadData2(List<KeyValueStringString> drawingExtenalAndName, Boolean include3DFile, String modelName, Int32? buildingModelID, Int32 buildingBaseID)
        {
            // Takes the same arguments as GetUploadData and differs only in the command name, so
            // the service decides how the two results differ.
            CommandBuilder cmd = NewCommand("GetUploadData2");
            cmd.AddArgument("drawingExtenalAndName", drawingExtenalAndName);
            cmd.AddArgumentSimple("include3DFile", include3DFile);
            cmd.AddArgumentSimple("modelName", modelName);
            cmd.AddArgument("buildingModelID", buildingModelID);
            cmd.AddArgumentSimple("buildingBaseID", buildingBaseID);
            XElement root = SendCommandXml(cmd);
            return (BoxCADUploadData)serializer.GetValue(typeof(BoxCADUploadData), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
        }

        /// <summary>
        /// Actual file upload
        /// </summary>
        public void UploadFile(Byte[] data, BoxUploadMetaData properties, Int64 modified, String drawingExternalID, Int32? drawingID, Int32 buildingModelID, Int32 buildingModelBaseID)
        {
            CommandBuilder cmd = NewCommand("UploadFile");
            // The whole file content travels as one argument of a single command, so the request
            // grows with the file size.
            cmd.AddArgument("data", data);
            cmd.AddArgument("properties", properties);
            cmd.AddArgumentSimple("modified", modified);
            cmd.AddArgumentSimple("drawingExternalID", drawingExternalID);
            cmd.AddArgument("drawingID", drawingID);
            cmd.AddArgumentSimple("buildingModelID", buildingModelID);
            cmd.AddArgumentSimple("buildingModelBaseID", buildingModelBaseID);
            SendCommandXml(cmd);
        }

        /// <summary>
        /// Executes checks and returns a list of error messages
        /// </summary>
        public List<String> ValidateFiles(List<BoxCADFile> files, List<String> deletedDrawingExternalIDs)
        {
            CommandBuilder cmd = NewCommand("ValidateFiles");
            cmd.AddArgument("files", files);
            cmd.AddArgument("deletedDrawingExternalIDs", deletedDrawingExternalIDs);
            XElement root = SendCommandXml(cmd);
            // The result is read as a list of message strings.
            return (List<String>)serializer.GetValue(typeof(List<String>), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
        }

        public BoxCommentProjectSetting GetBoxCommentInitialProjects(String userGuid)
        {
            CommandBuilder cmd = NewCommand("GetBoxCommentInitialProjects");
            cmd.AddArgumentSimple("userGuid", userGuid);
            XElement root = SendCommandXml(cmd);
            return (BoxCommentProjectSetting)serializer.GetValue(typeof(BoxCommentProjectSetting), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
        }

        public BoxCommentProjectSetting GetBoxCommentProject(Int32 projectID)
        {
            CommandBuilder cmd = NewCommand("GetBoxCommentProject");
            // This projectID is added alongside the one NewCommand already put in from the
            // constructor.
            cmd.AddArgumentSimple("projectID", projectID);
            XElement root = SendCommandXml(cmd);
            return (BoxCommentProjectSetting)serializer.GetValue(typeof(BoxCommentProjectSetting), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), root, "Response");
        }
    }
}
