using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Taller.Domain;

/// <summary>
/// Huella del encadenamiento Verifactu: SHA‑256 en mayúscula sobre la cadena concatenada con los
/// campos del registro en un orden fijo y formatos deterministas.
/// </summary>
public static class Verifactu
{
    /// <summary>Calificación de la operación / Tipo de factura del Verifactu (F1, R1... o F2).</summary>
    public static string TipoFacturaCodigo(TipoFactura tipo, TipoFactura? tipoOriginalRectificada = null)
        => tipo == TipoFactura.Rectificativa
            ? (tipoOriginalRectificada == TipoFactura.Simplificada ? "R5" : "R1")
            : tipo == TipoFactura.Simplificada ? "F2" : "F1";

    /// <summary>
    /// Huella de un registro de alta. El campo «fecha y hora de generación del registro» se usa
    /// literal (sin reformatear), así la huella se puede verificar igual.
    /// </summary>
    public static string CalcularHuella(string nifEmisor, string numero, DateTime fechaExpedicion,
        string tipoFactura, decimal cuotaTotal, decimal importeTotal, string? huellaAnterior,
        string fechaHoraHusoGenRegistro)
    {
        // Invariant culture keeps the dot as decimal separator and fixed date digits whatever the
        // machine's culture; a comma would change the hash.
        var inv = CultureInfo.InvariantCulture;
        // Field names, their order and the '&' separators all enter the hash, so any change here
        // yields a different value. A null previous hash becomes an empty value. Amounts are
        // formatted with two decimals, e.g. 12.3 becomes "12.30".
        var cadena =
            $"IDEmisorFactura={nifEmisor}" +
            $"&NumSerieFactura={numero}" +
            $"&FechaExpedicionFactura={fechaExpedicion.ToString("dd-MM-yyyy", inv)}" +
            $"&TipoFactura={tipoFactura}" +
            $"&CuotaTotal={cuotaTotal.ToString("0.00", inv)}" +
            $"&ImporteTotal={importeTotal.ToString("0.00", inv)}" +
            $"&Huella={huellaAnterior ?? ""}" +
            $"&FechaHoraHusoGenRegistro={fechaHoraHusoGenRegistro}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cadena))); // mayúscula, como exige AEAT
    }

    /// <summary>
    /// Huella del registro de anulación. Usa sus propios campos — el id del emisor y el número de
    /// la anulada —, no los del alta: por eso el método es aparte de <see cref="CalcularHuella"/>.
    /// </summary>
    public static string CalcularHuellaAnulacion(string nifEmisor, string numero, DateTime fechaExpedicion,
        string? huellaAnterior, string fechaHoraHusoGenRegistro)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Same rules as the registration string; only the field names and the fields included
        // differ.
        var cadena =
            $"IDEmisorFacturaAnulada={nifEmisor}" +
            $"&NumSerieFacturaAnulada={numero}" +
            $"&FechaExpedicionFacturaAnulada={fechaExpedicion.ToString("dd-MM-yyyy", inv)}" +
            $"&Huella={huellaAnterior ?? ""}" +
            $"&FechaHoraHusoGenRegistro={fechaHoraHusoGenRegistro}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cadena)));
    }

    /// <summary>En modo pruebas, el cotejo del QR va al pre-entorno (prewww2.aeat.es).</summary>
    public static bool UsarCotejoPruebas { get; set; }

    public static bool RemiteAAeat { get; set; }

    /// <summary>URL de cotejo que va en el código QR de toda factura Verifactu.</summary>
    public static string UrlValidacionQR(string nifEmisor, string numero, DateTime fecha, decimal importeTotal)
    {
        // Fecha dd-MM-yyyy e importe con punto decimal, usados tal cual en el enlace.
        var fechaS = fecha.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        // Example: 1234.5 gives "1234.50", matching the amount format used in the hash.
        var importe = importeTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        var baseUrl = UsarCotejoPruebas
            ? "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQR"
            : "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR";
        // Each value is escaped so a space, '/' or '&' in the number cannot break the query
        // string.
        return $"{baseUrl}?nif={Uri.EscapeDataString(nifEmisor)}&numserie={Uri.EscapeDataString(numero)}"
             + $"&fecha={Uri.EscapeDataString(fechaS)}&importe={Uri.EscapeDataString(importe)}";
    }
}
