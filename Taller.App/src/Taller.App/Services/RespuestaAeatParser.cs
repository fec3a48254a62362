using System.Xml.Linq;
using Taller.Domain.DTOs;

namespace Taller.App.Services;

/// <summary>
/// Parser del XML <c>RespuestaRegFactuSistemaFacturacion</c> que devuelve AEAT.
///
/// Estructura t&#237;pica:
///
/// <code>
/// &lt;RespuestaRegFactuSistemaFacturacion xmlns="...RespuestaSuministro.xsd"&gt;
///   &lt;CSV&gt;...&lt;/CSV&gt;
///   &lt;EstadoEnvio&gt;Correcto&lt;/EstadoEnvio&gt;
///   &lt;RespuestaLinea&gt;
///     &lt;EstadoRegistro&gt;Correcto&lt;/EstadoRegistro&gt;
///   &lt;/RespuestaLinea&gt;
/// &lt;/RespuestaRegFactuSistemaFacturacion&gt;
/// </code>
///
/// Cuando AEAT rechaza el registro, en lugar de Correcto viene:
///
/// <code>
/// &lt;RespuestaLinea&gt;
///   &lt;EstadoRegistro&gt;Incorrecto&lt;/EstadoRegistro&gt;
///   &lt;CodigoErrorRegistro&gt;...&lt;/CodigoErrorRegistro&gt;
///   &lt;DescripcionErrorRegistro&gt;...&lt;/DescripcionErrorRegistro&gt;
/// &lt;/RespuestaLinea&gt;
/// </code>
///
/// Parser tolerante: si algo falta o est&#225; mal formado, devuelve estado
/// desconocido; nunca lanza.
/// </summary>
public static class RespuestaAeatParser
{
    public static RespuestaAeat Parse(string xmlRespuesta)
    {
        XDocument doc;
        try
        {
            // The bare catch also covers null input. Any unparseable text gives an empty status,
            // no CSV and no lines.
            doc = XDocument.Parse(xmlRespuesta);
        }
        catch
        {
            return new RespuestaAeat("", null, Array.Empty<RespuestaLineaAeat>());
        }

        // Elements are matched by local name only, so the namespace URI and prefix do not matter.
        // Each field takes the first match in document order.
        var todos = doc.Descendants().ToList();

        string? leerTexto(string local) =>
            todos.FirstOrDefault(e => e.Name.LocalName == local)?.Value.Trim();

        var estado = leerTexto("EstadoEnvio") ?? "";
        var csv    = leerTexto("CSV");
        // An empty or missing CSV is reported as null, never as "".
        if (string.IsNullOrEmpty(csv)) csv = null;

        var lineas = todos
            .Where(e => e.Name.LocalName == "RespuestaLinea")
            .Select(l =>
            {
                // Only direct children of each line are read, so fields from other lines cannot
                // leak in.
                string? leerHijo(string local) =>
                    l.Elements().FirstOrDefault(e => e.Name.LocalName == local)?.Value.Trim();

                int? codigo = null;
                // A missing or non-numeric code leaves CodigoError null.
                if (int.TryParse(leerHijo("CodigoErrorRegistro"), out var c)) codigo = c;

                var desc = leerHijo("DescripcionErrorRegistro");
                if (string.IsNullOrEmpty(desc)) desc = null;

                return new RespuestaLineaAeat(
                    EstadoRegistro:    leerHijo("EstadoRegistro") ?? "",
                    CodigoError:       codigo,
                    DescripcionError:  desc);
            })
            .ToList();

        return new RespuestaAeat(estado, csv, lineas);
    }
}
