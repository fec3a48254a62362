using System.Globalization;
using System.Windows.Data;

namespace Taller.App.Converters;

/// <summary>Invierte un bool en las dos direcciones; lo que no es un bool se convierte en false.</summary>
public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Null or non-bool input gives false in both directions, never true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : false;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : false;
}
