// Stand-in for Microsoft.Toolkit.Wpf.UI.Controls.WebView and its WinRT interop types: a WPF element without a browser engine;
// navigation completes unsuccessfully and scripts give back nothing.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;

namespace Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT
{
    public enum WebErrorStatus { Unknown = 0, CannotConnect = 14 }

    public class WebViewControlProcess
    {
        static uint nextId = 1;
        public uint ProcessId { get; } = nextId++;
        public bool IsTerminated { get; private set; }

        public void Terminate() => IsTerminated = true;
    }

    public class WebViewControlNavigationCompletedEventArgs : EventArgs
    {
        internal WebViewControlNavigationCompletedEventArgs(Uri uri, bool isSuccess, WebErrorStatus status)
        {
            Uri = uri;
            IsSuccess = isSuccess;
            WebErrorStatus = status;
        }

        public Uri Uri { get; }
        public bool IsSuccess { get; }
        public WebErrorStatus WebErrorStatus { get; }
    }

    public class WebViewControlScriptNotifyEventArgs : EventArgs
    {
        public WebViewControlScriptNotifyEventArgs(Uri uri, string value)
        {
            Uri = uri;
            Value = value;
        }

        public Uri Uri { get; }
        public string Value { get; }
    }

    public class WebViewControlDOMContentLoadedEventArgs : EventArgs
    {
        public Uri Uri { get; set; }
    }
}

namespace Microsoft.Toolkit.Wpf.UI.Controls
{
    public class WebView : FrameworkElement
    {
        readonly List<string> initializeScripts = new List<string>();

        public WebView(WebViewControlProcess process)
        {
            Process = process;
        }

        public WebViewControlProcess Process { get; }
        public bool IsIndexedDBEnabled { get; set; }
        public bool IsJavaScriptEnabled { get; set; }
        public bool IsScriptNotifyAllowed { get; set; }
        public Uri Source { get; private set; }
        public bool IsClosed { get; private set; }

        public event EventHandler<WebViewControlNavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<WebViewControlScriptNotifyEventArgs> ScriptNotify;
        public event EventHandler<WebViewControlDOMContentLoadedEventArgs> DOMContentLoaded;

        public void AddInitializeScript(string script) => initializeScripts.Add(script);

        public void Navigate(Uri source)
        {
            Source = source;
            NavigationCompleted?.Invoke(this, new WebViewControlNavigationCompletedEventArgs(source, false, WebErrorStatus.CannotConnect));
        }

        public Task<string> InvokeScriptAsync(string scriptName, params string[] arguments) => Task.FromResult<string>(null);

        public void Close() => IsClosed = true;
    }
}
