using Autodesk.Navisworks.Api.Plugins;

namespace NavisworksPlugin
{
    /// <summary>The export of the open models' point clouds to .xyz files.</summary>
    [Plugin("CalbedexPointCloudExport", "CALB", DisplayName = "Calbedex Point Cloud", ToolTip = "Publish the point clouds of the open models to Calbedex")]
    [AddInPlugin(AddInLocation.AddIn)]
    public class PointCloudExport : Export
    {
        public PointCloudExport()
        {
            isPointCloudExport = true;
        }
    }

    /// <summary>Opens the Box comments of a project.</summary>
    [Plugin("CalbedexBoxComments", "CALB", DisplayName = "Calbedex Comments", ToolTip = "Show the Box comments of a Calbedex project")]
    [AddInPlugin(AddInLocation.AddIn)]
    public class BoxCommentsCommand : AddInPlugin
    {
        public override int Execute(params string[] parameters)
        {
            BoxComment.BoxComments.OpenBoxComments();
            return 0;
        }
    }
}
