/*
 * Describes the allowed values of a floating-point setting, either as an inclusive range whose
 * open ends are shown as "*" or as a list of discrete values, which wins over the range when not
 * empty. ToString and FromString convert the domain to and from text in en-US number format, and
 * ValidValue tests a candidate against it. Changing Max, Min or the value list, or parsing, raises
 * OnDomainChanged.
 */
using System;
using System.Globalization;

namespace VConfig.Data
{
    class FloatDomain : IDomain
    {
        /// <summary>
        /// double.MaxValue and double.MinValue mean "no bound"; ToString prints them as "*" and
        /// FromString maps "*" back to them.
        /// </summary>
        private double _Max = double.MaxValue;
        private double _Min = double.MinValue;
        /// <summary>
        /// The en-US format always uses "." as the decimal separator, whatever the machine culture,
        /// so text written by ToString parses back the same way in FromString and
        /// GetDiscreetValueIndex.
        /// </summary>
        private static NumberFormatInfo nfi = new CultureInfo("en-US", false).NumberFormat;
        /// <summary>
        /// When this list has entries, ToString and ValidValue use it and ignore Min and Max.
        /// </summary>
        private double[] _DiscreetValues = new double[] { };

        public double Max { get { return _Max; } set { if (_Max != value) { _Max = value; OnDomainChanged(); } } }
        public double Min { get { return _Min; } set { if (_Min != value) { _Min = value; OnDomainChanged(); } } }
        /// <summary>
        /// The check compares array references, so assigning a new array with the same contents
        /// still raises OnDomainChanged.
        /// </summary>
        public double[] DiscreetValues { get { return _DiscreetValues; } set { if (_DiscreetValues != value) { _DiscreetValues = value; OnDomainChanged(); } } }

        /// <summary>
        /// Returns the discrete values boxed as objects, in list order; the result is empty when
        /// the domain is a range.
        /// </summary>
        public override object[] GetDiscreetValues() {
            object[] ret = new object[this._DiscreetValues.Length];
            for (int i = 0; i < this._DiscreetValues.Length; i++)
            {
                ret[i] = this._DiscreetValues[i];
            }
            return ret;
        }
        /// <summary>
        /// Matches on exact en-US text, so "1.5" finds 1.5 but "1.50" does not; returns -1 when
        /// nothing matches, and also for any range domain.
        /// </summary>
        public override int GetDiscreetValueIndex(string val)
        {
            for (int i = 0; i < _DiscreetValues.Length; i++)
            {
                if (_DiscreetValues[i].ToString(nfi) == val) return i;
            }
            return -1;
        }
        /// <summary>
        /// Example: values {1, 2.5} give "1,2.5"; an empty list with Min 0 and Max unbounded gives
        /// "[0..*]".
        /// </summary>
        public override string ToString()
        {
            string s = "";
            if (this._DiscreetValues.Length != 0)
            {
                foreach (double x in _DiscreetValues)
                    s += "," + x.ToString(nfi);
                // Drops the leading comma added before the first value.
                s = s.Substring(1);
            }
            else
            {
                s = "[";
                if (_Min == double.MinValue)
                    s += "*..";
                else
                    s += _Min.ToString(nfi) + "..";
                if (_Max == double.MaxValue)
                    s += "*]";
                else
                    s += _Max.ToString(nfi) + "]";
            }
            return s;
        }

        /// <summary>
        /// Accepts the text that ToString produces. Spaces are removed first. A range leaves the
        /// value list empty, and a value list sets Min and Max to 0. If any parse fails, the fields
        /// keep their old values.
        /// </summary>
        public override void FromString(string str)
        {
            double min = 0;
            double max = 0;
            double[] dis_values = new double[] { };
            str = str.Replace(" ", "");
            // Tries to find the min / max values in the string
            try
            {
                // An empty string makes str[0] throw, and that is reported as an invalid domain.
                if (str[0] == '[')
                {
                    // Only the first character after '[' is checked, so any lower bound that
                    // starts with '*' counts as unbounded.
                    if (str[1] == '*')
                        min = double.MinValue;
                    else
                        min = double.Parse(str.Substring(1, str.IndexOf("..") - 1), nfi);
                    // The upper bound starts after the last "..". For "[0.5..10]", pos is 6 and
                    // "]" is at 8, so Substring(6, 2) gives "10".
                    int pos = str.LastIndexOf("..") + 2;
                    if (str.Substring(pos, 1) == "*")
                        max = double.MaxValue;
                    else
                        max = double.Parse(str.Substring(pos, str.IndexOf("]") - pos), nfi);
                }
                else
                {
                    // A value list is split on commas and every part must parse, so a trailing
                    // comma makes the whole string invalid.
                    string[] vals = str.Split(',');
                    dis_values = new double[vals.Length];
                    for (int i = 0; i < vals.Length; i++) {
                        dis_values[i] = double.Parse(vals[i], nfi);
                    }
                }
                // The fields are assigned only after every parse has succeeded, so a bad string
                // never leaves a half-updated domain.
                _Min = min;
                _Max = max;
                _DiscreetValues = dis_values;
            }
            catch (Exception)
            {
                // Reports the failure through Tools.CallError with code 10 at Error level instead
                // of throwing.
                Tools.CallError("Invalid domain", 10, ErrorLevel.Error);
            }
            // Runs after both success and failure, so listeners are notified even when the domain
            // did not change.
            OnDomainChanged();
        }
        public override bool ValidValue(object o)
        {
            // Only a boxed double passes; a boxed int or float gives false, even when its value
            // would fit.
            if (!(o is double)) return false;
            double val = (double)o;
            bool b = false;
            if (_DiscreetValues.Length != 0) {
                for (int i = 0; i < _DiscreetValues.Length; i++) {
                    // Discrete values match within an absolute tolerance of 0.000001, so 2.5000001
                    // is accepted for 2.5.
                    b = Math.Abs(val - DiscreetValues[i]) < 0.000001;
                    if (b) break;
                }
            }
            else
                b = val >= _Min && val <= _Max;
            return b;
        }
    }
}
