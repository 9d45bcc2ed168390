/*
 * Makes every format SceneGraphLoader reports importable as a 3D object. The extensions are stored
 * in lower case, and each import creates a scene-graph instance that takes its name from the file.
 */
using System;

using VConfig.Data;

namespace VConfigData.Importers
{
    public class SceneGraphSceneImporter : VConfigData.Gui.SceneFileImporter
    {
        ItemClassSceneGraphImport item_class;
        public SceneGraphSceneImporter(ItemClassSceneGraphImport baseitemclass)
            : base()
        {
            item_class = baseitemclass;
            Description = "3D Objects";
            foreach (string ext in VConfig.Graphics3D.SceneGraphLoader.SupportedFormats())
            {
                Extensions.Add(ext.ToLower());
            }
        }
        public override ClassInstance Import(string filename)
        {
            var instance = item_class.CreateInstance() as ClassInstanceSceneGraph;
            instance.Import(filename, true);
            return instance;
        }
    }
}
