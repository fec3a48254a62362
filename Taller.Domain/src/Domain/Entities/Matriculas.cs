namespace Taller.Domain;

/// <summary>
/// Normalización y comparación de matrículas. En la base de datos toda matrícula
/// se guarda ya normalizada (mayúsculas y sin separadores), así una búsqueda funciona
/// por igualdad simple sin tener que traducirlo a SQL.
/// </summary>
public static class Matriculas
{
    /// <summary>Pasa a mayúsculas y elimina espacios y guiones.</summary>
    public static string Normalizar(string matricula)
        => (matricula ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");

    /// <summary>Caracteres alfanuméricos de la matrícula normalizada, seguros como nombre de archivo.</summary>
    public static string ParaNombreDeArchivo(string matricula)
    {
        // Normalizar only drops spaces and dashes; this also drops dots, slashes and any other
        // symbol, so "1234-abc." becomes "1234ABC".
        var limpia = new string(Normalizar(matricula).Where(char.IsLetterOrDigit).ToArray());
        // An empty, null or all-symbol plate still gives a usable file name.
        return limpia.Length == 0 ? "sin-matricula" : limpia;
    }
}
