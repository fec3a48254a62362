/*
 * Sends automatic reminders about upcoming ITV or service dates to customers who accept
 * communications. Iniciar starts a timer that runs EjecutarAsync once a day. Each run loads the
 * matching vehicles and handles each of the two dates separately. For each date it calls
 * ReclamarAsync first, then EnviarAsync, then DevolverAsync if nothing was sent, and
 * MarcarBajaAsync if WhatsApp reported the number as unsubscribed. Any exception ends the run and
 * is appended to a log file.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Taller.Data;

namespace Taller.App.Services;

public partial class RecordatorioRevisionService
{
    /// <summary>
    /// Root provider. Each run opens its own scope, so the scoped services are never shared between
    /// runs.
    /// </summary>
    private readonly IServiceProvider _services;
    private Timer? _timer;

    public RecordatorioRevisionService(IServiceProvider services) => _services = services;

    public void Iniciar()
    {
        // The first run starts 60 seconds after Iniciar and then repeats every 24 hours. The task
        // is discarded, so its errors are only handled by the catch inside EjecutarAsync.
        _timer = new Timer(_ => _ = EjecutarAsync(), null, TimeSpan.FromSeconds(60), TimeSpan.FromHours(24));
    }

    public void Detener() => _timer?.Dispose();

    internal async Task EjecutarAsync()
    {
        try
        {
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<TallerDbContext>();
            var waSvc = scope.ServiceProvider.GetRequiredService<WhatsAppService>();
            var notif = scope.ServiceProvider.GetRequiredService<NotificacionService>();
            // This service is optional and may be null. When it is null, sends still happen but no
            // activity entry is written.
            var actividad = scope.ServiceProvider.GetService<ActividadService>();
            var cfg = scope.ServiceProvider.GetRequiredService<ConfiguracionTallerService>().Obtener();

            var hoy = DateTime.Today;
            // The window includes both ends: dates from today through today + 30 days qualify, and
            // past dates never do.
            var umbral = hoy.AddDays(30);
            var cooldown = hoy.AddDays(-25); // evitar reenviar en 25 días

            // The query picks a vehicle if either date is in the window. The loop checks each date
            // again, so a vehicle matching on one date gets no reminder for the other.
            var candidatos = await db.Vehiculos
                .Include(v => v.Cliente)
                .Where(v => v.Cliente != null
                         && v.Cliente.AceptaComunicaciones
                         && !v.Cliente.Anonimizado
                         && ((v.FechaITV != null && v.FechaITV.Value.Date >= hoy && v.FechaITV.Value.Date <= umbral)
                         || (v.FechaProximaRevision != null && v.FechaProximaRevision.Value.Date >= hoy && v.FechaProximaRevision.Value.Date <= umbral)))
                .ToListAsync();

            foreach (var v in candidatos)
            {
                var cliente = v.Cliente!;
                var telefono = cliente.Telefono;
                var email = cliente.Email;

                // ITV. El aviso se reclama antes de enviar para no duplicarlo.
                if (v.FechaITV is { } itv && itv.Date >= hoy && itv.Date <= umbral
                    && await ReclamarAsync(db, v.Id, hoy, cooldown, esItv: true))
                {
                    var (enviado, seDioDeBaja) = await EnviarAsync(cfg, waSvc, notif, telefono, email, cliente.Nombre, v.Matricula, itv, "ITV");
                    // If no channel delivered, the claim is returned, so a later run can try this
                    // reminder again.
                    if (!enviado)
                        await DevolverAsync(db, v.Id, esItv: true);
                    // This is checked separately from delivery, so the customer can be marked as
                    // unsubscribed even when the email fallback went out.
                    if (seDioDeBaja)
                        await MarcarBajaAsync(db, cliente.Id);
                    if (enviado && actividad != null)
                        await actividad.RegistrarAsync("Envió recordatorio de ITV", $"{v.Matricula} · {cliente.Nombre}", ActividadService.UsuarioAutomatico);
                }

                if (v.FechaProximaRevision is { } rev && rev.Date >= hoy && rev.Date <= umbral
                    && await ReclamarAsync(db, v.Id, hoy, cooldown, esItv: false))
                {
                    var (enviado, seDioDeBaja) = await EnviarAsync(cfg, waSvc, notif, telefono, email, cliente.Nombre, v.Matricula, rev, "revisión");
                    if (!enviado)
                        await DevolverAsync(db, v.Id, esItv: false);
                    if (seDioDeBaja)
                        await MarcarBajaAsync(db, cliente.Id);
                    if (enviado && actividad != null)
                        await actividad.RegistrarAsync("Envió recordatorio de revisión", $"{v.Matricula} · {cliente.Nombre}", ActividadService.UsuarioAutomatico);
                }
            }
        }
        catch (Exception ex)
        {
            // The log goes to a folder under the user's application data directory. One exception
            // stops the remaining vehicles for that run.
            var logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlneNix", "recordatorios_error.log");
            System.IO.File.AppendAllText(logPath, $"[{DateTime.Now}] {ex}\n\n");
        }
    }

    /// <summary>Prueba WhatsApp y, si no llega, email. Devuelve si alguno salió.</summary>
    private static async Task<ResultadoEnvio> EnviarAsync(ConfiguracionTaller cfg, WhatsAppService waSvc, NotificacionService notif,
        string? telefono, string? email, string nombre, string? matricula, DateTime fecha, string tipo)
    {
        var enviado = false;
        var seDioDeBaja = false;
        // WhatsApp is tried only when the setting is on, the service is configured and the phone
        // is not blank.
        if (cfg.WhatsAppRecordatoriosRevision && waSvc.EstaConfigurado() && !string.IsNullOrWhiteSpace(telefono))
        {
            enviado = await waSvc.EnviarRecordatorioRevisionAsync(telefono!, nombre, matricula, fecha, tipo);
            // This reads the service's last failure reason, so it must run right after this send.
            seDioDeBaja = SeDioDeBaja(waSvc);
        }
        // Email is a fallback only when WhatsApp did not deliver. It never affects seDioDeBaja.
        if (!enviado && cfg.EmailRecordatoriosRevision && notif.EstaConfigurado() && !string.IsNullOrWhiteSpace(email))
            enviado = await notif.EnviarRecordatorioRevisionAsync(email!, nombre, matricula, fecha, tipo);
        return new ResultadoEnvio(enviado, seDioDeBaja);
    }

    /// <summary>¿Falló el envío porque el número figura de baja en WhatsApp?</summary>
    private static bool SeDioDeBaja(WhatsAppService waSvc) =>
        waSvc.UltimoMotivoDeFallo?.Contains("dio de BAJA", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// The callers deconstruct this into (enviado, seDioDeBaja).
    /// </summary>
    private record ResultadoEnvio(bool Enviado, bool SeDioDeBaja);
}
