using System.Linq;
using System.Text;
using System.Windows.Controls;

namespace NavisworksPlugin.Wizard
{
    /// <summary>
    /// The last page of the wizard: a summary of what is about to be published.
    /// </summary>
    public partial class ConfirmStart : UserControl, IPage
    {
        private PublishingOptions _options;

        public event VoidEventHandler PublishClicked;

        public ConfirmStart()
        {
            InitializeComponent();
        }

        public PublishingOptions Options { set { _options = value; } }

        public string Title => "Summary";

        public bool NextEnabled => false;

        public bool SkipPage => false;

        public void Commit()
        {
            if (PublishClicked != null)
                PublishClicked();
        }

        public void Activate()
        {
            summary.Text = Summary(_options);
        }

        internal static string Summary(PublishingOptions options)
        {
            var sb = new StringBuilder();
            foreach (var em in options.ExportModels)
            {
                sb.Append(em.FileName);
                if (!string.IsNullOrEmpty(em.ModelName))
                    sb.Append(" - ").Append(em.ModelName);
                if (em.UploadRooms)
                    sb.Append(", with rooms");
                if (em.selectedLevels.Count > 0)
                    sb.Append(", levels: ").Append(string.Join(", ", em.selectedLevels.Select(l => l.Name)));
                sb.AppendLine();
            }
            if (options.ExportCaptureGroup != null)
                sb.AppendLine("Capture group: " + (options.ExportCaptureGroup.ID == 0 ? options.newCaptureGroupName + " (new)" : options.ExportCaptureGroup.Name));
            return sb.ToString();
        }
    }
}
