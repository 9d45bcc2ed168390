using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VConfig.Data
{
	/// <summary>
	/// The set of values a value variable may take: a range or a list of discreet values, kept as text in the model.
	/// </summary>
	public abstract class IDomain
	{
		public event EventHandler DomainChanged;

		protected void OnDomainChanged()
		{
			if (DomainChanged != null)
				DomainChanged(this, new EventArgs());
		}

		public abstract object[] GetDiscreetValues();
		public virtual int GetDiscreetValueIndex(string val) { return -1; }
		public abstract void FromString(string str);
		public abstract bool ValidValue(object o);
		public abstract override string ToString();
	}

	/// <summary>
	/// No restriction: every value is valid.
	/// </summary>
	public class DefaultDomain : IDomain
	{
		public override object[] GetDiscreetValues() { return new object[] { }; }
		public override void FromString(string str) { OnDomainChanged(); }
		public override bool ValidValue(object o) { return true; }
		public override string ToString() { return ""; }
	}

	/// <summary>
	/// A list of allowed strings, written "a","b","c"; empty means any string.
	/// </summary>
	public class StringDomain : IDomain
	{
		private string[] _DiscreetValues = new string[] { };

		public string[] DiscreetValues { get { return _DiscreetValues; } set { if (_DiscreetValues != value) { _DiscreetValues = value; OnDomainChanged(); } } }

		public override object[] GetDiscreetValues()
		{
			object[] ret = new object[_DiscreetValues.Length];
			_DiscreetValues.CopyTo(ret, 0);
			return ret;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (string s in _DiscreetValues)
				sb.Append(sb.Length == 0 ? "" : ",").Append('"').Append(s.Replace("\"", "\"\"")).Append('"');
			return sb.ToString();
		}

		public override void FromString(string str)
		{
			List<string> values = new List<string>();
			int i = 0;
			while (i < str.Length)
			{
				char c = str[i];
				if (c == '"')
				{
					StringBuilder sb = new StringBuilder();
					for (i++; i < str.Length; i++)
					{
						if (str[i] == '"')
						{
							if (i + 1 < str.Length && str[i + 1] == '"') { sb.Append('"'); i++; }
							else { i++; break; }
						}
						else sb.Append(str[i]);
					}
					values.Add(sb.ToString());
				}
				else if (c == ',' || c == ';' || char.IsWhiteSpace(c))
					i++;
				else
				{
					int end = str.IndexOf(',', i);
					if (end < 0) end = str.Length;
					values.Add(str.Substring(i, end - i).Trim());
					i = end;
				}
			}
			_DiscreetValues = values.ToArray();
			OnDomainChanged();
		}

		public override bool ValidValue(object o)
		{
			if (!(o is string)) return false;
			return _DiscreetValues.Length == 0 || Array.IndexOf(_DiscreetValues, (string)o) >= 0;
		}
	}

	/// <summary>
	/// Integers in [Min..Max] or from a list, written like FloatDomain.
	/// </summary>
	public class IntDomain : IDomain
	{
		private int _Max = int.MaxValue;
		private int _Min = int.MinValue;
		private int[] _DiscreetValues = new int[] { };

		public int Max { get { return _Max; } set { if (_Max != value) { _Max = value; OnDomainChanged(); } } }
		public int Min { get { return _Min; } set { if (_Min != value) { _Min = value; OnDomainChanged(); } } }
		public int[] DiscreetValues { get { return _DiscreetValues; } set { if (_DiscreetValues != value) { _DiscreetValues = value; OnDomainChanged(); } } }

		public override object[] GetDiscreetValues()
		{
			object[] ret = new object[_DiscreetValues.Length];
			for (int i = 0; i < _DiscreetValues.Length; i++)
				ret[i] = _DiscreetValues[i];
			return ret;
		}

		public override string ToString()
		{
			if (_DiscreetValues.Length != 0)
			{
				string[] s = new string[_DiscreetValues.Length];
				for (int i = 0; i < s.Length; i++)
					s[i] = _DiscreetValues[i].ToString(CultureInfo.InvariantCulture);
				return string.Join(",", s);
			}
			return "[" + (_Min == int.MinValue ? "*" : _Min.ToString(CultureInfo.InvariantCulture)) + ".." +
				(_Max == int.MaxValue ? "*" : _Max.ToString(CultureInfo.InvariantCulture)) + "]";
		}

		public override void FromString(string str)
		{
			str = str.Replace(" ", "");
			try
			{
				int min = int.MinValue, max = int.MaxValue;
				int[] dis_values = new int[] { };
				if (str.StartsWith("["))
				{
					string[] parts = str.Substring(1, str.IndexOf(']') - 1).Split(new string[] { ".." }, StringSplitOptions.None);
					if (parts[0] != "*") min = int.Parse(parts[0], CultureInfo.InvariantCulture);
					if (parts[1] != "*") max = int.Parse(parts[1], CultureInfo.InvariantCulture);
				}
				else if (str != "")
				{
					string[] vals = str.Split(',');
					dis_values = new int[vals.Length];
					for (int i = 0; i < vals.Length; i++)
						dis_values[i] = int.Parse(vals[i], CultureInfo.InvariantCulture);
				}
				_Min = min;
				_Max = max;
				_DiscreetValues = dis_values;
			}
			catch (Exception)
			{
				Tools.CallError("Invalid domain", 10, ErrorLevel.Error);
			}
			OnDomainChanged();
		}

		public override bool ValidValue(object o)
		{
			if (!(o is int)) return false;
			int val = (int)o;
			if (_DiscreetValues.Length != 0)
				return Array.IndexOf(_DiscreetValues, val) >= 0;
			return val >= _Min && val <= _Max;
		}
	}
}
