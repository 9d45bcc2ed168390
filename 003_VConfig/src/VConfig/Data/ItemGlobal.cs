namespace VConfig.Data
{
	/// <summary>
	/// A class of which each scene holds one instance (its globals); made by reflection with the (bool) constructor.
	/// </summary>
	public class ItemGlobal : ItemClass
	{
		public ItemGlobal() { }

		public ItemGlobal(bool AddToModel)
			: base(AddToModel)
		{
			Name = "NewGlobal";
		}
	}
}
