/*
 * Declares ClassDir and SceneDir, each an empty class with only a parameterless constructor, and
 * SceneFile, which keeps the path passed to its constructor in a public field.
 */
using System.Drawing.Design;
using System.Windows.Forms.Design;

using System.IO.Compression;

using System.Windows.Forms;

using System.Xml.XPath;


using VConfigData.Render;

namespace VConfig.Data
{
    public class ClassDir
    {
        public ClassDir() { }
    }

    public class SceneDir
    {
        public SceneDir() { }
    }

    public class SceneFile
    {
        public string path;

        public SceneFile(string p)
        {
            path = p;
        }
    }

}
