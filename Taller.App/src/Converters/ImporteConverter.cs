using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Taller.App.Converters;

/// <summary>Da formato a un importe decimal para mostrar -y no forzado a 2 decimales, "0.##"- y convierte
/// la escritura al valor de verdad, mientras se teclea.
///
/// Acepta la coma y el punto como separador decimal. Si aparecen los dos ("1.234,56" o "1,234.56"), el
/// último es el decimal y el otro se toma por separador de miles.
///
/// Un campo vacío vale cero, salvo que el destino admita nulos, en cuyo caso queda sin valor. Si lo
/// escrito no es ningún número, el cambio se ignora y se conserva el valor anterior.
/// </summary>
public class ImporteConverter : IValueConverter
{
    // El último valor convertido desde lo tecleado. Cuando vuelve como eco de esa misma escritura no se
    // reescribe el campo, para no estropear lo que se está tecleando (por ejemplo "1," o "1,50").
    private decimal? _ultimoTecleado;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not decimal d) return string.Empty;
        // The value that comes back from what was just typed is skipped once, so the box keeps
        // "1," instead of being redrawn as "1". The field is then cleared so that a later change
        // to the same value is shown.
        if (_ultimoTecleado == d)
        {
            _ultimoTecleado = null;
            return Binding.DoNothing;
        }
        return d.ToString(FormatoImporte, culture);
    }

    /// <summary>
    /// In a comma culture, 12.50 shows as "12,5" and 3 shows as "3".
    /// </summary>
    private const string FormatoImporte = "0.##";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // This is cleared first so that a failed parse leaves no old echo value behind.
        _ultimoTecleado = null;
        var raw = (value as string ?? string.Empty)
            .Replace("€", string.Empty)
            .Replace(" ", string.Empty)
            .Replace("\u00A0", string.Empty)
            .Trim();
        if (raw.Length == 0)
            return Nullable.GetUnderlyingType(targetType) is null ? decimal.Zero : null!;

        int ultComa = raw.LastIndexOf(',');
        int ultPunto = raw.LastIndexOf('.');
        if (ultComa >= 0 && ultPunto >= 0)
        {
            // Trae los dos: el que va último es el decimal, y el otro, el de miles ("1.234,56" o "1,234.56").
            char sep = Math.Max(ultComa, ultPunto) == ultComa ? ',' : '.';
            char miles = sep == ',' ? '.' : ',';
            // Example: "1.234,56" loses its dots and the comma becomes a point, giving "1234.56".
            // "1,234.56" also ends as "1234.56".
            raw = raw.Replace(miles.ToString(), string.Empty).Replace(sep, '.');
        }
        else
        {
            // Un solo separador cuenta como decimal ("12.50" y "12,5" suman igual); no se interpreta como
            // miles.
            raw = raw.Replace(',', '.');
        }

        // Only a sign and a decimal point are allowed. So "1,2,3", which is now "1.2.3", fails and
        // the edit is ignored.
        if (decimal.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var valor))
        {
            _ultimoTecleado = valor;
            return valor;
        }
        return DependencyProperty.UnsetValue; // Ignora el cambio: se queda con el valor anterior.
    }
}
