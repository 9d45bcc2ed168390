using SlimDX;
using VConfig.Graphics3D;
using VConfig.Data;
using VConfigData.Render;
using VConfig.Graphics3D.Scene;
using VConfigData.Graphics3D;
using VConfigData.DXUtils;

namespace VConfigData.FileFormats
{
    partial class DC3File
    {
        
		
    }
}
