using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Navisworks.Api;
using NavisworksPlugin.CADService;

namespace NavisworksPlugin.Wizard
{
    /// <summary>
    /// First page of the point-cloud export: the site, the capture group (an existing one or a new one) and the models.
    /// </summary>
    public partial class BuildingSelectionPC : UserControl, IPage
    {
        public ViewModel Context
        {
            get { return (ViewModel)DataContext; }
            set { DataContext = value; }
        }

        public PublishingOptions Options
        {
            get { return Context.Options; }
            set { Context.Options = value; }
        }

        public event VoidEventHandler CommitComplete;

        public event EventHandler ReadyChanged;

        public string Title => "File Selection";

        public bool SkipPage => false;

        public bool NextEnabled => Context.NextEnabled;

        public BuildingSelectionPC()
        {
            InitializeComponent();
            Context = new ViewModel();
            Context.ReadyChanged += (sender, e) => ReadyChanged?.Invoke(sender, e);
        }

        public void Activate()
        {
            Context.Models = ViewModel.PointCloudModels(Options.Document);
            ThreadPool.QueueUserWorkItem(Context.UpdateSites);
        }

        public void Commit()
        {
            string error = Context.Apply(Options);
            if (error != null)
            {
                MessageBox.Show(error, Title);
                return;
            }
            if (CommitComplete != null)
                CommitComplete();
        }

        private void SiteChanged(object sender, SelectionChangedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(Context.UpdateCaptureGroups);
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            Context.UpdateReady();
        }

        public class ModelListItem
        {
            public Model model;
            public string FileName { get; set; }
            public bool Checked { get; set; } = true;
        }

        public class ViewModel : INotifyPropertyChanged
        {
            public static readonly string NewGroupName = "<new capture group>";

            public PublishingOptions Options;
            private List<object> _sites = new List<object>();
            private object _selectedSite;
            private List<ViewCaptureGroup> _captureGroups = new List<ViewCaptureGroup>();
            private ViewCaptureGroup _selectedCaptureGroup;
            private string _newCaptureGroupName = "";
            private List<ModelListItem> _models = new List<ModelListItem>();
            private string _message;
            private bool _nextEnabled;

            public event PropertyChangedEventHandler PropertyChanged;
            public event EventHandler ReadyChanged;

            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public List<object> Sites { get { return _sites; } set { _sites = value; OnPropertyChanged("Sites"); } }

            public object SelectedSite { get { return _selectedSite; } set { _selectedSite = value; OnPropertyChanged("SelectedSite"); UpdateReady(); } }

            public List<ViewCaptureGroup> CaptureGroups { get { return _captureGroups; } set { _captureGroups = value; OnPropertyChanged("CaptureGroups"); } }

            public ViewCaptureGroup SelectedCaptureGroup
            {
                get { return _selectedCaptureGroup; }
                set { _selectedCaptureGroup = value; OnPropertyChanged("SelectedCaptureGroup"); OnPropertyChanged("NewCaptureGroupEnabled"); UpdateReady(); }
            }

            public bool NewCaptureGroupEnabled => _selectedCaptureGroup != null && _selectedCaptureGroup.ID == 0;

            public string NewCaptureGroupName { get { return _newCaptureGroupName; } set { _newCaptureGroupName = value; OnPropertyChanged("NewCaptureGroupName"); UpdateReady(); } }

            public List<ModelListItem> Models { get { return _models; } set { _models = value; OnPropertyChanged("Models"); UpdateReady(); } }

            public string Message { get { return _message; } set { _message = value; OnPropertyChanged("Message"); } }

            public bool NextEnabled => _nextEnabled;

            internal void UpdateReady()
            {
                bool ready = _selectedSite is ViewSite && _selectedCaptureGroup != null
                    && (_selectedCaptureGroup.ID != 0 || !string.IsNullOrWhiteSpace(_newCaptureGroupName))
                    && _models.Any(m => m.Checked);
                if (ready == _nextEnabled)
                    return;
                _nextEnabled = ready;
                OnPropertyChanged("NextEnabled");
                ReadyChanged?.Invoke(this, EventArgs.Empty);
            }

            internal static List<ModelListItem> PointCloudModels(Document document)
            {
                return document.Models.Where(m => Extractor.HasPointGeometry(m.RootItem))
                    .Select(m => new ModelListItem { model = m, FileName = Path.GetFileName(m.FileName) }).ToList();
            }

            internal void UpdateSites(object state)
            {
                try
                {
                    List<ViewSite> sites = Options.GetService().GetUserSites();
                    Sites = sites.Cast<object>().ToList();
                    if (sites.Count == 1)
                        SelectedSite = sites[0];
                    Message = sites.Count == 0 ? "Use the web interface to add a site" : (Models.Count == 0 ? "The current document does not contain any point clouds." : "");
                }
                catch (Exception)
                {
                    Message = "Could not contact server";
                }
            }

            internal void UpdateCaptureGroups(object state)
            {
                var site = SelectedSite as ViewSite;
                if (site == null)
                    return;
                var groups = new List<ViewCaptureGroup> { new ViewCaptureGroup { ID = 0, Name = NewGroupName } };
                try
                {
                    groups.AddRange(Options.GetService().CaptureGroupGetForSite(site.ID));
                }
                catch (Exception)
                {
                    Message = "Could not contact server";
                }
                CaptureGroups = groups;
                SelectedCaptureGroup = groups.Count > 1 ? groups[1] : groups[0];
            }

            /// <summary>Puts the choices into the options; gives back what is missing, or null.</summary>
            internal string Apply(PublishingOptions options)
            {
                var site = SelectedSite as ViewSite;
                var chosen = Models.Where(m => m.Checked).ToList();
                if (site == null)
                    return "Please select a site";
                if (chosen.Count == 0)
                    return "No files were selected\nPlease select at least one file and try again";
                if (SelectedCaptureGroup == null || (SelectedCaptureGroup.ID == 0 && string.IsNullOrWhiteSpace(NewCaptureGroupName)))
                    return "Please select a capture group or name a new one";

                options.SiteID = site.ID;
                options.AdminSiteRightsID = site.AdminSiteRightsID;
                options.proxyUrl = site.ProxyUrl;
                options.ExportCaptureGroup = SelectedCaptureGroup.ID == 0 ? new ViewCaptureGroup { ID = 0, Name = NewCaptureGroupName.Trim() } : SelectedCaptureGroup;
                options.newCaptureGroupName = SelectedCaptureGroup.ID == 0 ? NewCaptureGroupName.Trim() : null;
                options.ExportModels.Clear();
                foreach (var m in chosen)
                {
                    options.ExportModels.Add(new PublishingOptions.ExportModel
                    {
                        model = m.model,
                        FileName = Path.GetFileName(m.model.FileName),
                        SourceName = Path.GetFileName(m.model.SourceFileName)
                    });
                }
                return null;
            }
        }
    }
}
