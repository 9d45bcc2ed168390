// Stand-in for Autodesk.Navisworks.Api.Application (the host program): the open document, version, progress and main window.
using System;
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        static Progress current;

        public static Document ActiveDocument { get; set; } = new Document();
        public static ApplicationVersion Version { get; } = new ApplicationVersion();
        public static ApplicationGui Gui { get; } = new ApplicationGui();

        public static Progress BeginProgress(string title)
        {
            current = new Progress(title);
            return current;
        }

        public static void EndProgress()
        {
            if (current != null)
                current.Ended = true;
            current = null;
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
        readonly Stack<string> operations = new Stack<string>();

        public Progress(string title)
        {
            Title = title;
        }

        public string Title { get; }
        public string WorkingFileName { get; set; }
        public bool IsCanceled { get; set; }
        public bool Ended { get; internal set; }
        public double Fraction { get; private set; }
        public string Operation => operations.Count > 0 ? operations.Peek() : null;

        public bool Update(double fraction)
        {
            Fraction = fraction;
            return !IsCanceled;
        }

        public void BeginSubOperation(double fraction, string name)
        {
            operations.Push(name);
            Fraction = 0;
        }

        public void EndSubOperation(bool succeeded)
        {
            if (operations.Count > 0)
                operations.Pop();
        }
    }
}
