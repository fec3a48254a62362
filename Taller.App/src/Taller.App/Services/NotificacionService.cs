/*
 * Sends the workshop's emails over SMTP, reading the settings through _config.Obtener() on each
 * call instead of keeping a copy. Each Enviar…Async method builds a plain-text subject and an HTML
 * body, passing client and workshop values through TextoHtml.Escapar, and then hands both to
 * EnviarAsync. EnviarAsync does the actual send. It turns SMTP and network exceptions into a false
 * result and stores a readable reason in UltimoMotivoDeFallo, which callers should read after a
 * false.
 */
using System.Net;
using System.Net.Mail;

namespace Taller.App.Services;

public class NotificacionService
{
    private ConfiguracionTallerService _config;
    public NotificacionService(ConfiguracionTallerService config)
    {
        _config = config;
    }

    /// <summary>
    /// Only the host and the sender address are required. Port, user, password and SSL are used as
    /// they are, so empty credentials still count as configured.
    /// </summary>
    public bool EstaConfigurado()
    {
        var c = _config.Obtener();
        return !string.IsNullOrWhiteSpace(c.SmtpHost) && !string.IsNullOrWhiteSpace(c.Email);
    }

    /// <summary>
    /// Por qué falló el último envío. Lo pone <see cref="EnviarAsync"/> para que el llamador
    /// pueda decirle al taller algo útil en vez de un "no se pudo" a secas.
    /// </summary>
    public string? UltimoMotivoDeFallo { get; private set; }

    /// <summary>
    /// Every message in this class goes through this method. When EstaConfigurado is false it
    /// returns false before any SMTP work, and UltimoMotivoDeFallo keeps whatever the previous send
    /// left there.
    /// </summary>
    public async Task<bool> EnviarAsync(string destinatario, string asunto, string cuerpoHtml)
    {
        var c = _config.Obtener();
        if (!EstaConfigurado()) return false;
        try
        {
            // Timeout is in milliseconds, so 20000 means 20 seconds. A new client is created and
            // disposed for each message.
            using var smtp = new SmtpClient(c.SmtpHost, c.SmtpPort)
            {
                Credentials = new NetworkCredential(c.SmtpUsuario, c.SmtpPassword),
                EnableSsl = c.SmtpUsarSsl,
                Timeout = 20000
            };
            // The sender is the workshop address from settings. IsBodyHtml makes mail clients
            // render the markup built by the callers instead of showing it as text.
            var msg = new MailMessage(c.Email, destinatario, asunto, cuerpoHtml) { IsBodyHtml = true };
            await smtp.SendMailAsync(msg);
            // Cleared on success so that a reason from an earlier failure is not shown after a
            // good send.
            UltimoMotivoDeFallo = null;
            return true;
        }
        catch (SmtpException ex)
        {
            // This catch must stay above the general Exception one, or SMTP status codes would
            // never be mapped. Codes not listed fall back to a fixed prefix followed by the
            // server's own message.
            UltimoMotivoDeFallo = ex.StatusCode switch
            {
                // Rechazo de la dirección del DESTINATARIO: lo único que el taller puede
                // corregir es el email del cliente, no la configuración SMTP.
                SmtpStatusCode.MailboxBusy or
                SmtpStatusCode.MailboxUnavailable =>
                    "El servidor de correo rechaza la dirección del cliente: revísala en su ficha.",

                // Credenciales o autenticación rechazadas: con Gmail hace falta una
                // contraseña de aplicación, no la de la cuenta.
                SmtpStatusCode.ClientNotPermitted or
                SmtpStatusCode.MustIssueStartTlsFirst =>
                    "El servidor de correo no acepta el usuario o la contraseña: revisa la configuración SMTP en Ajustes (con Gmail hace falta una contraseña de aplicación).",

                _ => "No se pudo enviar el email: " + ex.Message
            };
            return false;
        }
        catch (Exception ex)
        {
            // Sin red, host inexistente, timeout…
            UltimoMotivoDeFallo = "No se pudo enviar el email: " + ex.Message;
            return false;
        }
    }

    public Task<bool> EnviarVehiculoListoAsync(string email, string clienteNombre, string matricula)
    {
        var c = _config.Obtener();
        var asunto = $"Su vehículo {matricula} está listo — {c.NombreTaller}";
        var cuerpo = CuerpoVehiculoListoParaPruebas(_config, clienteNombre, matricula);
        return EnviarAsync(email, asunto, cuerpo);
    }

    /// <summary>
    /// It is static and takes the config service as an argument, so the body can be built without a
    /// NotificacionService. EnviarVehiculoListoAsync calls it with its own _config, so the sent
    /// email uses this same HTML.
    /// </summary>
    internal static string CuerpoVehiculoListoParaPruebas(ConfiguracionTallerService config, string clienteNombre, string matricula)
    {
        var cfg = config.Obtener();
        return $"<p>Estimado/a <b>{TextoHtml.Escapar(clienteNombre)}</b>,</p>" +
               $"<p>Su vehículo <b>{TextoHtml.Escapar(matricula)}</b> ya está listo para recoger en nuestro taller.</p>" +
               $"<p>Teléfono: {TextoHtml.Escapar(cfg.Telefono)}</p>" +
               $"<p>Un saludo,<br/><b>{TextoHtml.Escapar(cfg.NombreTaller)}</b></p>";
    }

