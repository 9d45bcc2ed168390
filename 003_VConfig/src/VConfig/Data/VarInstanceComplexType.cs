using System.Collections.Generic;
using System.ComponentModel;

namespace VConfig.Data
{
	/// <summary>
	/// A variable made of other variables (class instances, vectors, transforms ...), kept in its own list.
	/// </summary>
	public abstract class VarInstanceComplexType : VarInstance
	{
		private List<VarInstance> _Variables = new List<VarInstance>();

		[Browsable(false)]
		public override List<VarInstance> Variables
		{
			get { return _Variables; }
			set { _Variables = value; }
		}

		public override bool AddVariable(VarInstance var)
		{
			if (_Variables.Contains(var))
				return false;
			_Variables.Add(var);
			OnVariableAdded(var);
			return true;
		}

		public override bool RemoveVariable(VarInstance var)
		{
			if (!_Variables.Remove(var))
				return false;
			OnVariableRemoved(var);
			return true;
		}
	}
}
