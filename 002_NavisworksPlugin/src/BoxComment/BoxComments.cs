/*
 * Connects a signed-in user to a web-based comments UI hosted in embedded WebView controls, and
 * keeps track of the helper processes those views start. BoxComments.OpenBoxComments logs the user
 * in, builds a BoxCommentShared for the returned environment, and opens a project chooser dialog.
 * BoxCommentShared keeps endpoints, auth and project ids in static fields, so every instance sees
 * the values set last. It also lazily creates two cached BoxCommentWebView instances that share
 * one WebViewControlProcess. Each view becomes Ready only after its first navigation succeeds and
 * the page sends "NavigationInit"; callers block on its ManualResetEvent until then. A JSON file
 * in the temp folder maps each view's process id to the current process id, so stale view
 * processes can be found and killed later.
 */
using Autodesk.Navisworks.Api;
using CalbedexID.ClientLib;
using CalbedexID.ClientLib.UserService;
using static NavisworksPlugin.Export;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using Microsoft.Toolkit.Wpf.UI.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NavisworksPlugin.Box;
using NavisworksPlugin.Forms;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using MessageBox = System.Windows.Forms.MessageBox;

namespace NavisworksPlugin.BoxComment
{
    public class BoxComments
    {
        /// <summary>
        /// Both icons are loaded from embedded resources on first access and cached for later
        /// calls.
        /// </summary>
        private static System.Windows.Media.ImageSource _CommentIcon;
        private static System.Windows.Media.ImageSource _CommentLargeIcon;
        public static System.Windows.Media.ImageSource CommentLargeIcon
        {
            get
            {
                if (_CommentLargeIcon == null)
                {
                    _CommentLargeIcon = Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.chat_32x32.png");
                }
                return _CommentLargeIcon;
            }
        }
        public static System.Windows.Media.ImageSource CommentIcon
        {
            get
            {
                if (_CommentIcon == null)
                {
                    _CommentIcon = Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.chat_16x16.png");
                }
                return _CommentIcon;
            }
        }

        /// <summary>
        /// Replaced on every OpenBoxComments call; its constructor overwrites the static endpoint
        /// fields shared by all instances.
        /// </summary>
        public static BoxCommentShared BoxCommentShared;
        private static FormBoxComments _Form;

        private static string environment;

        /// <summary>
        /// Stops quietly when the login call returns null. Otherwise it prepares the shared state
        /// and shows the project chooser as a centered modal dialog, so this call blocks until that
        /// dialog closes.
        /// </summary>
        public static void OpenBoxComments()
        {
            var userLoginFunc = Export.EnvToUserServiceEndpoint();
            var login_Info = CalbedexID.ClientLib.UserLogin.LoginUser("https://id.example/service.aspx", userLoginFunc, Process.GetCurrentProcess().MainWindowHandle);
            if (login_Info == null)
            {
                return;
            }
            environment = login_Info.Environment;
            var endpoints = new EndPoints(environment);

            BoxCommentShared = new BoxCommentShared(environment)
            {
                Auth = login_Info.Auth
            };

            // Looks up the user behind the auth token; the user's Guid is passed to the box
            // service on the next calls.
            var response = new BackendServiceClient(endpoints.UserServiceEndpoint).GetUserFromAuth(login_Info.Auth);


            // A project id of 0 is used here because no project has been chosen yet.
            var boxService = new BoxService(login_Info.Auth, 0, endpoints.BoxServiceEndpoint);

            var settings = boxService.GetBoxCommentInitialProjects(response.User.Guid);
            var projectWindow = new FormBoxCommentProjectChooser(BoxCommentShared, BoxCommentShared.ProjectID);
            ModalWindowHelper.Instance.ShowDialogCentered(projectWindow);

        }
    }

    /// <summary>
    /// Shared state and service factories for the comment web views. Most fields are static, so the
    /// instance mainly groups the accessors.
    /// </summary>
    public class BoxCommentShared
    {
        /// <summary>
        /// Milliseconds (10 seconds) to wait for a view to reach Ready or Error before treating it
        /// as timed out.
        /// </summary>
        internal static int WebViewTimeout = 10000;


