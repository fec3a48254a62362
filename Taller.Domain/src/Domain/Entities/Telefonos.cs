namespace Taller.Domain;

/// <summary>
/// Normalización del teléfono para identificar de qué número llama un cliente. En la base de datos
/// se guarda tal cual lo escribe el taller, pero la llamada entrante puede llegar con paréntesis,
/// espacios y prefijo internacional, así que para comparar hay que poner los dos lados en la misma
/// forma: solo cifras, y sin el 34 ni el 0034 por delante.
/// </summary>
public static class Telefonos
{
    /// <summary>Solo las cifras, sin el prefijo internacional de España.</summary>
    public static string? Normalizar(string? telefono)
    {
        if (string.IsNullOrWhiteSpace(telefono)) return null;

        var digitos = new string(telefono.Where(char.IsDigit).ToArray());
        // International 00 prefix first: "0034 600 123 456" becomes "34600123456", and the 34
        // check below then leaves "600123456".
        if (digitos.StartsWith("00")) digitos = digitos[2..];

        // El 34 solo se quita cuando sobran cifras; un número de nueve cifras empezado por 34 se
        // deja tal cual.
        if (digitos.Length > 9 && digitos.StartsWith("34")) digitos = digitos[2..];

        // Input with no digits at all gives null, the same as blank input.
        return digitos.Length > 0 ? digitos : null;
    }

    /// <summary>
    /// Las últimas cifras, para comparar pese a lo que tenga delante.
    /// </summary>
    public static string? Cola(string? telefono, int cifras = 9)
    {
        var normalizado = Normalizar(telefono);
        if (normalizado is null) return null;
        // Last nine digits by default: "+44 20 7946 0958" normalizes to "442079460958", and Cola
        // gives "079460958".
        return normalizado.Length > cifras
            ? normalizado[^cifras..]
            : normalizado;
    }
}
