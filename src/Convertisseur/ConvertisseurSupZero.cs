using System.Globalization;

namespace GeoCampus.Convertisseur;

/// <summary>
/// True when the count is not above zero: the "Aucun résultat..." label shows only then.
/// </summary>
public class ConvertisseurSupZero : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is not int count || count <= 0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
