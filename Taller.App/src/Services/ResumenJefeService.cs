using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

/// <summary>
/// El resumen para el jefe, automático. Cada día (o una vez a la semana, si lo prefiere)
/// le llega un resumen de cómo está el taller: lo que se facturó, lo pendiente de cobrar,
/// y si hay OTs o presupuestos esperando.
///
/// Es re-entrante, con sello para no repetir, y un reclamo del sello para que dos
/// ejecuciones simultáneas no envíen el mensaje dos veces. El sello es "resumen-jefe".
///
/// Es oportunista: solo envía cuando la app está abierta. Si es diario y se le pasó la hora,
/// en cuanto vuelve a abrir hoy se lo envía.
///
/// El texto se arma contra la BBDD en el momento del envío, no de algo guardado — así refleja
/// el estado real en el momento en que llega.
/// </summary>
public class ResumenJefeService
{
    private readonly IServiceProvider _services;
    private System.Threading.Timer? _timer;
    private const string ClaveSello = "resumen-jefe";

    public ResumenJefeService(IServiceProvider services) { _services = services; }

    public void Iniciar()
    {
        // Dos minutos tras arrancar, y luego cada 30 min.
        _timer = new System.Threading.Timer(async _ => await EjecutarSiTocaAsync(),
            null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(30));
    }

    public void Detener() => _timer?.Dispose();

    internal async Task EjecutarSiTocaAsync()
    {
        // The timer callback is an async void lambda, so this catch must hold every failure. An
        // exception that escaped it would go unhandled on the thread pool.
        try
        {
            using var scope = _services.CreateScope();
            var cfg = scope.ServiceProvider.GetRequiredService<ConfiguracionTallerService>().Obtener();
            if (!cfg.ResumenJefeActivo) return;

            var ahora   = DateTime.Now;
            // Any value other than "Semanal" (case ignored), null included, means daily.
            bool semanal = string.Equals(cfg.ResumenJefeFrecuencia, "Semanal", StringComparison.OrdinalIgnoreCase);

            var db = scope.ServiceProvider.GetRequiredService<TallerDbContext>();
            var sellos = new SellosEnvioRepository(db);

            var ultimo = await sellos.UltimoEnvioAsync(ClaveSello);
            if (!TocaEnviar(ahora, cfg.ResumenJefeHora, semanal, ultimo)) return;

            // This is the lower bound handed to the claim. It is midnight today for daily runs and
            // five days back for weekly runs: on a Wednesday that is the previous Friday at 00:00.
            var desde = semanal ? ahora.Date.AddDays(-5) : ahora.Date;

            // A slow run and the next 30-minute tick can overlap. Only the run that wins the claim
            // goes on to compose and send.
            if (!await sellos.ReclamarAsync(ClaveSello, ahora, desde)) return;
            // If there was no earlier send, releasing the claim restores DateTime.MinValue.
            var selloAnterior = ultimo ?? DateTime.MinValue;

            var (asunto, cuerpoHtml, textoPlano) = await ComponerAsync(db, cfg, semanal);

            // A null channel means Email. Any value not listed here matches neither branch, so
            // nothing is sent. With hayCanal still false, the claim is kept. The same holds when
            // the chosen channel is not configured.
            string canal = cfg.ResumenJefeCanal ?? "Email";
            bool enviado = false, hayCanal = false;

            if (canal is "Email" or "Ambos")
            {
                var notifier = scope.ServiceProvider.GetRequiredService<NotificacionService>();
                var email = string.IsNullOrWhiteSpace(cfg.ResumenJefeEmail) ? cfg.Email : cfg.ResumenJefeEmail;
                if (notifier.EstaConfigurado() && !string.IsNullOrWhiteSpace(email))
                {
                    hayCanal = true;
                    // |= does not short-circuit, so with "Ambos" the WhatsApp send still runs
                    // after an Email success. One channel succeeding counts as sent.
                    enviado |= await notifier.EnviarAsync(email, asunto, cuerpoHtml);
                }
            }
            if (canal is "WhatsApp" or "Ambos")
            {
                var whatsapp = scope.ServiceProvider.GetRequiredService<WhatsAppService>();
                var licencia = scope.ServiceProvider.GetRequiredService<LicenciaService>();
                var tel = string.IsNullOrWhiteSpace(cfg.ResumenJefeTelefono) ? cfg.Telefono : cfg.ResumenJefeTelefono;
                if (licencia.TieneFuncion("WhatsApp") && whatsapp.EstaConfigurado() && !string.IsNullOrWhiteSpace(tel))
                {
                    hayCanal = true;
                    enviado |= await whatsapp.EnviarMensajeAsync(tel, textoPlano);
                }
            }

            // Si había canal configurado pero no se envió nada, se devuelve el sello para que
            // se reintente en la próxima vuelta.
            if (!enviado && hayCanal)
                await sellos.LiberarAsync(ClaveSello, selloAnterior);

            if (enviado)
                await (scope.ServiceProvider.GetService<ActividadService>()
                    is { } act ? act.RegistrarAsync(semanal ? "Envió el resumen semanal al jefe" : "Envió el resumen diario al jefe", $"canal: {canal}", ActividadService.UsuarioAutomatico) : Task.CompletedTask);
        }
        catch (Exception ex)
        {
            // Solo a fichero: el resumen no debe molestar al usuario si falla por red.
            var ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OrdenMotor", "resumen_jefe_error.log");
            try { File.AppendAllText(ruta, $"[{DateTime.Now}] {ex}\n\n"); } catch { }
        }
    }

