/*
 * Base user control whose virtual GetName returns a placeholder name and whose virtual Save does
 * nothing unless overridden.
 */
using Calbedex;
using Calbedex.Interfaces;


namespace Calbedex.Interfaces
{
	public class IDockControl : System.Windows.Forms.UserControl
	{
		public IDockControl()
		{
    	}

        public virtual string GetName()
        {
            return "Undefined";
        }

        public virtual void Save()
        {

        }
    }
}
