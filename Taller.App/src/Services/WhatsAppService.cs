using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Taller.Data;

namespace Taller.App.Services;

public class WhatsAppService
{
    private readonly ConfiguracionTallerService _config;
    /// <summary>
    /// One static client is shared by every instance, because the service is registered as
    /// transient. A request that takes longer than 15 s throws and is reported with the generic
    /// reason.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // appsettings «Twilio:UrlBase»: otra API de mensajes en lugar de la de Twilio (pruebas en este equipo).
    private readonly string _urlTwilio;

    public WhatsAppService(ConfiguracionTallerService config, Microsoft.Extensions.Configuration.IConfiguration? configuracion = null)
    {
        _config = config;
        // The trailing slash is trimmed because the URLs below add their own "/".
        _urlTwilio = (configuracion?["Twilio:UrlBase"] ?? "https://api.twilio.com").TrimEnd('/');
    }

    public bool EstaConfigurado()
    {
        var c = _config.Obtener();
        return !string.IsNullOrWhiteSpace(c.TwilioAccountSid) &&
               !string.IsNullOrWhiteSpace(c.TwilioAuthToken) &&
               !string.IsNullOrWhiteSpace(c.TwilioWhatsAppFrom);
    }

    /// <summary>Por qué no se ha enviado el último mensaje, ya sea porque Twilio lo rechazó o porque no se
    /// ha podido intentar (un teléfono mal anotado). Se limpia cuando un envío sale bien.</summary>
    public string? UltimoMotivoDeFallo { get; private set; }

    /// <summary>El teléfono tal como se enviaría, para poder comprobar que el prefijo internacional está
    /// bien configurado: si faltara, el mensaje fallaría sin que nadie se enterara.</summary>
    internal string NormalizarTelefonoParaPruebas(string telefono) => NormalizarTelefono(telefono, _config.Obtener().PrefijoTelefono);

    private string NormalizarTelefono(string telefono, string prefijo)
    {
        var t = telefono.Trim();
        // "00" es el prefijo internacional de toda la vida en Europa; el «+» es el de siempre en el móvil.
        var digitos = new string(t.Where(char.IsDigit).ToArray());
        // A "+" anywhere wins: " +34 600 11 22 33" becomes "+34600112233".
        if (t.Contains('+'))
            return "+" + digitos;
        // "0034600112233" becomes "+34600112233".
        if (digitos.StartsWith("00"))
            return "+" + digitos[2..];

        var prefix = prefijo.Trim();
        // With prefix "+34": "612345678" becomes "+34612345678", and so does "34612345678" (11
        // digits, more than 2 + 5). "3412345" has only 7 digits, so it is not taken as carrying
        // the code and becomes "+343412345".
        var prefijoDigitos = new string(prefix.Where(char.IsDigit).ToArray());

        // Un número con su código de país pero sin el «+» delante también existe: se reconoce por el prefijo
        // de la propia configuración (sin ello, "34612345678" acababa siendo "+34" + "34612345678", un
        // teléfono inexistente). Pero no basta con que coincidan los primeros dígitos: hace falta, además,
        // que por detrás queden al menos 6 dígitos.
        if (prefijoDigitos.Length > 0 && digitos.StartsWith(prefijoDigitos) && digitos.Length > prefijoDigitos.Length + 5)
            return "+" + digitos;

        // The prefix is added as typed (trimmed), not reduced to digits. An empty prefix leaves
        // only digits, with no "+".
        return prefix + digitos;
    }

    /// <summary>Twilio acepta casi cualquier cosa en el campo "To" y luego falla en silencio. Por eso, antes
    /// de enviar, se exige que el número tenga entre 8 y 15 dígitos, y si no se avisa con este mensaje.</summary>
    private const string AvisoTelefonoRaro = "El teléfono del cliente no parece un número válido. Revísalo en su ficha: un solo número, con prefijo internacional (por ejemplo +34 600 111 222).";

    internal static bool TelefonoPlausible(string normalizado)
    {
        int digitos = normalizado.Count(char.IsDigit);
        // Only digits count, so the "+" does not. 15 is the E.164 maximum. "+34612345678" has 11
        // digits.
        return digitos >= 8 && digitos <= 15;
    }

