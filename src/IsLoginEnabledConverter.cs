/*
 * True only when the first two bound values are both non-empty strings; fewer than two values, or
 * a value that is not a string, gives false. Converting back is not supported.
 */
#region

using System;
using System.Globalization;
using System.Windows.Data;

#endregion

namespace TELTATRO.CloudWpfKit
{
	public class IsLoginEnabledConverter : IMultiValueConverter
	{
		#region IMultiValueConverter Members

		public object Convert( object[] values, Type targetType, object parameter, CultureInfo culture )
		{
			if (values.Length < 2) {      
				return false;
			}
			var u = values[0] as string;
			var p = values[1] as string;
			return !string.IsNullOrEmpty(u) && !string.IsNullOrEmpty(p);
		}

		public object[] ConvertBack( object value, Type[] targetTypes, object parameter, CultureInfo culture )
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}