        /// <summary>
        /// Names of JavaScript objects the page exposes on window; SendCommand calls them as
        /// window.&lt;name&gt;.&lt;command&gt;(args).
        /// </summary>
        internal static string WebAll_Method = "boxComments";
        internal static string WebShow_Method = "boxCommentShow";
        internal static string WebAdd_Method = "boxCommentAdd";
        internal static string WebProject_Method = "boxCommentProjectChooser";
        internal static string WebLoader_Method = "boxCommentLoader";
        internal static string WebNavigate_Method = "boxCommentNavigate";
        internal static string WebAuth_Method = "embeddedAuthentication";


        /// <summary>
        /// Static, so the Auth property reads and writes one value for all instances.
        /// </summary>
        private static string _Auth;
        public static int? ProjectID;
        public static int? SiteRightsID;
        public static int? SiteID;
        private static string _AngularClient;
        private static string _AngularPath;
        private static string _BIMServiceEndpoint;
        private static string _UserServiceEndpoint;
        private static string _BoxServiceEndpoint;

        internal static readonly Process RevitProcess = System.Diagnostics.Process.GetCurrentProcess();

        public string Auth
        {
            get => _Auth;
            set => _Auth = value;
        }

        /// <summary>
        /// One WebView helper process is shared by every view created through Process until
        /// CloseWebViews terminates it and clears this field.
        /// </summary>
        private static WebViewControlProcess _CachedProcess = null;

        /// <summary>
        /// Write-only: copies the chosen project, site-rights and site ids into the static fields
        /// used by GetBoxService and error reports.
        /// </summary>
        public BoxCommentProjectSetting Settings
        {
            set
            {
                ProjectID = value.ProjectID;
                SiteRightsID = value.SiteRightID;
                SiteID = value.SiteID;
            }
        }

        public WebViewControlProcess Process
        {
            get
            {
                if (_CachedProcess == null)
                {
                    _CachedProcess = new WebViewControlProcess();
                }
                return _CachedProcess;
            }
        }

        public NavisworksClient GetCADClient()
        {
            return new NavisworksClient(this.Auth, _BIMServiceEndpoint);
        }

        public BackendServiceClient GetUserService()
        {
            return new BackendServiceClient(_UserServiceEndpoint);
        }

        /// <summary>
        /// With no project chosen, the service is created with project id 0.
        /// </summary>
        public BoxService GetBoxService()
        {
            if (BoxCommentShared.ProjectID == null)
            {
                return new BoxService(this.Auth, 0, _BoxServiceEndpoint);
            }
            return new BoxService(this.Auth, (int)BoxCommentShared.ProjectID, _BoxServiceEndpoint);
        }

        /// <summary>
        /// Resolves all endpoints for the environment once and stores them in static fields that
        /// later factory calls read.
        /// </summary>
        public BoxCommentShared(string environment)
        {
            EndPoints endpoints = new EndPoints(environment);
            _BIMServiceEndpoint = endpoints.BIMServiceEndpoint;
            _AngularClient = endpoints.FieldAngularClient;
            _UserServiceEndpoint = endpoints.UserServiceEndpoint;
            _BoxServiceEndpoint = endpoints.BoxServiceEndpoint;
            _AngularPath = "external-revit";
        }

        private static BoxCommentWebView _BoxCommentWebGeneric;
        private static BoxCommentWebView _BoxCommentWebAll;

        internal string GetDefaultUrl()
        {
            return _AngularClient + _AngularPath + "/" + WebLoader_Method + "/";
        }

