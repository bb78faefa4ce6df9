/*
 * Gives true for null, for an empty string and for any value that is not a string. For example, an
 * int 5 makes value as string null, so the result is true.
 */
using System.Globalization;

namespace GeoCampus.Convertisseur;

/// <summary>
/// True when the text is empty.
/// </summary>
public class ConvertisseurEmptyToBool : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return string.IsNullOrEmpty(value as string);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
