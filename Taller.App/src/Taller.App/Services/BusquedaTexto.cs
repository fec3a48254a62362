namespace Taller.App.Services;

using System.Text;
using System.Globalization;

/// <summary>
/// Búsqueda de texto que ignora mayúsculas, minúsculas y tildes
/// ("canguro", "Cangúrò", "CANGURO" son iguales).
/// </summary>
public static class BusquedaTexto
{
    /// <summary>
    /// Comprueba si <paramref name="texto"/> contiene <paramref name="busqueda"/>
    /// ignorando mayúsculas, minúsculas y tildes. Una búsqueda vacía coincide siempre.
    /// </summary>
    public static bool Contiene(string? texto, string? busqueda)
    {
        var normalizado = Normalizar(busqueda);
        // A null or empty search normalizes to "", so it matches any text, even null.
        if (normalizado.Length == 0) return true;
        // An ordinal comparison is enough here because both sides are already lowercased and
        // stripped of accents.
        return Normalizar(texto).Contains(normalizado, StringComparison.Ordinal);
    }

    /// <summary>
    /// Devuelve el texto en FormD (descompuesto), elimina los diacríticos
    /// (categoría NonSpacingMark) y convierte a minúsculas invariantes.
    /// Resultado: "Junta Común" → "junta comun", "CANGÚR" → "cangur".
    /// </summary>
    static string Normalizar(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // FormD splits a letter like "ú" into "u" plus a combining accent, which lets the loop
        // below drop the accent alone.
        var d = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }
}
