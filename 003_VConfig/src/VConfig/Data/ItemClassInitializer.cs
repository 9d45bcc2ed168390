using System;

namespace VConfig.Data
{
	/// <summary>
	/// ItemClassInitializer is a class used to describe initating (parameter) values attached to classes.
	/// </summary>
	public class ItemClassInitializer
	{
		public ItemClassProxy ICP;
		public string GUIName
		{	
			get
			{
				// An empty Name means no GUI name of its own, so the proxy's GUIName is used
				// instead.
				if (Name!="") return Name;
				return ICP.GUIName;
			}
		}
		public string Initializer="";
		public string Name="";

		public ItemClassInitializer(ItemClassProxy icp, string initializer, string guiname)
		{
			this.ICP=icp;
			this.Initializer=initializer;
			this.Name=guiname;
		}

		public void InitializeClass(ClassInstance ci)
		{
			// an initialstring may be like this: "var1=val1 ; var2 = val2 ; var3= jaj ; var4 = "tjo" ;"
			string[] laas = Initializer.Split(new char[]{';'},StringSplitOptions.RemoveEmptyEntries);
			foreach (string name_value_pair in laas)
			{
				// a if it contains no "=" is empty nonsense.
				int eq_idx = name_value_pair.IndexOf('=');
				// Rejects a pair with no '=' (-1), an empty name ('=' first) or an empty value
				// ('=' last). For example "a=" has length 2 and '=' at 1, which is past 0, so it
				// is rejected.
				if (eq_idx <= 0 || eq_idx > name_value_pair.Length-2)
				{
					Tools.CallError("Illegal initializer syntax: "+name_value_pair, 9621, ErrorLevel.Error);
				}
				else
				{
					string varname = name_value_pair.Substring(0,eq_idx).Trim();
					// Only the name is trimmed. The value keeps its surrounding spaces, so " x = 5
					// " assigns " 5 ".
					string value   = name_value_pair.Substring(eq_idx+1);

					// find the value in the class
					VarInstanceValueType val = ci.FindVariable(varname) as VarInstanceValueType;
					if (val == null)
					{
						Tools.CallError( "Initializer: Could not find variable: "+ varname, 9622, ErrorLevel.Error);
					}
					else // assign it
					{
						val.ValueString = value;
					}
				}
			}
		}
	}
}
