using System.IO;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

/// <summary>
/// Comprueba cada cierto tiempo si el taller tiene solicitudes de cita
/// pendientes en el portal y las incorpora a la agenda como "por confirmar".
/// </summary>
public class SolicitudesCitaPollingService
{
    private static readonly TimeSpan Intervalo = TimeSpan.FromMinutes(5);

    private readonly IServiceProvider _services;
    private System.Threading.Timer? _timer;
    private int _enCurso; // 0/1 con Interlocked → garantiza que no se solapen dos ciclos

    // Avisa si esta comprobación empieza a fallar de forma repetida.
    private readonly AvisoDeFallosSeguidos _fallos = new AvisoDeFallosSeguidos(6);

    /// <summary>
    /// Se dispara cuando entran citas nuevas en la agenda, para que la vista
    /// pueda mostrar un aviso al recepcionista. El servicio es "sin cabeza"
    /// (no conoce ninguna ventana), así que el aviso lo pone quien lo escucha.
    /// </summary>
    public event Action<int>? SolicitudesRecibidas;

    public SolicitudesCitaPollingService(IServiceProvider services)
    {
        _services = services;
    }

    public void Iniciar()
    {
        // Primera comprobación a los 30 s de abrir el programa, no al instante.
        _timer = new System.Threading.Timer(_ => _ = EjecutarAsync(),
            null, TimeSpan.FromSeconds(30), Intervalo);
    }

    public void Detener() => _timer?.Dispose();

    private async Task EjecutarAsync()
    {
        // Reentrada: si un ciclo sigue en curso cuando toca el siguiente, no se
        // arranca un segundo en paralelo (podría insertar citas dobles).
        if (Interlocked.CompareExchange(ref _enCurso, 1, 0) != 0) return;
        try
        {
            using var scope = _services.CreateScope();
            var cfgService = scope.ServiceProvider.GetRequiredService<ConfiguracionTallerService>();
            var cfg = cfgService.Obtener();

            // Si el taller no ha activado las citas online, no tiene sentido
            // ni molestar al portal.
            if (!cfg.CitasOnlineActivas) return;

            var licencia = scope.ServiceProvider.GetRequiredService<LicenciaService>();
            // Without a licence key the portal is not queried at all.
            if (string.IsNullOrWhiteSpace(licencia.Info.Clave)) return;

            var http = scope.ServiceProvider.GetRequiredService<CitasPublicasHttpService>();
            var pendientes = await http.ObtenerPendientesAsync(licencia.Info.Clave);

            if (pendientes is null)
            {
                // Null significa «no lo he conseguido saber», no «no hay solicitudes».
                if (_fallos.Fallo("citas-online"))
                {
                    var evento = scope.ServiceProvider.GetService<ReporteErroresService>();
                    evento?.Reportar("Llevamos un buen rato sin poder consultar las solicitudes de cita online. Los clientes pueden estar pidiendo cita sin que lleguen al programa.", "SolicitudesCitaPollingService: consulta fallida repetidamente.");
                }
                return;
            }
            // An empty list counts as a successful check and clears the failure streak.
            if (pendientes.Count == 0) { _fallos.Bien("citas-online"); return; }

            var citaRepo = scope.ServiceProvider.GetRequiredService<CitaRepository>();
            var (nuevas, idsAConfirmar) = await ProcesarAsync(pendientes, citaRepo, cfg.CitasDuracionMinutos);

            // Confirmar incluso las que ya estaban en la agenda, para que no se
            // queden pendientes en el portal para siempre.
            if (idsAConfirmar.Count > 0)
                await http.MarcarProcesadasAsync(licencia.Info.Clave, idsAConfirmar);

            _fallos.Bien("citas-online");
            // Raised from a thread-pool thread, not the UI thread; subscribers that touch the UI
            // must marshal to it.
            if (nuevas > 0) SolicitudesRecibidas?.Invoke(nuevas);
        }
        catch (Exception ex)
        {
            var ruta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AlneNix", "citas_online_error.log");
            // A failure while writing the log is swallowed so it cannot stop the report below.
            try { File.AppendAllText(ruta, $"[{DateTime.Now}] {ex}\n\n"); } catch { }

            // Aquí sí hay que avisar, aunque la vuelta siguiente lo intente de nuevo. Si no, el taller se queda sin enterarse de que lleva días sin recibir nada.
            try
            {
                if (_fallos.Fallo("citas-online"))
                {
                    // A new scope is needed because the one from the try block has already been
                    // disposed here.
                    using var s = _services.CreateScope();
                    var evento = s.ServiceProvider.GetService<ReporteErroresService>();
                    evento?.Reportar("Las solicitudes de cita online llegan al programa pero no se están pudiendo guardar en la agenda desde hace un buen rato.", "SolicitudesCitaPollingService: " + ex.Message);
                }
            }
            catch { }
        }
        finally
        {
            // Reset in finally, so early returns and failed cycles do not block every later cycle.
            Interlocked.Exchange(ref _enCurso, 0);
        }
    }

