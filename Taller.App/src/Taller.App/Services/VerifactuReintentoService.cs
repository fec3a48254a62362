using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Taller.App.Services;

/// <summary>
/// Reenvía periódicamente los registros VERI*FACTU que quedaron sin enviar —por
/// estar sin conexión cuando se emitieron, o por un error puntual—.
///
/// Lee todo de la base de datos en el momento de ejecutarse, así que no depende
/// de qué factura se esté mirando ni de qué pestaña esté activa.
/// </summary>
public class VerifactuReintentoService
{
    // El envío ya se intenta en el momento de facturar; esto solo son
    // reintentos de lo que aquel primer envío no consiguió enviar. Cada hora
    // basta.
    private readonly IServiceProvider _services;
    private Timer? _timer;

    public VerifactuReintentoService(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// The timer discards the task returned by EjecutarAsync, which is why that method catches
    /// every exception itself.
    /// </summary>
    public void Iniciar()
    {
        // 90 s tras abrir el programa, no al instante, para no cargar el arranque.
        _timer = new Timer(_ => _ = EjecutarAsync(),
            null, TimeSpan.FromSeconds(90), TimeSpan.FromHours(1));
    }

    /// <summary>
    /// Stops future runs. A run already in progress is not awaited.
    /// </summary>
    public void Detener() => _timer?.Dispose();

    private async Task EjecutarAsync()
    {
        try
        {
            // A new scope for each run, so every retry gets fresh scoped services rather than ones
            // held since startup.
            using var scope = _services.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<VerifactuService>();
            await svc.ReintentarPendientesAsync();
        }
        catch (Exception ex)
        {
            // Si esto empieza a fallar de forma repetida, debe quedar constancia.
            var ruta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AlneNix", "verifactu_reintentos_error.log");
            // Appends, so the log accumulates every failure with its time and full exception text.
            File.AppendAllText(ruta, $"[{DateTime.Now}] {ex}\n\n");
        }
    }
}
