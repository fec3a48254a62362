namespace Taller.App.Services;

/// <summary>
/// Texto listo para emails HTML.
///
/// El texto que maneja el programa entra tal cual en plantillas HTML. Si
/// alguien escribe algo con &lt;, &amp; o comillas, el mail puede romperse
/// visualmente o transformar el contenido.
/// </summary>
public static class TextoHtml
{
    /// <summary>
    /// &amp; is replaced first; doing it later would turn the &amp;lt; just produced into
    /// &amp;amp;lt;.
    /// </summary>
    public static string Escapar(string? texto)
        => string.IsNullOrEmpty(texto)
            ? string.Empty
            : texto.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                .Replace("\"", "&quot;").Replace("'", "&#39;");
}
