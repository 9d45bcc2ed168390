using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NavisworksPlugin
{
    public static class Common
    {
        /// <summary>An image embedded in the assembly, by the end of its resource name ("Icons.chat_16x16.png"); null when missing.</summary>
        public static ImageSource GetEmbeddedImage(Assembly assembly, string name)
        {
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n == name || n.EndsWith("." + name));
            if (resource == null)
                return null;
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }

    /// <summary>Shows the plug-in's windows as dialogs centred on the Navisworks main window.</summary>
    public class ModalWindowHelper
    {
        public static ModalWindowHelper Instance { get; } = new ModalWindowHelper();

        public bool? ShowDialogCentered(Window window)
        {
            IntPtr owner = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;
            if (owner != IntPtr.Zero)
            {
                new WindowInteropHelper(window).Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            return window.ShowDialog();
        }
    }
}