        /// <summary>
        /// Builds a log entry and sends it to the box service. It shows a message box only when
        /// showMessage is true, using the default text unless aditionalUserMsg is non-empty.
        /// </summary>
        internal void HandleError(string customMessage, bool showMessage, string aditionalUserMsg = "", Exception e = null, bool isCritical = true)
        {
            string userMessage = "";
            if (showMessage)
            {
                userMessage = (string.IsNullOrEmpty(aditionalUserMsg) ? "An error occured." : aditionalUserMsg) + "\nPlease reload the Calbedex Add-in and try again.";
                System.Windows.MessageBox.Show(userMessage);
            }
            BoxCADErrorLogEntry logEntry = new BoxCADErrorLogEntry
            {
                ProjectID = ProjectID,
                SiteRightsID = SiteRightsID,
                CustomMessage = customMessage,
                UserMessage = userMessage,
                Plugin = "Revit",
                PluginVersion = "1.2.1"
            };
            // Without an exception, the custom message also serves as the exception message.
            if (e != null)
            {
                logEntry.ExceptionMessage = e.Message;
                logEntry.ExceptionType = e.GetType().ToString();
                logEntry.StackTrace = e.StackTrace;
            }
            else
            {
                logEntry.ExceptionMessage = customMessage;
            }
            // When there is no exception, or it has no stack trace, the current call stack is
            // captured with file info so the report always carries one.
            if (logEntry.StackTrace == null)
            {
                StackTrace stackTrace = new StackTrace(true);
                logEntry.StackTrace = stackTrace.ToString();
            }
            logEntry.IsCritical = isCritical;
            GetBoxService().BoxCADErrorReport(logEntry);
        }

        /// <summary>
        /// Returns a usable view, creating one when none exists or the current one is in Error. It
        /// waits up to WebViewTimeout for a view still initializing; a null view or event makes the
        /// ?? true branch create a fresh view.
        /// </summary>
        internal BoxCommentWebView BoxCommentWebGeneric
        {
            get
            {
                if (_BoxCommentWebGeneric?.Mre?.WaitOne(WebViewTimeout) ?? true)
                {
                    // Eighe the webview doesnt exist or theres an error
                    if (_BoxCommentWebGeneric == null || _BoxCommentWebGeneric?.State == BoxCommentWebView.WebViewState.Error)
                    {
                        _BoxCommentWebGeneric?.Close();
                        _BoxCommentWebGeneric = new BoxCommentWebView(GetDefaultUrl(), Process, this);
                    }
                    return _BoxCommentWebGeneric;
                }
                else
                { 
                    // After a timeout the view is forced into Error, which signals its event. The
                    // recursive property read then passes the wait immediately, closes this view
                    // and builds a replacement.
                    _BoxCommentWebGeneric.SetError();

                    return BoxCommentWebGeneric;
                }
            }
        }

        /// <summary>
        /// Same wait-or-recreate logic as BoxCommentWebGeneric, for a second independent view.
        /// </summary>
        internal BoxCommentWebView BoxCommentWebAll
        {
            get
            {
                if (_BoxCommentWebAll?.Mre?.WaitOne(WebViewTimeout) ?? true)
                {
                    // Eighe the webview doesnt exist or theres an error
                    if (_BoxCommentWebAll == null || _BoxCommentWebAll?.State == BoxCommentWebView.WebViewState.Error)
                    {
                        _BoxCommentWebAll?.Close();
                        _BoxCommentWebAll = new BoxCommentWebView(GetDefaultUrl(), Process, this);
                    }
                    return _BoxCommentWebAll;
                }
                else
                {
                    _BoxCommentWebAll.SetError();

                    return BoxCommentWebAll;
                }
            }
        }
        /// <summary>
        /// Each step is wrapped separately so one failure does not stop the rest. File entries are
        /// removed first, then the views close, then the shared process ends. Nulling the fields
        /// makes the next property read build new views on a new process.
        /// </summary>
        internal void CloseWebViews()
        {
            try
            {
                TerminateSingleWebViewProcess(_BoxCommentWebGeneric?.ProcessID);
            }
            catch { }
            try
            {
                TerminateSingleWebViewProcess(_BoxCommentWebAll?.ProcessID);
            }
            catch { }
            _BoxCommentWebGeneric?.Close();
            _BoxCommentWebAll?.Close();
            try
            {
                _CachedProcess?.Terminate();
            }
            catch { }
            _CachedProcess = null;

            _BoxCommentWebAll = null;
            _BoxCommentWebGeneric = null;
        }

