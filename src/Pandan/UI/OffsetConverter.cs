/*
 * Binding converter for offsets. The single-value form passes its input through unchanged, and the
 * multi-value form adds every non-null value into one double. Converting back is not supported in
 * either form.
 */
using System;
using System.Windows.Data;

namespace Pandan.UI
{
    [ValueConversion(typeof(double), typeof(double))]
    public class OffsetConverter : IValueConverter, IMultiValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double result = 0;
            foreach (Object offset in values)
            {
                if (offset == null)
                {
                    continue;
                }
                // Each non-null value must be a boxed double, or the cast throws; for inputs 1.5,
                // null, 2.0 the result is 3.5.
                result += (double)offset;
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
