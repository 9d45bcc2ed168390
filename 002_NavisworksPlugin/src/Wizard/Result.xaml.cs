/*
 * Shows a progress window that starts with a waiting message and an animation, then switches to
 * the outcome of an export. ExportResult maps the export status to a message, colours it red for
 * any status other than success, shows any extra detail in a message box and stops the animation.
 * SetStatusList appends status lines, and the window grows to make room for each one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.ComponentModel;
using System.IO.Compression;
using Newtonsoft.Json;

namespace NavisworksPlugin.Wizard {
    /// <summary>
    /// Interaction logic for result.xaml
    /// </summary>
    public partial class Result : Window {
        /// <summary>
        /// The view model is assigned before InitializeComponent so the controls bind to it as they
        /// are created; the waiting text is set on it before the text element exists.
        /// </summary>
        public Result() {
            Context = new ViewModel();
            this.DataContext = Context;

            Context.ResultText = "The file is being processed. Please wait.";
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        public ViewModel Context {
            get { return (ViewModel)DataContext; }
            set { DataContext = value; }
        }

        /// <summary>
        /// MessageBox.Show is modal, so the animation keeps running until the user closes the
        /// message box; ShowAnimation is cleared only afterwards.
        /// </summary>
        public void ExportResult(ExportResult res) {
            if (res.Status != ExportStatus.SUCCESS) {
                if (res.Status == ExportStatus.SOMEFAILED)
                    SetResult("Upload failed for some files", true);
                else if (res.Status == ExportStatus.CANCELED)
                    SetResult("Export was canceled", true);
                else
                    SetResult("Upload failed", true);
                if (!string.IsNullOrEmpty(res.Message))
                    MessageBox.Show(res.Message);
            } else {
                SetResult("Upload Succesful", false);
            }
            Context.ShowAnimation = false;
        }

        /// <summary>
        /// Only the error case changes the foreground; the non-error case keeps whatever colour the
        /// element already has.
        /// </summary>
        void SetResult(string text, bool error) {
            Context.ResultText = text;
            if (error) {
                resultText.Foreground = new SolidColorBrush(Colors.Red);
            }
        }

        /// <summary>
        /// Each line adds 30 to the window height, so five lines make the window 150 taller than
        /// its starting height.
        /// </summary>
        public void SetStatusList(string newStatus, bool error) {
            var NewStatusItem = new ViewModel.ErrorText();
            NewStatusItem.Text = newStatus;
            NewStatusItem.Error = error;
            Context.StatusList.Add(NewStatusItem);
            this.Height = this.Height + 30;
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        public class ViewModel : INotifyPropertyChanged {
            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged(string propertyName) {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            private ObservableCollection<ErrorText> _statusList = new ObservableCollection<ErrorText>();
            /// <summary>
            /// Replacing the collection raises a change even when the same instance is assigned;
            /// additions are reported by the collection itself.
            /// </summary>
            public ObservableCollection<ErrorText> StatusList {
                get { return _statusList; }
                set {
                    _statusList = value;
                    OnPropertyChanged("StatusList");
                }
            }

            /// <summary>
            /// Its setters raise PropertyChanged on every assignment, even when the value is
            /// unchanged.
            /// </summary>
            public class ErrorText : INotifyPropertyChanged {
                private string _text;
                private bool _error;
                private void OnPropertyChanged(string propertyName) {
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
                public event PropertyChangedEventHandler PropertyChanged;
                public string Text {
                    get { return _text; }
                    set {
                        _text = value;
                        OnPropertyChanged("Text");
                    }
                }
                public bool Error {
                    get { return _error; }
                    set {
                        _error = value;
                        OnPropertyChanged("Error");
                    }
                }
            }

            /// <summary>
            /// Starts true so the animation shows from the moment the window opens.
            /// </summary>
            private bool _showAnimation = true;
            public bool ShowAnimation {
                get { return _showAnimation; }
                set {
                    if (value != _showAnimation) {
                        _showAnimation = value;
                        OnPropertyChanged("ShowAnimation");
                    }
                }
            }

            string _resultText;
            public string ResultText {
                get { return _resultText; }
                set {
                    if (value != _resultText) {
                        _resultText = value;
                        OnPropertyChanged("ResultText");
                    }
                }
            }
        }
    }
}
