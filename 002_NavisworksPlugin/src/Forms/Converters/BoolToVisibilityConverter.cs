/*
 * Turns a boolean binding value into Visible or Collapsed, swapping the two when Inverse is set;
 * converting back throws NotSupportedException.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace NavisworksPlugin.Forms.Converters
{
	internal class BoolToVisibilityConverter : IValueConverter
	{
		private bool _Inverse;

		public BoolToVisibilityConverter()
		{
		}

		public bool Inverse
		{
			get => _Inverse;
			set
			{
				if (_Inverse == value)
				{
					return;
				}

				_Inverse = value;
			}
		}

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (Inverse)
			{
				// The value is unboxed as bool, so a null or non-bool input throws here or below.
				value = !((bool) value);
			}

			if ((bool) value)
			{
				return Visibility.Visible;
			}

			return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