        /// <summary>
        /// Records the pair webViewPID to current process id in the temp JSON file. The entry is
        /// skipped only when an identical pair exists. With {"100": 7}, calling with 100 from
        /// process 8 overwrites the value to 8, and calling from process 7 leaves the file as it
        /// is.
        /// </summary>
        internal void AddProcessID(uint webViewPID)
        {
            string path = Path.GetTempPath() + "calbedexCommentsProcess.log";
            JObject fileContent = new JObject();
            if (File.Exists(path))
            {
                byte[] data = File.ReadAllBytes(path);
                fileContent = JObject.Parse(Encoding.UTF8.GetString(data));
            }
            bool shouldRecord = true;
            foreach (var item in fileContent)
            {
                shouldRecord = shouldRecord && (uint.Parse(item.Key) != webViewPID || int.Parse(item.Value.ToString()) != RevitProcess.Id);
            }
            if (shouldRecord)
            {
                fileContent[webViewPID.ToString()] = RevitProcess.Id;
            }


            byte[] fileData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(fileContent));
            File.WriteAllBytes(path, fileData);
        }
        /// <summary>
        /// Only rewrites the temp file without the entry whose key and value match this view and
        /// the current process; it does not end any process itself. A null id returns before the
        /// file is touched.
        /// </summary>
        internal void TerminateSingleWebViewProcess(uint? webViewPID)
        {

            if (webViewPID == null) return;

            string path = Path.GetTempPath() + "calbedexCommentsProcess.log";
            JObject fileContent = new JObject();
            if (File.Exists(path))
            {
                byte[] data = File.ReadAllBytes(path);
                fileContent = JObject.Parse(Encoding.UTF8.GetString(data));
            }

            JObject newContent = new JObject();
            foreach (var item in fileContent)
            {
                if (!(uint.Parse(item.Key) == webViewPID && int.Parse(item.Value.ToString()) == RevitProcess.Id))
                {
                    newContent[item.Key] = item.Value;
                }
            }
            byte[] fileData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(newContent));
            File.WriteAllBytes(path, fileData);
        }

        /// <summary>
        /// Static, so it can run before any instance exists. For each recorded pair, the entry is
        /// kept when the recorded host process still runs and its lowercased name passes the name
        /// check. Otherwise the view process is checked the same way, and if neither check keeps
        /// the entry, a kill is attempted. Only kept entries are written back.
        /// </summary>
        internal static void TerminateAllWildWebViewProcesses()
        {
            // Clean some gliches
            string path = Path.GetTempPath() + "calbedexCommentsProcess.log";
            if (File.Exists(path))
            {
                byte[] data = File.ReadAllBytes(path);
                JObject fileContent = JObject.Parse(Encoding.UTF8.GetString(data));
                JObject newConfig = new JObject();
                foreach (var item in fileContent)
                {
                    int viewPID = Convert.ToInt32(uint.Parse(item.Key));
                    int revitPID = int.Parse(item.Value.ToString());
                    Process proccess = null;
                    try
                    {
                        proccess = System.Diagnostics.Process.GetProcessById(revitPID);
                        if (proccess != null && proccess.ProcessName.ToLower().Contains("revit"))
                        {
                            newConfig[item.Key] = item.Value;
                            continue;
                        }
                    }
                    catch (ArgumentException) { }

                    Process webView = null;
                    try
                    {
                        webView = System.Diagnostics.Process.GetProcessById(viewPID);
                        if (webView != null && webView.ProcessName.ToLower().Contains("WWAHost"))
                        {
                            newConfig[item.Key] = item.Value;
                            continue;
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                    try
                    {
                        webView.Kill();
                    }
                    catch (Exception) { }
                }

                byte[] fileData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(newConfig));
                File.WriteAllBytes(path, fileData);
            }
        }
    }
    /// <summary>
    /// Flags describing why a comments window closed, whether a reload is needed and whether the
    /// project changed.
    /// </summary>
    internal class BoxCommentClosedArgs : System.EventArgs
    {
        public bool ReloadRequired;
        public bool ProjectChanged;
    }


    /// <summary>
    /// Wraps one WebView and tracks its readiness. The state moves from Initializing to Ready, or
    /// to Error on failure, and Mre is signaled in both end states.
    /// </summary>
    public class BoxCommentWebView
    {
        private readonly string _Url;
        internal enum WebViewState
        {
            Undefined,
            Initializing,
            Ready,
            Error
        }
        private bool _InitCompleted = false;
        /// <summary>
        /// Both flags must be true before the view becomes Ready. They can be set in either order:
        /// one by the first successful navigation, the other by the page's "NavigationInit"
        /// message.
        /// </summary>
        private bool _NavigationSetupCompleted = false;

        private WebView _WebView;
        internal WebView View => _WebView;
        /// <summary>
        /// Set once the control has loaded; it is the key recorded in the temp process file.
        /// </summary>
        internal uint? ProcessID;

        /// <summary>
        /// When true, errors from this view may show a message box to the user; otherwise they are
        /// only logged.
        /// </summary>
        internal bool Displaying = false;

        internal WebViewState State = WebViewState.Initializing;

        internal event EventHandler<WebViewState> StateChangeEvent;
        internal event EventHandler<CommandHandle> CommandReceived;


        /// <summary>
        /// Created signaled but reset in the constructor, so waiters block until SetError or
        /// SendReadyIfNeeded signals it.
        /// </summary>
        internal ManualResetEvent Mre = new ManualResetEvent(true);
        private readonly BoxCommentShared _BoxCommentShared;


        /// <summary>
        /// The steps run in order: reset state, create the control on the shared process, configure
        /// it, then attach handlers. Navigation starts later, when the control raises Loaded.
        /// </summary>
        public BoxCommentWebView(string url, WebViewControlProcess process, BoxCommentShared boxCommentShared)
        {
            _BoxCommentShared = boxCommentShared;
            Mre.Reset();
            _Url = url;
            InitializeComponent();
            CreateWebView(process);
            InitializeWebView();
            HookUpOnWebView();
        }



        /// <summary>
        /// At construction no handler can be subscribed yet, so the state event here reaches no
        /// one.
        /// </summary>
        private void InitializeComponent()
        {
            _InitCompleted = false;
            _NavigationSetupCompleted = false;
            State = WebViewState.Initializing;
            StateChangeEvent?.Invoke(this, State);
        }




        private void CreateWebView(WebViewControlProcess process)
        {
            _WebView = new WebView(process);

        }

        /// <summary>
        /// Initializes the webview settings
        /// </summary>
        private void InitializeWebView()
        {

            _WebView.BeginInit();

            _WebView.IsIndexedDBEnabled = false;
            _WebView.IsJavaScriptEnabled = true;

            _WebView.IsScriptNotifyAllowed = true;
            // Sets window.plugin on each page before its scripts run; WebView_OnDOMContentLoaded
            // checks this marker.
            _WebView.AddInitializeScript("eval(window['plugin'] = true)");
            _WebView.EndInit();
        }
        /// <summary>
        /// Attach the correct event handlers so we can toki with js
        /// </summary>
        private void HookUpOnWebView()
        {
            _WebView.Loaded += WebView_OnLoaded;
            _WebView.ScriptNotify += WebView_OnScriptNotify;
            _WebView.DOMContentLoaded += WebView_OnDOMContentLoaded;
        }


        /// <summary>
        /// Only checked once the view is Ready. If the loaded page lacks the plugin marker, the
        /// view is put into Error.
        /// </summary>
        private async void WebView_OnDOMContentLoaded(object sender, WebViewControlDOMContentLoadedEventArgs args)
        {
            if (State == WebViewState.Ready)
            {
                var res = await _WebView.InvokeScriptAsync("eval", new string[] { "window.plugin ? 'true' : 'false';" });

                if (res == "false")
                {
                    SetError();
                }
            }
        }

        /// <summary>
        /// Runs once, since it unsubscribes itself. It records the process id in the temp file,
        /// then starts navigation; NavigationCompleted is attached here so it only covers this
        /// first navigation.
        /// </summary>
        private void WebView_OnLoaded(object sender, RoutedEventArgs e)
        {
            _WebView.Loaded -= WebView_OnLoaded;
            this._WebView.NavigationCompleted += WebView_OnNavigationCompleted;

            ProcessID = _WebView.Process.ProcessId;
            _BoxCommentShared.AddProcessID((uint)ProcessID);
            _WebView.BringIntoView();
            Uri uri = new Uri(_Url);
            _WebView.Navigate(uri);
        }



        /// <summary>
        /// Also detaches itself, so later navigations inside the page do not change the init flags.
        /// </summary>
        private void WebView_OnNavigationCompleted(object sender, WebViewControlNavigationCompletedEventArgs e)
        {
            _WebView.NavigationCompleted -= WebView_OnNavigationCompleted;
            if (e.IsSuccess)
            {
                _InitCompleted = true;
                SendReadyIfNeeded();
            }
            else
            {
                _InitCompleted = false;
                SetError();
                string errorText = $"Initial navigation failed with error: {e.WebErrorStatus.ToString()}";
                _BoxCommentShared.HandleError(errorText, this.Displaying);
            }
        }

        /// <summary>
        /// Called from both completion paths; only the second one to arrive moves the view to Ready
        /// and releases waiters.
        /// </summary>
        private void SendReadyIfNeeded()
        {
            if (_InitCompleted && _NavigationSetupCompleted)
            {
                State = WebViewState.Ready;
                Mre.Set();
                StateChangeEvent?.Invoke(this, State);
            }
        }

        /// <summary>
        /// Logs a non-critical report without a popup. It then signals Mre so blocked callers stop
        /// waiting and see the Error state.
        /// </summary>
        public void SetError()
        {
            _BoxCommentShared.HandleError("The webview state has changed to error", false, "", null, false);
            State = WebViewState.Error;
            Mre.Set();
            StateChangeEvent?.Invoke(this, State);
        }

        public void NavigateToComponent(string component, JObject args)
        {
            NavigateToComponent(component, args, true);
        }
        /// <summary>
        /// Sends {"Component": component, "args": args} to window.boxCommentNavigate.navigate, but
        /// only after the view is Ready or Error. A timeout marks the view failed instead.
        /// </summary>
        private void NavigateToComponent(string component, JObject args, bool showUserError)
        {
            JObject commandArgs = new JObject()
            {
                ["Component"] = component,
                ["args"] = args
            };
            if (Mre.WaitOne(BoxCommentShared.WebViewTimeout))
            {
                SendCommand(BoxCommentShared.WebNavigate_Method, "navigate", commandArgs, showUserError);
            }
            else
            {
                SetError();
                string errorText = $"Timeout: Couldnt navigate with args: {JsonConvert.SerializeObject(commandArgs)}";
                _BoxCommentShared.HandleError(errorText, this.Displaying && showUserError);
            }
        }

        /// <summary>
        /// Waits like NavigateToComponent; on timeout the serialized arguments are put into the
        /// logged error text.
        /// </summary>
        public void SendCustomCommand(string method, string command, JObject arguments = null)
        {
            string argText = "";
            if (Mre.WaitOne(BoxCommentShared.WebViewTimeout))
            {
                SendCommand(method, command, arguments);
            }
            else
            {
                SetError();
                if (arguments != null)
                {
                    argText = JsonConvert.SerializeObject(arguments);
                }
                string errorText = $"Timeout: Couldnt send the command: {command} To the method: {method} with args: {argText}";
                _BoxCommentShared.HandleError(errorText, this.Displaying);
            }
        }

        /// <summary>
        /// async void, so callers never await the result or see exceptions. Failures are caught
        /// here, mark the view failed and are logged. For example, method "boxCommentNavigate" with
        /// command "navigate" evaluates window.boxCommentNavigate.navigate({...}).
        /// </summary>
        private async void SendCommand(string method, string command, JObject arguments = null, bool showUserError = true)
        {
            string args = "";
            if (arguments != null)
            {
                args = JsonConvert.SerializeObject(arguments);
            }

            try
            {
                var res = await _WebView.InvokeScriptAsync("eval", new string[] { $"window.{method}.{command}({args})" });
            }
            catch (Exception e)
            {
                SetError();
                // Arguments sent to the authentication method carry the auth token, so they are
                // replaced with "<hidden>" in the log.
                string loggedArgs = method == BoxCommentShared.WebAuth_Method ? "<hidden>" : args;
                string errorText = $"Invoke script failed, method: {method}, command: {command}, args: {loggedArgs}";
                _BoxCommentShared.HandleError(errorText, showUserError && this.Displaying, "", e);
            }
        }





        /// <summary>
        /// Handles js messages
        /// </summary>
        private void WebView_OnScriptNotify(object sender, WebViewControlScriptNotifyEventArgs e)
        {
            // The page posts a JSON string with a "command" name and, for custom commands, an
            // "args" value. Names not matched below are forwarded to CommandReceived subscribers.
            dynamic payload = JsonConvert.DeserializeObject(e.Value);
            string command = payload.command.Value;

            switch (command)
            {
                case "NavigationInit":
                    Handle_NavigationInit();
                    break;
                case "Authentication":
                    Handle_Authentication();
                    break;
                case "InitFailed":
                    Handle_InitFailed();
                    break;
                case "LoginNavigate":
                    Handle_LoginNavigate();
                    break;
                case "AuthorizationFailed":
                    Handle_AuthorizationFailed();
                    break;
                case "InitializationFailed":
                    Handle_InitializationFailed();
                    break;
                default:
                    Handle_CustomCommand(command, payload.args);
                    break;
            }

        }

        private void Handle_NavigationInit()
        {
            _NavigationSetupCompleted = true;
            SendReadyIfNeeded();
        }
        private void Handle_InitFailed()
        {
            SetError();
        }
        /// <summary>
        /// Answers the page's request by passing the shared auth token to its login function.
        /// </summary>
        private void Handle_Authentication()
        {
            SendCommand(BoxCommentShared.WebAuth_Method, "login", new JObject() { ["Auth"] = this._BoxCommentShared.Auth } );
        }
        private void Handle_LoginNavigate()
        {
            SetError();
        }
        /// <summary>
        /// Clears the static project id as well, so later box services are created with project 0.
        /// </summary>
        private void Handle_InitializationFailed()
        {
            SetError();
            BoxCommentShared.ProjectID = null;
        }
        private void Handle_AuthorizationFailed()
        {
            SetError();
            BoxCommentShared.ProjectID = null;
        }
        private void Handle_CustomCommand(string command, dynamic args)
        {
            CommandHandle handle = new CommandHandle
            {
                Command = command,
                Arguments = args
            };
            CommandReceived?.Invoke(this, handle);
        }

        /// <summary>
        /// Does not close the control; when it is Ready, it sends it back to the loader component,
        /// without a user-facing error, so it can be reused.
        /// </summary>
        public void Dispose()
        {
            if (State == WebViewState.Ready)
            {
                NavigateToComponent(BoxCommentShared.WebLoader_Method, new JObject(), false);
            }
        }

        /// <summary>
        /// Detaches all four handlers before closing the control, so no callback reaches this
        /// object afterwards.
        /// </summary>
        public void Close()
        {
            if (_WebView != null)
            {
                _WebView.ScriptNotify -= WebView_OnScriptNotify;
                _WebView.Loaded -= WebView_OnLoaded;
                _WebView.NavigationCompleted -= WebView_OnNavigationCompleted;
                _WebView.DOMContentLoaded -= WebView_OnDOMContentLoaded;
                _WebView.Close();
            }
        }
    }

    /// <summary>
    /// A custom command from the page; Arguments holds the parsed JSON args as a dynamic value.
    /// </summary>
    public class CommandHandle
    {
        public string Command;
        public dynamic Arguments;
    }
}
