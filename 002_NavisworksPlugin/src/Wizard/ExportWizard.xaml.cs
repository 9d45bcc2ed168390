/*
 * Hosts the export wizard window. It fills the step list with labels for either a two-step
 * point-cloud flow or a four-step building flow, embeds a PublishWindow that owns the pages, and
 * copies that control's button states and title into a bound ViewModel. Next calls PWindow.Commit,
 * and the highlighted step moves only when PWindow raises CommitComplete; Previous moves back
 * directly. Export and Cancel only set Options.Publish and then hide or close the window. The Set*
 * methods write into PWindow's PublishingOptions, so they need the constructor to have run first.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

using NavisworksPlugin.CADService;
using NavisworksPlugin.Wizard;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace NavisworksPlugin.Wizard
{
    /// <summary>
    /// Interaction logic for ExportWizard.xaml
    /// </summary>
    public partial class ExportWizard : Window
    {
        /// <summary>
        /// Handed as-is to the plugin's TheExport call in OnLoad.
        /// </summary>
        public Result result;
        /// <summary>
        /// Created in the constructor and added to windowGrid; Options and all page navigation go
        /// through it, so Options has no value before construction finishes.
        /// </summary>
        public PublishWindow PWindow;
        public readonly BackgroundWorker worker = new BackgroundWorker();

        /// <summary>
        /// The getter returns null if DataContext holds anything other than a ViewModel, and the
        /// handlers below write through Context, so they rely on the constructor's assignment.
        /// </summary>
        public ViewModel Context
        {
            get { return this.DataContext as ViewModel; }
            set { this.DataContext = value; }
        }

        public PublishingOptions Options { get { return PWindow.Options; } }

        /// <summary>
        /// Bindable button and title state. Each setter returns early when the value is unchanged,
        /// so setting NextEnabled to true twice raises PropertyChanged once.
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            private bool _prevEnabled;
            private bool _nextEnabled;
            private bool _exportEnabled;
            private string _cancelName = "Cancel";
            private bool _cancelEnabled;
            /// <summary>
            /// Index of the highlighted step label; it starts at 0, the first label, and
            /// UpdateColors compares each label index against it.
            /// </summary>
            private int _menuSelectedIndex;
            private string _Title;

            private void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            public bool PrevEnabled
            {
                get
                {
                    return _prevEnabled;
                }
                set
                {
                    if (_prevEnabled == value)
                        return;

                    _prevEnabled = value;
                    OnPropertyChanged("PrevEnabled");
                }
            }
            public bool NextEnabled
            {
                get
                {
                    return _nextEnabled;
                }
                set
                {
                    if (_nextEnabled == value)
                        return;

                    _nextEnabled = value;
                    OnPropertyChanged("NextEnabled");
                }
            }

            public string CancelName
            {
                get
                {
                    return _cancelName;
                }
                set
                {
                    if (_cancelName == value)
                        return;

                    _cancelName = value;
                    OnPropertyChanged("CancelName");
                }
            }
            public bool CancelEnabled
            {
                get
                {
                    return _cancelEnabled;
                }
                set
                {
                    if (_cancelEnabled == value)
                        return;

                    _cancelEnabled = value;
                    OnPropertyChanged("CancelEnabled");
                }
            }
            public bool ExportEnabled
            {
                get
                {
                    return _exportEnabled;
                }
                set
                {
                    if (_exportEnabled == value)
                        return;

                    _exportEnabled = value;
                    OnPropertyChanged("ExportEnabled");
                }
            }

            public int MenuSelectedIndex
            {
                get
                {
                    return _menuSelectedIndex;
                }
                set
                {
                    if (_menuSelectedIndex == value)
                        return;

                    _menuSelectedIndex = value;
                    OnPropertyChanged("MenuSelectedIndex");
                }
            }

            public string Title
            {
                get
                {
                    return _Title;
                }
                set
                {
                    if (_Title == value)
                        return;

                    _Title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// Order matters here. The labels exist before UpdateColors runs, and Context is assigned
        /// before ValuesChanged(null, null) seeds the button states through it. The design-mode
        /// check keeps the XAML designer from wiring PublishWindow events.
        /// </summary>
        public ExportWizard(bool isPointCloudExport)
        {
            InitializeComponent();
            AddExportWizardLabels(isPointCloudExport);
            PWindow = new PublishWindow(isPointCloudExport);
            windowGrid.Children.Add(PWindow);
            this.Title += " (1.2.1)";
            Context = new ViewModel();

            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                PWindow.ValuesChanged += ValuesChanged;
                PWindow.CommitComplete += CommitComplete;
                ValuesChanged(null, null);
            }
            UpdateColors();
        }

        /// <summary>
        /// Each label stands by position for a page of PublishWindow, because UpdateColors reads
        /// PWindow.Pages[i] for label i.
        /// </summary>
        private void AddExportWizardLabels(bool isPointCloudExport)
        {
            if(isPointCloudExport)
            {
                listbox.Items.Add(new Label() { Content = "File Selection", Foreground = System.Windows.Media.Brushes.Black });
                listbox.Items.Add(new Label() { Content = "Summary", Foreground = System.Windows.Media.Brushes.Black });
            }
            else
            {
                listbox.Items.Add(new Label() { Content = "Building Selection", Foreground = System.Windows.Media.Brushes.Black });
                listbox.Items.Add(new Label() { Content = "Level Selection", Foreground = System.Windows.Media.Brushes.Black });
                listbox.Items.Add(new Label() { Content = "Box Settings", Foreground = System.Windows.Media.Brushes.Black });
                listbox.Items.Add(new Label() { Content = "Summary", Foreground = System.Windows.Media.Brushes.Black });
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the copy on the window's UI thread and blocks the caller until it
        /// is done, so ValuesChanged can be raised from any thread. CancelName is reset to "Cancel"
        /// on every call.
        /// </summary>
        private void ValuesChanged(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)(() =>
            {
                Context.NextEnabled = PWindow.NextEnabled;
                Context.PrevEnabled = PWindow.PrevEnabled;
                Context.ExportEnabled = PWindow.ExportEnabled;
                Context.CancelEnabled = PWindow.CancelEnabled;
                Context.CancelName = "Cancel";
                Context.Title = PWindow.Title;
            }));
        }

        /// <summary>
        /// Picks the two service endpoints from a fixed table keyed by environment name. Matching
        /// is exact and case-sensitive, and any other value, including null, falls to default,
        /// which sets the same pair as "prod". Unlike SetBindingConfiguration, this does not pass
        /// the endpoint on to PWindow.
        /// </summary>
        public void SetEnvironmentEndpoints(string environment)
        {

            switch(environment)
            {
                case "dev":
                    Options.BimServiceEndpoint = "http://bim-dev.example/bimserver/service/CAD.aspx";
                    Options.BoxServiceEndpoint = "https://field-dev.example/build/trunkdev/public/service/EntryPoints/BoxCAD/BoxCADService.aspx";
                    break;

                case "prod":
                    Options.BimServiceEndpoint = "https://bim.vendor.example/servicebuild/CAD.aspx";
                    Options.BoxServiceEndpoint = "https://field.vendor.example/service/EntryPoints/BoxCAD/BoxCADService.aspx";
                    break;
                case "peek":
                    Options.BimServiceEndpoint = "http://bim-dev.example/bimserver/servicestage/CAD.aspx";
                    Options.BoxServiceEndpoint = "https://field-dev.example/build/peek/public/service/EntryPoints/BoxCAD/BoxCADService.aspx";
                    break;
                default:
                    Options.BimServiceEndpoint = "https://bim.vendor.example/servicebuild/CAD.aspx";
                    Options.BoxServiceEndpoint = "https://field.vendor.example/service/EntryPoints/BoxCAD/BoxCADService.aspx";
                    break;
            }
        }

        /// <summary>
        /// Does not move the highlight itself; CommitComplete does that once PWindow reports the
        /// commit.
        /// </summary>
        void NextClick(object sender, RoutedEventArgs e)
        {
            PWindow.Commit();
        }

        /// <summary>
        /// The selected label gets white text on dark blue, a label whose page has SkipPage true
        /// gets dark gray text, and the rest get black. Example: with MenuSelectedIndex 1 and page
        /// 2 skipped, label 0 is black, label 1 is white on blue and label 2 is dark gray.
        /// PWindow.Pages needs at least as many entries as the list.
        /// </summary>
        void UpdateColors()
        {
            for (int i = 0; i < listbox.Items.Count; i++)
            {
                (listbox.Items[i] as Label).Foreground = new SolidColorBrush(Context.MenuSelectedIndex == i ? Colors.White :
                PWindow.Pages[i].SkipPage ? Colors.DarkGray : Colors.Black);
                (listbox.Items[i] as Label).Background = new SolidColorBrush(Context.MenuSelectedIndex == i ? System.Windows.Media.Color.FromRgb(8, 36, 107) : Colors.Transparent);
            }
        }

        /// <summary>
        /// Syncs the highlight to whatever index PWindow ended on after the commit.
        /// </summary>
        private void CommitComplete(object sender, EventArgs e)
        {
            Context.MenuSelectedIndex = PWindow.SelectedIndex;
            UpdateColors();
        }

        void PrevClick(object sender, RoutedEventArgs e)
        {
            PWindow.PreviousPage();
            Context.MenuSelectedIndex = PWindow.SelectedIndex;
            UpdateColors();
        }

        /// <summary>
        /// Hides rather than closes, so OnClosing does not run and Publish stays true.
        /// </summary>
        async void ExportClick(object sender, RoutedEventArgs e)
        {
            Options.Publish = true;
            Hide();
        }

        /// <summary>
        /// Needs Options.plugin to have been set through SetPlugin before this handler fires.
        /// </summary>
        private void OnLoad(object sender, EventArgs e)
        {
            Options.plugin.TheExport(Options, result);
            Hide();
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
        }

        private void timer_Tick(object sender, EventArgs e)
        {
        }

        private void CalculateMyOperation(List<int> values)
        {
            foreach (int i in values)
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        void CancelClick(object sender, RoutedEventArgs e)
        {
            Options.Publish = false;
            Close();
        }

        /// <summary>
        /// Every close, including the title-bar button, clears Publish, so only the hide in
        /// ExportClick leaves it true.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            Options.Publish = false;
            base.OnClosing(e);
        }

        internal void SetDocument(Document document)
        {
            Options.Document = document;
        }

        internal void SetPlugin(Export plug)
        {
            Options.plugin = plug;
        }

        internal void SetSharedOrigin(Calbedex.Shared.Geometry3D.Double3 origin)
        {
            Options.SharedOrigin = origin;
        }

        /// <summary>
        /// Besides storing both endpoints in Options, this also passes the BIM endpoint to PWindow.
        /// </summary>
        internal void SetBindingConfiguration(string bimEndpoint, string boxEndpoint)
        {
            Options.BimServiceEndpoint = bimEndpoint;
            Options.BoxServiceEndpoint = boxEndpoint;
            PWindow.SetBindingConfiguration(bimEndpoint);
        }
    }
}
