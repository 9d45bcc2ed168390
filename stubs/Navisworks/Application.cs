// Stand-in for Autodesk.Navisworks.Api.Application (the host program): the open document, version, progress and main window.
using System;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        public static Document ActiveDocument { get; set; } = new Document();
        public static ApplicationVersion Version { get; } = new ApplicationVersion();
        public static ApplicationGui Gui { get; } = new ApplicationGui();

        public static Progress BeginProgress(string title) => new Progress();

        public static void EndProgress()
        {
        }
    }

    public class ApplicationVersion
    {
        public string RuntimeProductName { get; set; } = "Navisworks Manage (stand-in)";
        public int RuntimeMajor { get; set; } = 17;
        public int Build { get; set; } = 1;
    }

    public class ApplicationGui
    {
        public MainWindowHandle MainWindow { get; } = new MainWindowHandle();
    }

    public class MainWindowHandle
    {
        public IntPtr Handle { get; set; } = IntPtr.Zero;
    }

    public class Progress
    {
        public string WorkingFileName { get; set; }
        public bool IsCanceled { get; set; }

        /// <summary>False once the user has cancelled.</summary>
        public bool Update(double fraction) => !IsCanceled;

        public void BeginSubOperation(double fraction, string name)
        {
        }

        public void EndSubOperation(bool succeeded)
        {
        }
    }
}
