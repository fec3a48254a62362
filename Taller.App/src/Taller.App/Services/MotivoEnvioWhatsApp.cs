using System.Text.Json;

namespace Taller.App.Services;

/// <summary>
/// Convierte la respuesta de la API de Twilio al fallar un WhatsApp en un motivo en
/// castellano para el operador del taller.
/// </summary>
public static class MotivoEnvioWhatsApp
{
    /// <summary>Motivo cuando no se reconoce el código de error de la respuesta.</summary>
    public const string Generico = "No se pudo enviar el WhatsApp. Comprueba el teléfono del cliente y la conexión a internet.";

    /// <param name="respuestaDeTwilio">El cuerpo JSON de la respuesta, tal cual viene de la API.</param>
    public static string Explicar(string? respuestaDeTwilio)
    {
        // 0 means no code could be read. No case below matches 0, so it falls to Generico.
        var codigo = LeerCodigo(respuestaDeTwilio);

        // Each branch groups codes that need the same action from the operator. Add a new code to
        // an existing group only if the advice fits it too.
        return codigo switch
        {
            // Números que WhatsApp no acepta. El taller no puede arreglarlos mandando el
            // mensaje otra vez: hay que mirar el teléfono en la ficha del cliente.
            21211 or 21214 or 21612 or 21614 =>
                "El teléfono del cliente no es válido para WhatsApp. Revísalo en su ficha (con prefijo internacional, por ejemplo +34).",

            // El cliente se dio de baja y dejó de recibir mensajes. Insistir no sirve de nada.
            21610 =>
                "Este cliente se dio de BAJA de vuestros mensajes de WhatsApp. Hasta que él vuelva a escribiros, no se le puede enviar: avísale por teléfono o email.",

            21606 =>
                "No hay saldo suficiente en la cuenta de Twilio para enviar el mensaje.",

            // Credenciales rechazadas: hay que revisar el Account SID o el Token en Ajustes.
            20003 or 20005 or 20404 =>
                "Twilio ha rechazado las credenciales: revisa la configuración de WhatsApp en Ajustes.",

            63016 or 63018 =>
                "WhatsApp no permite escribir al cliente ahora mismo (fuera de la ventana de 24 h o sin plantilla aprobada). Prueba por email.",

            _ => Generico
        };
    }

    /// <summary>Saca el <c>code</c> de una respuesta JSON de Twilio; 0 si no se puede.</summary>
    private static int LeerCodigo(string? json)
    {
        // Null, empty or whitespace bodies skip parsing entirely.
        if (string.IsNullOrWhiteSpace(json)) return 0;

        try
        {
            using var doc = JsonDocument.Parse(json);
            // The code must be a JSON integer that fits in Int32. A quoted "21211" or a decimal
            // yields 0, and so does a body without "code".
            return doc.RootElement.TryGetProperty("code", out var codigo) &&
                   codigo.TryGetInt32(out var valor)
                ? valor
                : 0;
        }
        catch (JsonException)
        {
            // Una respuesta que no es JSON (proxy, página de error de Twilio) no es un
            // error nuestro: se cae al motivo genérico.
            return 0;
        }
    }
}