    public Task<bool> EnviarTrabajoIniciadoAsync(string email, string clienteNombre, string matricula, string descripcion)
    {
        var c = _config.Obtener();
        var asunto = $"Hemos empezado el trabajo en su vehículo {matricula}";
        var cuerpo = $"<p>Estimado/a <b>{TextoHtml.Escapar(clienteNombre)}</b>,</p>" +
                     $"<p>Hemos comenzado el siguiente trabajo en su <b>{TextoHtml.Escapar(matricula)}</b>:</p>" +
                     $"<p><i>{TextoHtml.Escapar(descripcion)}</i></p>" +
                     $"<p>Un saludo,<br/><b>{TextoHtml.Escapar(c.NombreTaller)}</b></p>";
        return EnviarAsync(email, asunto, cuerpo);
    }

    public Task<bool> EnviarRecordatorioITVAsync(string email, string clienteNombre, string matricula, DateTime fechaITV)
    {
        var c = _config.Obtener();
        var asunto = $"Recordatorio ITV — {matricula}";
        // The date uses the dd/MM/yyyy custom format, and in a custom format the slash is the
        // current culture's date separator.
        var cuerpo = $"<p>Estimado/a <b>{TextoHtml.Escapar(clienteNombre)}</b>,</p>" +
                     $"<p>Le recordamos que la ITV de su vehículo <b>{TextoHtml.Escapar(matricula)}</b> vence el <b>{fechaITV:dd/MM/yyyy}</b>.</p>" +
                     $"<p>Llámenos para reservar cita: {TextoHtml.Escapar(c.Telefono)}</p>" +
                     $"<p>Un saludo,<br/><b>{TextoHtml.Escapar(c.NombreTaller)}</b></p>";
        return EnviarAsync(email, asunto, cuerpo);
    }

    // Envia el presupuesto pendiente de aprobacion del cliente, con botones Aceptar / Rechazar.
    public Task<bool> EnviarPresupuestoParaAprobarAsync(string email, string clienteNombre,
        string numeroPresupuesto, decimal total, DateTime? validezHasta,
        string urlAceptar, string urlRechazar)
    {
        var cfg = _config.Obtener();
        var asunto = $"Presupuesto {numeroPresupuesto} — {cfg.NombreTaller}";
        // With no validity date this paragraph is an empty string, but the newline after it is
        // still added to the body.
        var validez = validezHasta.HasValue
            ? $"<p>Este presupuesto es válido hasta el <b>{validezHasta.Value:dd/MM/yyyy}</b>.</p>"
            : "";
        // total:0.00 always shows two decimals, so 1234.5 becomes 1234.50, using the current
        // culture's decimal separator. Each URL is escaped and appears twice: in the button href
        // and as plain text for mail clients that don't render the buttons.
        var cuerpo =
            $"<p>Estimado/a <b>{TextoHtml.Escapar(clienteNombre)}</b>,</p>\n" +
            $"<p>Le enviamos el presupuesto <b>{TextoHtml.Escapar(numeroPresupuesto)}</b> " +
            $"por un importe de <b>{total:0.00} €</b> (IVA incluido).</p>\n" +
            validez + "\n" +
            $"<p>Puede aceptarlo o rechazarlo directamente desde este email:</p>\n" +
            $"<table cellpadding=\"0\" cellspacing=\"0\" style=\"margin:24px 0\">\n" +
            $"  <tr>\n" +
            $"    <td style=\"padding-right:12px\">\n" +
            $"      <a href=\"{TextoHtml.Escapar(urlAceptar)}\" style=\"background:#15803d;color:#fff;text-decoration:none;\n" +
            $"         padding:12px 28px;border-radius:6px;font-size:15px;font-weight:600;display:inline-block\">\n" +
            $"        ✅ Aceptar presupuesto\n" +
            $"      </a>\n" +
            $"    </td>\n" +
            $"    <td>\n" +
            $"      <a href=\"{TextoHtml.Escapar(urlRechazar)}\" style=\"background:#991b1b;color:#fff;text-decoration:none;\n" +
            $"         padding:12px 28px;border-radius:6px;font-size:15px;font-weight:600;display:inline-block\">\n" +
            $"        ❌ Rechazar presupuesto\n" +
            $"      </a>\n" +
            $"    </td>\n" +
            $"  </tr>\n" +
            $"</table>\n" +
            $"<p style=\"color:#666;font-size:13px\">\n" +
            $"  Si los botones no funcionan, copie y pegue estos enlaces en su navegador:<br>\n" +
            $"  Aceptar: {TextoHtml.Escapar(urlAceptar)}<br>\n" +
            $"  Rechazar: {TextoHtml.Escapar(urlRechazar)}\n" +
            $"</p>\n" +
            $"<p>Si tiene alguna duda, no dude en contactarnos.<br>\n" +
            $"Un saludo,<br><b>{TextoHtml.Escapar(cfg.NombreTaller)}</b><br>{TextoHtml.Escapar(cfg.Telefono)}</p>";
        return EnviarAsync(email, asunto, cuerpo);
    }

