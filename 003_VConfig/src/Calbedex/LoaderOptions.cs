namespace Calbedex
{
	/// <summary>
	/// How assets are loaded: GenerateMeshes makes the GPU meshes of a loaded scene graph right away.
	/// </summary>
	public class LoaderOptions
	{
		private static LoaderOptions instance = new LoaderOptions();

		public static LoaderOptions Instance
		{
			get { return instance; }
		}

		public bool GenerateMeshes = true;
	}
}