    /// <summary>
    /// Si toca mandar el resumen ahora.
    /// </summary>
    internal static bool TocaEnviar(DateTime ahora, int horaConfigurada, bool semanal, DateTime? ultimo)
    {
        if (semanal)
        {
            // Al menos seis días desde el último envío, y que haya pasado la hora configurada
            // contando desde el lunes de esta semana.
            if (ultimo.HasValue && (ahora.Date - ultimo.Value.Date).TotalDays < 6) return false;
            var diasDesdeLunes = ((int)ahora.DayOfWeek + 6) % 7;  // domingo → 6, lunes → 0, …
            var lunes = ahora.Date.AddDays(-diasDesdeLunes);       // lunes de esta semana, 00:00
            // With hour 9, the weekly window opens on Monday at 09:00 and stays open all week, so
            // an app first opened on Thursday sends then. After a Wednesday send, the next Monday
            // is only 5 days on and is skipped; the send happens on Tuesday.
            return ahora >= lunes.AddHours(horaConfigurada);
        }
        else
        {
            bool yaMandadoHoy = ultimo.HasValue && ultimo.Value.Date == ahora.Date;
            if (yaMandadoHoy) return false;
            // Past the hour it always sends. Example with hour 10 before that hour: on Thursday at
            // 08:00 it sends if the last send was on Tuesday or earlier. After a Wednesday send it
            // waits until 10:00.
            if (ahora >= ahora.Date.AddHours(horaConfigurada)) return true;
            // Antes de la hora solo sale si nunca se envió o hace más de un día que no se envía,
            // y nunca antes de las 7.
            return (!ultimo.HasValue || ultimo.Value.Date < ahora.Date.AddDays(-1))
                && ahora.Hour >= 7;
        }
    }