    private async Task<bool> EnviarAsync(string telefonoDestino, string cuerpo, string? mediaUrl = null)
    {
        if (!EstaConfigurado()) return false;

        var config = _config.Obtener();
        var destino = NormalizarTelefono(telefonoDestino, config.PrefijoTelefono);
        // A bad number is rejected before any network call, so no request is made for it.
        if (!TelefonoPlausible(destino))
        {
            UltimoMotivoDeFallo = AvisoTelefonoRaro;
            return false;
        }

        var url = $"{_urlTwilio}/2010-04-01/Accounts/{config.TwilioAccountSid}/Messages.json";
        // These are HTTP Basic credentials: base64 of "SID:token".
        var credenciales = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{config.TwilioAccountSid}:{config.TwilioAuthToken}"));

        // "whatsapp:" is added to To only. From is sent exactly as stored.
        var form = new List<KeyValuePair<string, string>>
        {
            new("From", config.TwilioWhatsAppFrom),
            new("To", "whatsapp:" + destino),
            new("Body", cuerpo),
        };
        if (!string.IsNullOrWhiteSpace(mediaUrl))
            form.Add(new KeyValuePair<string, string>("MediaUrl", mediaUrl));

        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credenciales);
        request.Content = new FormUrlEncodedContent(form);

        try
        {
            // Any exception, such as a timeout, no network or a bad base URL, ends up as the
            // generic reason. A non-success status passes the response body to Explicar.
            var response = await _http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                UltimoMotivoDeFallo = null;
                return true;
            }
            UltimoMotivoDeFallo = MotivoEnvioWhatsApp.Explicar(await response.Content.ReadAsStringAsync());
            return false;
        }
        catch
        {
            UltimoMotivoDeFallo = MotivoEnvioWhatsApp.Generico;
            return false;
        }
    }

    public Task<bool> EnviarMensajeAsync(string telefono, string cuerpo)
        => EnviarAsync(telefono, cuerpo);

    public async Task<bool> EnviarVehiculoListoAsync(string telefono, string nombreCliente, string matricula)
    {
        var config = _config.Obtener();
        var mensaje = $"Hola {nombreCliente} 👋, tu vehículo *{matricula}* ya está listo para recoger en *{config.NombreTaller}*. Puedes pasar cuando quieras. 🔧";
        return await EnviarAsync(telefono, mensaje);
    }

    public async Task<bool> EnviarPresupuestoAsync(string telefono, string nombreCliente, string numero, decimal total, string urlAceptar, string urlRechazar)
    {
        var config = _config.Obtener();
        var mensaje =
            $"Hola {nombreCliente} 👋, tienes un nuevo presupuesto de *{config.NombreTaller}*.\n\n" +
            $"📋 Nº {numero}  ·  *{total:0.00} €*\n\n" +
            $"✅ Aceptar: {urlAceptar}\n" +
            $"❌ Rechazar: {urlRechazar}";
        return await EnviarAsync(telefono, mensaje);
    }

    public async Task<bool> EnviarFacturaAsync(string telefono, string nombreCliente, string numero, decimal total, string mediaUrlPdf)
    {
        var config = _config.Obtener();

        // Si está configurada la plantilla aprobada por WhatsApp (ContentSid de Twilio), se usa esa:
        // fuera de la ventana de 24 h solo se pueden mandar mensajes iniciados como plantilla aprobada, así que
        // el texto libre con archivo adjunto (el "media") falla, mientras que la plantilla
        // funciona de verdad por WhatsApp. Si no está configurada, se mantiene el comportamiento anterior
        // (texto libre con archivo adjunto) para que todo siga funcionando como hasta ahora.
        if (!string.IsNullOrWhiteSpace(config.TwilioContentSidFactura))
        {
            // The keys are strings, so the JSON is an object {"1":…,"4":…} that fills the {{n}}
            // markers. The total is formatted with the current culture, like the free-text
            // messages.
            var variables = new Dictionary<string, string>
            {
                // El enlace a la factura va en {{1}}; el nombre del cliente, el número y el total, detrás.
                ["1"] = mediaUrlPdf,
                ["2"] = nombreCliente,
                ["3"] = numero,
                ["4"] = total.ToString("0.00")
            };
            // Once a template SID is set, the invoice always goes as a template. The PDF link then
            // travels only as variable 1, never as MediaUrl.
            return await EnviarPlantillaAsync(telefono, config.TwilioContentSidFactura, variables);
        }

        var mensaje = $"Hola {nombreCliente} 👋, aquí tienes tu factura *{numero}* de *{config.NombreTaller}*.\n\n" +
                      $"💶 Total: *{total:0.00} €*";
        // Without a template, the PDF goes as MediaUrl on a free-text message.
        return await EnviarAsync(telefono, mensaje, mediaUrlPdf);
    }

    /// <summary>
    /// Envía un mensaje con una plantilla (o "Content") ya aprobada por WhatsApp, que es la única forma
    /// de mandar la factura (o cualquier otro mensaje) pasadas 24 horas desde
    /// el último mensaje del cliente, o a alguien que nunca te ha escrito. El texto de la plantilla se
    /// escribe en el panel de Twilio (Content editor) con marcadores {{1}}, {{2}}... que aquí se rellenan
    /// con los valores de <paramref name="variables"/> (clave "1", "2", ...).
    /// </summary>
    private async Task<bool> EnviarPlantillaAsync(string telefonoDestino, string contentSid, Dictionary<string, string> variables)
    {
        // These are the same checks and failure reasons as in EnviarAsync, so UltimoMotivoDeFallo
        // reads the same for both paths.
        if (!EstaConfigurado()) return false;

        var config = _config.Obtener();
        var destino = NormalizarTelefono(telefonoDestino, config.PrefijoTelefono);
        if (!TelefonoPlausible(destino))
        {
            UltimoMotivoDeFallo = AvisoTelefonoRaro;
            return false;
        }

        var url = $"{_urlTwilio}/2010-04-01/Accounts/{config.TwilioAccountSid}/Messages.json";
        var credenciales = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{config.TwilioAccountSid}:{config.TwilioAuthToken}"));

        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credenciales);
        request.Content = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("From", config.TwilioWhatsAppFrom),
            new KeyValuePair<string, string>("To", "whatsapp:" + destino),
            new KeyValuePair<string, string>("ContentSid", contentSid),
            new KeyValuePair<string, string>("ContentVariables", JsonSerializer.Serialize(variables)),
        });

        try
        {
            var response = await _http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                UltimoMotivoDeFallo = null;
                return true;
            }
            UltimoMotivoDeFallo = MotivoEnvioWhatsApp.Explicar(await response.Content.ReadAsStringAsync());
            return false;
        }
        catch
        {
            UltimoMotivoDeFallo = MotivoEnvioWhatsApp.Generico;
            return false;
        }
    }

    public async Task<bool> EnviarSeguimientoAsync(string telefono, string nombreCliente, string matricula, string urlSeguimiento)
    {
        var config = _config.Obtener();
        var mensaje =
            $"Hola {nombreCliente} 👋, ya puedes seguir el estado de tu vehículo *{matricula}* en *{config.NombreTaller}* desde este enlace:\n\n" +
            $"🔧 {urlSeguimiento}";
        return await EnviarAsync(telefono, mensaje);
    }

    public async Task<bool> EnviarRecordatorioRevisionAsync(string telefono, string nombreCliente, string matricula, DateTime fecha, string tipo)
    {
        // Only a null Telefono falls back to the workshop name; an empty one is printed as empty.
        var config = _config.Obtener();
        // Only whole dates count. 1 gives "mañana" and 0 gives "HOY". Anything else, past dates
        // included, prints the date.
        int dias = (fecha.Date - DateTime.Today).Days;
        string cuando = dias switch { 1 => "mañana", 0 => "HOY", _ => $"el {fecha:dd/MM/yyyy}" };
        var mensaje =
            $"Hola {nombreCliente} 👋, te recordamos que el vehículo *{matricula}* tiene *{tipo}* {cuando}.\n\n" +
            $"📞 Llámanos para reservar cita: {config.Telefono ?? config.NombreTaller}";
        return await EnviarAsync(telefono, mensaje);
    }
}
