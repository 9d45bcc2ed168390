/*
 * Abstract base for utility plugins; every hook is an empty virtual, so a subclass overrides only
 * the menu setup or XML save and load it needs.
 */
namespace VConfig.Data
{
    public abstract class PluginUtility
    {
        public int version = 1;
        public virtual void AddToV3Interface(System.Windows.Forms.MainMenu menu)
        {
        }
        public virtual string PluginID
        {
            get { return this.GetType().Assembly.GetName().Name; }
        }
        public virtual void Save(System.Xml.XmlWriter writer)
        {
        }
        public virtual void Load(System.Xml.XmlNode node)
        {
        }

    }
}
