using System.IO;
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

/// <summary>
/// Atiende los enlaces «Aceptar / Rechazar presupuesto» que recibe el cliente por email o WhatsApp.
/// Escucha en el puerto de la configuración (PuertoAprobacion, 8547 por defecto); los enlaces se forman
/// con la IP pública del taller (IpPublicaAprobacion), que el router debe redirigir a este equipo:
/// http://{IpPublicaAprobacion}:{PuertoAprobacion}/aprobacion/{token}/aceptar (o /rechazar).
/// Al abrir el enlace se muestra el presupuesto y un botón de confirmar (un GET no cambia nada, así
/// que un antivirus de correo que abra el enlace no responde por el cliente); al confirmar, la
/// respuesta se aplica con <see cref="AprobacionTokenRepository.ResponderAsync"/>.
/// </summary>
public class AprobacionHttpService
{
    /// <summary>
    /// The listener prefix needs this trailing slash; every path under it reaches AtenderAsync.
    /// </summary>
    private const string Ruta = "/aprobacion/";

    private readonly IServiceProvider _services;
    private readonly ConfiguracionTallerService _config;
    private HttpListener? _listener;

    public AprobacionHttpService(IServiceProvider services, ConfiguracionTallerService config)
    {
        _services = services;
        _config = config;
    }

    public void Iniciar()
    {
        // A second call while a listener is open does nothing; Detener clears the field so Iniciar
        // can open a new one.
        if (_listener != null) return;
        var listener = new HttpListener();
        // "+" binds the port for any host name, so the link works through the router's public IP.
        listener.Prefixes.Add($"http://+:{_config.Obtener().PuertoAprobacion}{Ruta}");
        try
        {
            listener.Start();
        }
        catch (Exception ex)
        {
            // Sin permiso para el puerto (reserva de URL) o puerto ocupado: los enlaces no se atienden, el resto sigue.
            Anotar("No se pudo abrir el puerto de aprobaciones: " + ex.Message);
            // Releases the listener that failed to start; _listener stays null, so a later Iniciar
            // can try again.
            listener.Close();
            return;
        }
        _listener = listener;
        _ = Task.Run(() => EscucharAsync(listener));
    }

    public void Detener()
    {
        var listener = _listener;
        _listener = null;
        try { listener?.Close(); } catch { }
    }

    private async Task EscucharAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed, and that ends the loop.
            try { ctx = await listener.GetContextAsync(); }
            catch { return; } // Detener() cierra el listener
            // Each request runs on its own task, so a slow client does not hold up the accept
            // loop.
            _ = Task.Run(() => AtenderAsync(ctx));
        }
    }

    private async Task AtenderAsync(HttpListenerContext ctx)
    {
        try
        {
            // /aprobacion/{token}/{aceptar|rechazar}
            var ruta = ctx.Request.Url!.AbsolutePath;
            // Example: "/aprobacion/abc/aceptar" gives "abc/aceptar" and then ["abc", "aceptar"];
            // a path with nothing after the prefix gives [""] and ends in 404.
            var partes = (ruta.Length > Ruta.Length ? ruta[Ruta.Length..] : "").Trim('/').Split('/');
            // Any other segment count or verb gets null. The comparison is case-sensitive, so
            // "Aceptar" is rejected.
            bool? aceptar = partes.Length == 2 ? partes[1] switch { "aceptar" => true, "rechazar" => false, _ => null } : null;
            if (aceptar is null)
            {
                await ResponderAsync(ctx, 404, "Enlace no válido", "<p>Este enlace no es válido.</p>");
                return;
            }
            var token = partes[0];
            var accion = aceptar.Value ? "aceptar" : "rechazar";

            // Each request gets its own scope, so scoped services are never shared between
            // requests.
            using var scope = _services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<AprobacionTokenRepository>();

            // Only a POST changes anything. A GET or any other method only shows the confirmation
            // page.
            if (ctx.Request.HttpMethod == "POST")
            {
                var ip = ctx.Request.RemoteEndPoint?.Address.ToString() ?? "";
                // Whether the token still counts is decided by the repository; false shows the
                // same not-valid page.
                var ok = await repo.ResponderAsync(token, aceptar.Value ? EstadoAprobacion.Aceptado : EstadoAprobacion.Rechazado, ip);
                await ResponderAsync(ctx, 200, ok ? "Respuesta registrada" : "Enlace no válido", ok
                    ? $"<p>Gracias. Hemos registrado que ha decidido <b>{accion}</b> el presupuesto.</p>"
                    : NoValido());
                return;
            }

            var t = await repo.ObtenerPorTokenAsync(token);
            // Unknown, already answered and expired tokens all get the same page, without saying
            // which one it was.
            if (t is null || t.Estado != EstadoAprobacion.Pendiente || DateTime.Now > t.FechaExpiracion)
            {
                await ResponderAsync(ctx, 200, "Enlace no válido", NoValido());
                return;
            }
            var p = t.Presupuesto;
            await ResponderAsync(ctx, 200, $"Presupuesto {p?.Numero}",
                $"<p>Presupuesto <b>{TextoHtml.Escapar(p?.Numero)}</b> por <b>{p?.Total:0.00} €</b> (IVA incluido).</p>" +
                $"<form method=\"post\"><button type=\"submit\" style=\"padding:12px 28px;font-size:15px\">" +
                $"Confirmar: {(aceptar.Value ? "✅ aceptar" : "❌ rechazar")} el presupuesto</button></form>");
        }
        catch (Exception ex)
        {
            Anotar("Error al atender un enlace de aprobación: " + ex);
            // The response may already be half written or closed, so a second failure is
            // swallowed.
            try { await ResponderAsync(ctx, 500, "Error", "<p>No se ha podido registrar su respuesta. Inténtelo más tarde o llame al taller.</p>"); }
            catch { }
        }
    }

    private string NoValido()
    {
        var cfg = _config.Obtener();
        return "<p>Este enlace ya no es válido: ha caducado, ya se respondió o el presupuesto se ha modificado.</p>" +
               $"<p>Si tiene dudas, llame a {TextoHtml.Escapar(cfg.NombreTaller)}: {TextoHtml.Escapar(cfg.Telefono)}.</p>";
    }

    private async Task ResponderAsync(HttpListenerContext ctx, int estado, string titulo, string cuerpo)
    {
        // cuerpo goes in unescaped: callers must escape any data they put into it.
        var html = $"<!DOCTYPE html><html lang=\"es\"><head><meta charset=\"utf-8\">" +
                   $"<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>{TextoHtml.Escapar(titulo)}</title></head>" +
                   $"<body style=\"font-family:sans-serif;max-width:560px;margin:40px auto;padding:0 16px\">" +
                   $"<h2>{TextoHtml.Escapar(_config.Obtener().NombreTaller)}</h2>{cuerpo}</body></html>";
        var bytes = Encoding.UTF8.GetBytes(html);
        ctx.Response.StatusCode = estado;
        ctx.Response.ContentType = "text/html; charset=utf-8";
        // Uses the UTF-8 byte count, not the string length, because "€" and the emoji take several
        // bytes.
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    private static void Anotar(string texto)
    {
        try
        {
            File.AppendAllText(Path.Combine(CarpetaDatos.Raiz(), "aprobaciones_error.log"), $"[{DateTime.Now}] {texto}\n");
        }
        catch { }
    }
}
