/*
 * Shows an enum value in WPF bindings as the text of its Description attribute, or as its member
 * name when it has none; converting back is not supported.
 */
using System.Globalization;
using System.Windows.Data;

namespace Taller.App.Converters;

/// <summary>Convierte un enum en su Description (o en su propio nombre si no tiene una).</summary>
public class EnumDescriptionConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values that are not enums are shown as their own text, and null is shown as an empty
        // string.
        if (value is not Enum e) return value?.ToString() ?? string.Empty;
        // When ToString gives no single member name, for example with combined flags, GetField
        // returns null and the name itself is shown.
        var field = e.GetType().GetField(e.ToString());
        var attr = field?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false).FirstOrDefault()
                    as System.ComponentModel.DescriptionAttribute;
        return attr?.Description ?? e.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
