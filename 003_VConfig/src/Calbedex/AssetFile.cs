/*
 * Holds an asset file's full path and its asset-relative name, which AssetManager.GetFullName
 * derives on construction.
 */
using VConfig.Data;

namespace Calbedex
{
	public class AssetFile
	{
		public string full_path = "";
		public string asset_name = "";

		public AssetFile(string full_path)
		{
			this.full_path = full_path;
			asset_name = AssetManager.GetFullName(full_path);
		}
	}
}
