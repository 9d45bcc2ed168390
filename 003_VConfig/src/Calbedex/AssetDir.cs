/*
 * Holds a directory's full path; FillTreeviewNode attaches it as the Tag of directory nodes in the
 * asset tree.
 */
using VConfig.Data;

namespace Calbedex
{
	public class AssetDir
	{
		public string full_path = "";

		public AssetDir(string full_path)
		{
			this.full_path = full_path;
		}
	}
}
