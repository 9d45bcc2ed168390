/*
 * Turns image files with the listed extensions into new image items. The file must exist; a new
 * instance is created from the owning item class and imported with setvars true, so its size and
 * name come from the image.
 */
using System.IO;
using System.Windows.Forms;

using VConfig.Data;
using VConfigData.Gui;

namespace VConfigData.Importers
{
    public class ImageSceneImporter : SceneFileImporter
    {
        ItemClassImageImport item_class;
        public ImageSceneImporter(ItemClassImageImport baseitemclass)
            : base()
        {
            item_class = baseitemclass;
            Extensions.Add("jpg");
            Extensions.Add("jpeg");
            Extensions.Add("png");
            Extensions.Add("gif");
            Extensions.Add("tga");
            Extensions.Add("dds");
            Extensions.Add("mpng");
            Extensions.Add("tif");
            Extensions.Add("tiff");
            Description = "Images";
        }
        public override ClassInstance Import(string filename)
        {
            if (!File.Exists(filename))
            {
                // A missing file produces no item instead of an error.
                return null;
            }
            var instance = item_class.CreateInstance() as ClassInstanceImage;
            instance.Import(filename, true);
            return instance;
        }
    }
}
