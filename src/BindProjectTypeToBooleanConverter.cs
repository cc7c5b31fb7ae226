/*
 * Turns a bound value into a boolean that is true when it equals the converter parameter;
 * converting back returns the parameter for true and null otherwise.
 */
#region

using System;
using System.Globalization;
using System.Windows.Data;

#endregion

namespace TELTATRO.CloudWpfKit
{
	public class BindProjectTypeToBooleanConverter : IValueConverter
	{
		public Object Convert( Object value, Type targetType, Object parameter, CultureInfo culture )
		{
			return value.Equals(parameter);
		}

		public Object ConvertBack( Object value, Type targetType, Object parameter, CultureInfo culture )
		{
			if(System.Convert.ToBoolean(value))
			{
				return parameter;
			}

			return null;
		}
	}
}