    /// <summary>
    /// Da de alta en la agenda una cita por cada solicitud que aún no estaba.
    /// Internal y estático a propósito: así la regla de deduplicación se prueba
    /// sin lanzar el temporizador ni la red.
    /// Devuelve también los IDs de las solicitudes que hay que confirmar al portal.
    /// </summary>
    // Tolera la condición de carrera: si dos instancias del programa corriendo la
    // misma base de datos procesan a la vez la misma solicitud, la segunda
    // inserción tropieza con el índice único y se da por procesada en vez de
    // romper el ciclo (y de no confirmarla al portal nunca).
    internal static async Task<(int nuevas, List<int> idsAConfirmar)> ProcesarAsync(
        IReadOnlyList<SolicitudCitaRecibida> solicitudes, CitaRepository citaRepo, int duracionMinutos)
    {
        var idsAConfirmar = new List<int>();
        var nuevas = 0;

        foreach (var s in solicitudes)
        {
            // Existing solicitudes are not inserted again but are still confirmed below. Only real
            // inserts count toward nuevas.
            if (!await citaRepo.ExisteSolicitudOnlineAsync(s.Id))
            {
                try { await CrearCitaDeSolicitudAsync(citaRepo, s, duracionMinutos); nuevas++; }
                catch (DbUpdateException)
                {
                    // If the row still is not there after the exception, the error is real and is
                    // rethrown. The whole cycle then fails and nothing is confirmed to the portal.
                    if (!await citaRepo.ExisteSolicitudOnlineAsync(s.Id)) throw;
                }
            }
            idsAConfirmar.Add(s.Id);
        }

        return (nuevas, idsAConfirmar);
    }

    /// <summary>
    /// Fecha de la solicitud en hora del propio taller. Internal y estático
    /// para poderlo probar sin libro de citas.
    ///
    /// Si la solicitud trae la hora local, se usa tal cual; si no, la fecha
    /// propuesta se trata como UTC cuando no indica su tipo y se pasa a hora
    /// local.
    /// </summary>
    internal static DateTime FechaLocalDeSolicitud(SolicitudCitaRecibida s)
    {
        // Exact format only. Seconds, an offset or any other shape fail to parse and fall back to
        // FechaHoraPropuesta.
        if (!string.IsNullOrWhiteSpace(s.FechaHoraLocal) &&
            DateTime.TryParseExact(s.FechaHoraLocal, "yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var local))
        {
            return local;
        }

        // Unspecified kind is treated as UTC; a value already marked Local comes back unchanged
        // from ToLocalTime.
        return s.FechaHoraPropuesta.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(s.FechaHoraPropuesta, DateTimeKind.Utc).ToLocalTime()
            : s.FechaHoraPropuesta.ToLocalTime();
    }

    private static async Task CrearCitaDeSolicitudAsync(CitaRepository citaRepo, SolicitudCitaRecibida s, int duracionMinutos)
    {
        // A blank motivo gets a fixed description. Every new cita enters as pending and keeps the
        // solicitud id, which the duplicate check relies on.
        await citaRepo.CrearAsync(new Cita
        {
            FechaHoraInicio = FechaLocalDeSolicitud(s),
            DuracionMinutos = duracionMinutos,
            Descripcion = string.IsNullOrWhiteSpace(s.Motivo) ? "Cita solicitada online" : s.Motivo,
            Estado = EstadoCita.Pendiente,
            EsSolicitudOnline = true,
            SolicitudOnlineId = s.Id,
            SolicitanteNombre = s.Nombre,
            SolicitanteTelefono = s.Telefono,
            SolicitanteEmail = s.Email,
            SolicitanteMatricula = s.Matricula,
            SolicitanteMarcaModelo = s.MarcaModelo,
        });
    }
}
