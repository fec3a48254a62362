namespace Taller.Data;

/// <summary>
/// Ayudantes para construir patrones de búsqueda <c>LIKE … ESCAPE</c> <b>seguros</b>.
///
/// En un <c>LIKE</c> los caracteres <c>%</c> y <c>_</c> son metacaracteres (comodines), así
/// que un <c>%</c> o <c>_</c> literal del usuario se comportaría como comodín si no se escapa.
/// </summary>
public static class BusquedaLike
{
    /// <summary>Carácter de escape usado en el patrón <c>LIKE</c> (debe coincidir con <c>ESCAPE</c>).</summary>
    public const string Escape = "\\";

    /// <summary>
    /// Escapa los metacaracteres de <c>LIKE</c> (<c>\\</c>, <c>%</c> y <c>_</c>) en un
    /// texto literal para poder usarlos dentro de un patrón sin que actúen como comodín.
    /// </summary>
    public static string Escapar(string texto)
        => texto
            .Replace(Escape, Escape + Escape) // primero la propia barra para no doble-escapar
            .Replace("%", Escape + "%")
            .Replace("_", Escape + "_");

    /// <summary>
    /// Construye el patrón "contiene" (<c>%texto%</c>) con el texto YA escapado, para usar
    /// con <c>EF.Functions.Like(campo, patron, BusquedaLike.Escape)</c>.
    /// </summary>
    public static string Contiene(string texto) => "%" + Escapar(texto) + "%";
}
