// Stand-in for Microsoft.Toolkit.Wpf.UI.Controls.WebView and its WinRT interop types: a WPF element without a browser engine;
// navigation completes unsuccessfully and scripts give back nothing.
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;

namespace Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT
{
    public enum WebErrorStatus { CannotConnect = 14 }

    public class WebViewControlProcess
    {
        static uint nextId = 1;
        public uint ProcessId { get; } = nextId++;

        public void Terminate()
        {
        }
    }

    public class WebViewControlNavigationCompletedEventArgs : EventArgs
    {
        internal WebViewControlNavigationCompletedEventArgs(bool isSuccess, WebErrorStatus status)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = status;
        }

        public bool IsSuccess { get; }
        public WebErrorStatus WebErrorStatus { get; }
    }

    public class WebViewControlScriptNotifyEventArgs : EventArgs
    {
        public string Value { get; }
    }

    public class WebViewControlDOMContentLoadedEventArgs : EventArgs
    {
    }
}

namespace Microsoft.Toolkit.Wpf.UI.Controls
{
    public class WebView : FrameworkElement
    {
        public WebView(WebViewControlProcess process)
        {
            Process = process;
        }

        public WebViewControlProcess Process { get; }
        public bool IsIndexedDBEnabled { get; set; }
        public bool IsJavaScriptEnabled { get; set; }
        public bool IsScriptNotifyAllowed { get; set; }

        public event EventHandler<WebViewControlNavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<WebViewControlScriptNotifyEventArgs> ScriptNotify;
        public event EventHandler<WebViewControlDOMContentLoadedEventArgs> DOMContentLoaded;

        public void AddInitializeScript(string script)
        {
        }

        public void Navigate(Uri source)
        {
            NavigationCompleted?.Invoke(this, new WebViewControlNavigationCompletedEventArgs(false, WebErrorStatus.CannotConnect));
        }

        public Task<string> InvokeScriptAsync(string scriptName, params string[] arguments) => Task.FromResult<string>(null);

        public void Close()
        {
        }
    }
}
