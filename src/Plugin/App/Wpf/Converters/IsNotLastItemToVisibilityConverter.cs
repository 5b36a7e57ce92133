using System;
using System.Windows;
using System.Windows.Data;

namespace Plugin.App.Wpf.Converters
{
    /// <summary>
    /// Конвертер который переводит индекс из списка в видимость контрола (Visible - если не последний, Collaps - если последний)
    /// </summary>
    public class IsNotLastItemToVisibilityConverter : IMultiValueConverter
    {
        /// <inheritdoc />
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length < 2)
            {
                return Visibility.Visible;
            }

            // values[0] is the count and values[1] the index. With count 3, indexes 0 and 1 are
            // Visible and index 2 is Collapsed. Missing or non-int values stay Visible.
            if (values[0] is int count && values[1] is int index)
            {
                return index < count - 1 ? Visibility.Visible : Visibility.Collapsed;
            }

            return Visibility.Visible;
        }

        /// <inheritdoc />
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