    /// <summary>
    /// Monta el asunto, el HTML y el texto plano del resumen contando en la BBDD lo que hay
    /// ahora mismo.
    /// </summary>
    internal static async Task<(string Asunto, string Html, string Texto)> ComponerAsync(
        TallerDbContext db, ConfiguracionTaller cfg, bool semanal)
    {
        var hoy   = DateTime.Today;
        // Weekly covers 00:00 seven days ago up to now, that is today plus the seven days before.
        // This window is separate from the claim bound used in EjecutarSiTocaAsync.
        var desde = semanal ? hoy.AddDays(-7) : hoy;

        // Total de lo facturado en el rango: se traen los totales y se suman en cliente.
        var totalesFac = await db.Facturas
            .Where(f => f.FechaEmision >= desde && f.Estado != EstadoFactura.Anulada)
            .Select(f => f.Total)
            .ToListAsync();
        // The EF Core SQLite provider cannot translate Sum over decimal, so the totals are summed
        // in memory.
        decimal facturado = totalesFac.Sum();
        int numFacturas   = await db.Facturas.CountAsync(f => f.FechaEmision >= desde && f.Estado != EstadoFactura.Anulada);

        // Pendiente de cobro: saldo de las facturas emitidas o vencidas, calculado en cliente.
        var pendientesCobro = await db.Facturas
            .Where(f => f.Estado == EstadoFactura.Emitida || f.Estado == EstadoFactura.VencidaSinPagar)
            .Select(f => new { f.Total, f.ImportePagado, f.Estado, f.FechaVencimiento })
            .ToListAsync();
        // A null ImportePagado counts as 0. Overpaid invoices (Pendiente ≤ 0) are dropped rather
        // than lowering the total. An Emitida invoice whose due date is before today also counts
        // as overdue.
        var pendientesCalc = pendientesCobro
            .Select(f => new
            {
                Pendiente = f.Total - (f.ImportePagado ?? 0m),
                Vencida   = f.Estado == EstadoFactura.VencidaSinPagar ||
                            (f.FechaVencimiento != null && f.FechaVencimiento.Value.Date < hoy)
            })
            .Where(p => p.Pendiente > 0)
            .ToList();
        decimal pendiente = pendientesCalc.Sum(p => p.Pendiente);
        // Overdue is a subset of pending, so it is never larger.
        decimal vencido   = pendientesCalc.Where(p => p.Vencida).Sum(p => p.Pendiente);

        // OTs terminadas pero sin facturar todavía
        int otsSinFacturar = await db.OrdenesTrabajo.CountAsync(o =>
            o.Estado == EstadoOT.Finalizado || o.Estado == EstadoOT.Entregado);

        // Articulos bajo mínimo
        int bajoMinimo = await db.Articulos.CountAsync(a =>
            a.Activo && a.StockMinimo > 0 && a.StockActual <= a.StockMinimo);

        // Presupuestos aceptados pero sin OT
        int presupuestosSinOt = await db.Presupuestos.CountAsync(p =>
            p.Estado == EstadoPresupuesto.Aceptado && p.OrdenTrabajoId == null);

        string periodo = semanal ? "la última semana" : "hoy";
        string negocio = string.IsNullOrWhiteSpace(cfg.NombreTaller) ? "tu taller" : cfg.NombreTaller;
        string asunto = semanal ? $"Resumen semanal de {negocio}" : $"Resumen de {negocio} — {hoy:dd/MM/yyyy}";

        string texto = $"📊 {asunto}\n\n"
            + $"• Facturado {periodo}: {EnEuros(facturado)} ({numFacturas} fact.)\n"
            + $"• Pendiente de cobro: {EnEuros(pendiente)} (vencido: {EnEuros(vencido)})\n"
            + $"• OTs terminadas sin facturar: {otsSinFacturar}\n"
            + $"• Presupuestos aceptados sin OT: {presupuestosSinOt}\n"
            + $"• Artículos bajo mínimo: {bajoMinimo}";
        string html = $"<h2 style='margin:0 0 12px'>📊 {asunto}</h2><table style='font-size:15px;line-height:1.8'>"
            + $"<tr><td>Facturado {periodo}:</td><td style='text-align:right;font-weight:600'>&nbsp;{EnEuros(facturado)} <span style='color:#888'>({numFacturas} fact.)</span></td></tr>"
            + $"<tr><td>Pendiente de cobro:</td><td style='text-align:right;font-weight:600'>&nbsp;{EnEuros(pendiente)}</td></tr>"
            + $"<tr><td>&nbsp;&nbsp;de ello vencido:</td><td style='text-align:right;color:#C0392B'>&nbsp;{EnEuros(vencido)}</td></tr>"
            + $"<tr><td>OTs terminadas sin facturar:</td><td style='text-align:right;font-weight:600'>&nbsp;{otsSinFacturar}</td></tr>"
            + $"<tr><td>Presupuestos aceptados sin OT:</td><td style='text-align:right;font-weight:600'>&nbsp;{presupuestosSinOt}</td></tr>"
            + $"<tr><td>Artículos bajo mínimo:</td><td style='text-align:right;font-weight:600'>&nbsp;{bajoMinimo}</td></tr>"
            + "</table>"
            + "<p style='color:#888;font-size:12px;margin-top:16px'>Resumen automático de OrdenMotor. Puedes desactivarlo en Configuración.</p>";

        return (asunto, html, texto);
    }

    // Importe con 2 decimales y el símbolo del euro.
    internal static string EnEuros(decimal v) => v.ToString("N2") + " €";
}