    // ——————————————— Email de seguimiento del estado de la reparación ———————————————

    /// <summary>
    /// Aviso con el enlace por el que el cliente sigue el estado de la reparación.
    /// </summary>
    public Task<bool> EnviarSeguimientoAsync(string email, string clienteNombre,
        string matricula, string urlSeguimiento)
    {
        var cfg = _config.Obtener();
        var asunto = $"Sigue el estado de tu vehículo {matricula} — {cfg.NombreTaller}";
        // The tracking URL is escaped and placed both in the button link and as visible text below
        // it.
        var cuerpo =
            $"<p>Estimado/a <b>{TextoHtml.Escapar(clienteNombre)}</b>,</p>\n" +
            $"<p>Ya puedes seguir el estado de la reparación de tu vehículo " +
            $"<b>{TextoHtml.Escapar(matricula)}</b> en tiempo real:</p>\n" +
            $"<p style=\"margin:24px 0\">\n" +
            $"  <a href=\"{TextoHtml.Escapar(urlSeguimiento)}\" style=\"background:#2563eb;color:#fff;text-decoration:none;\n" +
            $"     padding:12px 28px;border-radius:6px;font-size:15px;font-weight:600;display:inline-block\">\n" +
            $"    🔧 Ver estado de mi vehículo\n" +
            $"  </a>\n" +
            $"</p>\n" +
            $"<p style=\"color:#666;font-size:13px\">Si el botón no funciona, copia y pega este enlace: " +
            $"{TextoHtml.Escapar(urlSeguimiento)}</p>\n" +
            $"<p>Un saludo,<br/><b>{TextoHtml.Escapar(cfg.NombreTaller)}</b></p>";
        return EnviarAsync(email, asunto, cuerpo);
    }

    // ——————————————— Recordatorio de una revisión concreta ———————————————

    /// <summary>
    /// Aviso al cliente de que le toca una revisión o el cambio de una pieza.
    /// <paramref name="tipo"/> es el nombre ya en español ("cambio de aceite", "ITV"…).
    /// </summary>
    public Task<bool> EnviarRecordatorioRevisionAsync(string email, string clienteNombre,
        string matricula, DateTime fecha, string tipo)
    {
        var cfg = _config.Obtener();
        // Only whole days are compared, because the time of fecha is dropped and Today is
        // midnight. For example, tomorrow at 09:00 gives 1 and "mañana", and today gives 0 and
        // "hoy". Past dates, which are negative, and dates two or more days away show the
        // formatted date.
        var diasHasta = (fecha.Date - DateTime.Today).Days;
        var cuando = diasHasta switch
        {
            1 => "mañana",
            0 => "hoy",
            _ => $"el {fecha:dd/MM/yyyy}"
        };

        var asunto = $"Recordatorio: {tipo} de {matricula} — {fecha:dd/MM/yyyy}";
        // If Telefono is null the workshop name is shown in its place. An empty phone string is
        // not null, so it stays empty.
        var cuerpo =
            $"<p>Estimado/a <b>{TextoHtml.Escapar(clienteNombre)}</b>,</p>" +
            $"<p>Le recordamos que el vehículo <b>{TextoHtml.Escapar(matricula)}</b> " +
            $"tiene <b>{TextoHtml.Escapar(tipo)}</b> {cuando}.</p>" +
            $"<p>Llámenos para reservar cita: <b>{TextoHtml.Escapar(cfg.Telefono ?? cfg.NombreTaller)}</b></p>" +
            $"<p>Un saludo,<br/><b>{TextoHtml.Escapar(cfg.NombreTaller)}</b></p>";

        return EnviarAsync(email, asunto, cuerpo);
    }

    // ——————————————— Confirmación de cita al cliente ———————————————

    /// <summary>Email al cliente confirmándole su cita.</summary>
    public Task<bool> EnviarConfirmacionCitaAsync(string email, string clienteNombre,
        string matricula, DateTime fechaHora)
    {
        var cfg = _config.Obtener();
        // HH:mm is the 24-hour clock, so an afternoon appointment appears as 17:30 rather than
        // 5:30.
        var asunto = $"Cita confirmada — {fechaHora:dd/MM/yyyy HH:mm}";
        var cuerpo =
            $"<p>Estimado/a <b>{TextoHtml.Escapar(clienteNombre)}</b>,</p>" +
            $"<p>Su cita para el vehículo <b>{TextoHtml.Escapar(matricula)}</b> está confirmada para el " +
            $"<b>{fechaHora:dd/MM/yyyy} a las {fechaHora:HH:mm}</b>.</p>" +
            $"<p>Un saludo,<br/><b>{TextoHtml.Escapar(cfg.NombreTaller)}</b></p>";
        return EnviarAsync(email, asunto, cuerpo);
    }
}
