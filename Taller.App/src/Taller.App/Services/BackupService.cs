using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Taller.Data;

namespace Taller.App.Services;

/// <summary>
/// Copias de seguridad de la base SQLite: una diaria automática y las que se piden a mano, en
/// %APPDATA%\OrdenMotor\backups, replicadas en la carpeta secundaria de la configuración y, si está
/// configurada (appsettings «Backup:UrlBase»; sin ella no hay nube), subidas a la nube de la licencia:
/// PUT {base}/copias/{clave} con el ZIP y GET {base}/copias/{clave}/ultima, cabecera X-Sync-Secret. Cada copia es un ZIP con
/// «taller.db» (instantánea en caliente), «imagenes_ot/» y «config/», lo que RestauracionAlArranque sabe aplicar.
/// En modo SQL Server las copias las hace el servidor: aquí no se copia nada.
/// </summary>
public class BackupService
{
    /// <summary>
    /// Only files with this prefix are listed and pruned. A ZIP saved with GuardarCopiaEn under
    /// another name is never deleted.
    /// </summary>
    private const string Prefijo = "OrdenMotor_";
    /// <summary>
    /// The limit applies to each folder, primary and secondary alike. Pre-update copies share the
    /// prefix, so they count towards it.
    /// </summary>
    private const int CopiasAConservar = 30;

    /// <summary>
    /// One client shared by every instance. The five-minute timeout covers sending or receiving a
    /// whole ZIP.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private readonly ConfiguracionTallerService _config;
    private readonly LicenciaService _licencia;
    private readonly string? _urlNube;
    private readonly string _rutaBase;
    private readonly string _carpetaCopias;
    private readonly string _rutaEstado;
    /// <summary>
    /// _gate serialises building and pruning ZIPs. _gateEstado serialises the status file, so a
    /// status update never waits for a copy to finish.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _gateEstado = new();
    private Timer? _timer;

    public BackupService(ConexionService conexion, ConfiguracionTallerService config,
        LicenciaService licencia, IConfiguration configuration)
    {
        _config = config;
        _licencia = licencia;
        var url = configuration["Backup:UrlBase"];
        // The trailing slash is removed so "{base}/copias" never gets a double slash. A blank
        // setting means no cloud.
        _urlNube = string.IsNullOrWhiteSpace(url) ? null : url.TrimEnd('/');

        var connStr = conexion.ConnectionStringEfectiva(configuration.GetConnectionString("Default"));
        EsModoSqlServer = ConexionService.EsSqlServer(connStr);
        _rutaBase = RutaBase(connStr);
        _carpetaCopias = CarpetaDatos.Sub("backups");
        _rutaEstado = Path.Combine(_carpetaCopias, "estado_copias.json");
    }

    /// <summary>Fichero de la base SQLite en uso, donde se copia y se restaura (en modo SQL Server, la ruta por defecto).</summary>
    public static string RutaBase(string connStr) => ConexionService.EsSqlServer(connStr)
        ? TallerDbContext.DefaultDbPath()
        : new SqliteConnectionStringBuilder(connStr).DataSource;

    /// <summary>True si el programa trabaja contra SQL Server (la copia la hace el servidor).</summary>
    public bool EsModoSqlServer { get; }

    // ── Copias automáticas ──────────────────────────────────────────────────

    /// <summary>Hace la copia diaria si hoy todavía no hay ninguna. Un fallo queda anotado para avisar.</summary>
    public void HacerBackupSiCorresponde()
    {
        // A zero-length file counts as no data, so there is nothing to copy.
        if (EsModoSqlServer || !HayBaseConDatos()) return;
        var ultima = UltimaCopiaLocal();
        // Manual and pre-update copies count as well. Example: the last usable copy was made
        // yesterday at 23:50, so its date is before today and a copy is made now. If it was made
        // today at 08:00, nothing is done.
        if (ultima.HasValue && ultima.Value.Date >= DateTime.Today) return;

        var (ok, resumen) = HacerCopiaAhora();
        // Only failures are recorded here; a success clears the failure inside HacerCopiaAhora.
        if (!ok)
            ActualizarEstado(e => { e.FechaFallo = DateTime.Now; e.MotivoFallo = resumen; });
    }

    /// <summary>Comprueba cada hora si toca la copia diaria (el programa puede quedarse abierto varios días).</summary>
    public void IniciarProgramada()
    {
        // The first check runs an hour after start. ??= stops repeated calls from creating more
        // timers. An exception escaping a Threading.Timer callback would end the process, which is
        // why the callback catches everything.
        _timer ??= new Timer(_ =>
        {
            try { HacerBackupSiCorresponde(); }
            catch { /* la siguiente vuelta lo vuelve a intentar */ }
        }, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
    }

    // ── Copias a mano ───────────────────────────────────────────────────────

    /// <summary>Copia en la carpeta de copias, réplica en la secundaria y subida a la nube (si está configurada).</summary>
    public (bool ok, string resumen) HacerCopiaAhora()
    {
        if (EsModoSqlServer)
            return (false, "Este equipo trabaja contra SQL Server: la copia la hace el servidor.");
        if (!File.Exists(_rutaBase))
            return (false, "No se encuentra la base de datos.");

        string ruta;
        try
        {
            lock (_gate)
            {
                // The yyyyMMdd_HHmmss stamp makes names sort in date order.
                ruta = Path.Combine(_carpetaCopias, $"{Prefijo}{DateTime.Now:yyyyMMdd_HHmmss}.zip");
                CrearCopia(ruta);
                // Pruning runs inside the lock, so it can never delete while another copy is being
                // written.
                Podar(_carpetaCopias);
            }
        }
        catch (Exception ex)
        {
            return (false, "No se pudo hacer la copia de seguridad: " + ex.Message);
        }

        // Any successful copy, manual ones included, clears the last recorded failure.
        ActualizarEstado(e => { e.FechaFallo = null; e.MotivoFallo = null; });
        var resumen = $"✓ Copia de seguridad hecha ({Path.GetFileName(ruta)}).";
        // Runs after the local copy is done. A failure here only adds a warning; the copy still
        // counts as made.
        var secundaria = ReplicarEnSecundaria(ruta);
        if (secundaria != null) resumen += " " + secundaria;
        // Not awaited: the method returns before the upload ends. Its outcome shows only through
        // UltimaNube.
        if (_urlNube != null) _ = SubirANubeAsync(ruta);
        return (true, resumen);
    }

    /// <summary>Copia previa a actualizar el esquema de la base. Una base nueva (sin datos) no necesita copia.</summary>
    public (bool ok, string detalle) CrearCopiaPreActualizacion()
    {
        if (EsModoSqlServer)
            return (false, "En SQL Server la copia la hace el servidor.");
        if (!HayBaseConDatos())
            return (true, "Base de datos nueva: no hay nada que copiar.");
        try
        {
            lock (_gate)
            {
                // Not pruned here. It keeps the prefix, so later prunes count it among the 30.
                var ruta = Path.Combine(_carpetaCopias, $"{Prefijo}antes-actualizar_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
                CrearCopia(ruta);
                return (true, ruta);
            }
        }
        catch (Exception ex)
        {
            return (false, "No se pudo hacer la copia previa a la actualización: " + ex.Message);
        }
    }

    /// <summary>Guarda una copia en la ruta que elige el usuario (un USB, otra carpeta…).</summary>
    public (bool ok, string detalle) GuardarCopiaEn(string rutaZip)
    {
        if (EsModoSqlServer)
            return (false, "Este equipo trabaja contra SQL Server: la copia la hace el servidor.");
        if (!File.Exists(_rutaBase))
            return (false, "No se encuentra la base de datos.");
        try
        {
            // No pruning here, because the user's path lies outside the copy folders.
            lock (_gate) CrearCopia(rutaZip);
            return (true, $"Copia de seguridad guardada en {rutaZip}.");
        }
        catch (Exception ex)
        {
            return (false, "No se pudo guardar la copia: " + ex.Message);
        }
    }

    // ── Consulta ────────────────────────────────────────────────────────────

    public IEnumerable<CopiaInfo> ListarCopiasLocales()
    {
        try
        {
            // A missing or unreadable folder gives an empty list. Newest write time comes first.
            return new DirectoryInfo(_carpetaCopias).GetFiles(Prefijo + "*.zip")
                .OrderByDescending(f => f.LastWriteTime)
                .Select(f => new CopiaInfo(f.FullName, f.LastWriteTime, f.Length))
                .ToList();
        }
        catch
        {
            return new List<CopiaInfo>();
        }
    }

    public DateTime? UltimaCopiaLocal() =>
        ListarCopiasLocales().Where(c => c.EsUtilizable).Select(c => (DateTime?)c.Fecha).FirstOrDefault();

    public DateTime? UltimaCopiaNube() => LeerEstado().UltimaNube;

    /// <summary>Fecha y motivo del último fallo de la copia automática, si la última no salió.</summary>
    public (DateTime, string)? UltimoFalloDeCopia()
    {
        var e = LeerEstado();
        return e.FechaFallo is { } f ? (f, e.MotivoFallo ?? "") : null;
    }

    // ── Restauración (se aplica al volver a arrancar, antes de abrir la base) ──

    public async Task<(bool ok, string mensaje)> RestaurarDesdeArchivoAsync(string ruta)
    {
        if (EsModoSqlServer)
            return (false, "Este equipo trabaja contra SQL Server: la restauración se hace desde el propio motor.");
        try
        {
            // Only stages the restore; it is applied at the next start, before the database opens.
            await Task.Run(() => RestauracionAlArranque.DejarPendiente(ruta, _rutaBase));
            return (true, MensajeRestauracionPreparada);
        }
        catch (Exception ex)
        {
            return (false, "No se pudo preparar la restauración: " + ex.Message);
        }
    }

    /// <summary>Descarga la última copia subida a la nube y la deja preparada para el próximo arranque.</summary>
    public async Task<(bool ok, string msg)> RestaurarUltimoBackupAsync()
    {
        if (EsModoSqlServer)
            return (false, "Este equipo trabaja contra SQL Server: la restauración se hace desde el propio motor.");
        if (_urlNube == null)
            return (false, "La copia en la nube no está configurada en este equipo.");
        var clave = _licencia.Info.Clave;
        if (string.IsNullOrWhiteSpace(clave))
            return (false, "Activa primero la licencia: la copia en la nube va asociada a ella.");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{_urlNube}/copias/{Uri.EscapeDataString(clave)}/ultima");
            // Without a secret the header is sent empty.
            req.Headers.Add("X-Sync-Secret", _licencia.Info.SyncSecret ?? "");
            using var resp = await _http.SendAsync(req);
            // 404 means no copy is stored for this key.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return (false, "No hay ninguna copia tuya en la nube.");
            if (!resp.IsSuccessStatusCode)
                return (false, $"El servidor de copias ha respondido con un error ({(int)resp.StatusCode}).");
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            await RestauracionAlArranque.DejarPendienteDesdeBytesAsync(bytes, _rutaBase);
            return (true, MensajeRestauracionPreparada);
        }
        catch (Exception ex)
        {
            return (false, "No se pudo recuperar la copia de la nube: " + ex.Message);
        }
    }

    private const string MensajeRestauracionPreparada =
        "Copia preparada. Cierra el programa y vuelve a abrirlo para terminar la restauración " +
        "(antes se guarda una copia de los datos actuales). Lo que hagas antes de cerrarlo no se conservará.";

    // ── Detalle ─────────────────────────────────────────────────────────────

    private bool HayBaseConDatos() => File.Exists(_rutaBase) && new FileInfo(_rutaBase).Length > 0;

    /// <summary>ZIP con la instantánea de la base, las imágenes de las OT y la configuración; se comprueba antes de darlo por bueno.</summary>
    private void CrearCopia(string rutaZip)
    {
        VerificadorCopia.CrearYVerificar(rutaZip, temporal =>
            CopiaDeBaseDatos.CrearZipConLaBase(_rutaBase, temporal, zip =>
            {
                AnadirCarpeta(zip, TallerDbContext.ImagenesOTBaseFolder(), "imagenes_ot/");
                AnadirCarpeta(zip, CarpetaDatos.Sub("config"), "config/");
            }));
    }

    private static void AnadirCarpeta(ZipArchive zip, string carpeta, string prefijo)
    {
        if (!Directory.Exists(carpeta)) return;
        foreach (var fichero in Directory.EnumerateFiles(carpeta, "*", SearchOption.AllDirectories))
        {
            // ZIP entry names use '/', so the Windows separator is replaced.
            var relativa = Path.GetRelativePath(carpeta, fichero).Replace(Path.DirectorySeparatorChar, '/');
            zip.CreateEntryFromFile(fichero, prefijo + relativa);
        }
    }

    /// <summary>Copia también en la carpeta secundaria. Devuelve un aviso si falla, null si no hay nada que decir.</summary>
    private string? ReplicarEnSecundaria(string ruta)
    {
        var carpeta = _config.Obtener().CarpetaCopiasSecundaria;
        if (string.IsNullOrWhiteSpace(carpeta)) return null;
        try
        {
            Directory.CreateDirectory(carpeta);
            // overwrite lets the same name be copied again without failing.
            File.Copy(ruta, Path.Combine(carpeta, Path.GetFileName(ruta)), overwrite: true);
            Podar(carpeta);
            return null;
        }
        catch (Exception ex)
        {
            return $"⚠ No se pudo replicar en la carpeta secundaria ({carpeta}): {ex.Message}";
        }
    }

    /// <summary>Conserva solo las últimas copias: sin esto llenarían el disco.</summary>
    private static void Podar(string carpeta)
    {
        try
        {
            // Newest first, skipping 30: the 31st and older files are deleted.
            foreach (var viejo in new DirectoryInfo(carpeta).GetFiles(Prefijo + "*.zip")
                         .OrderByDescending(f => f.LastWriteTime).Skip(CopiasAConservar))
                viejo.Delete();
        }
        catch { /* la limpieza nunca debe hacer fallar la copia */ }
    }

    /// <summary>Sube la copia a la nube asociada a la licencia. Solo anota la fecha si el servidor la acepta.</summary>
    private async Task SubirANubeAsync(string ruta)
    {
        try
        {
            var clave = _licencia.Info.Clave;
            if (string.IsNullOrWhiteSpace(clave)) return;
            // The file stays open while the request is sent and is closed afterwards.
            await using var stream = File.OpenRead(ruta);
            using var req = new HttpRequestMessage(HttpMethod.Put, $"{_urlNube}/copias/{Uri.EscapeDataString(clave)}");
            req.Headers.Add("X-Sync-Secret", _licencia.Info.SyncSecret ?? "");
            req.Content = new StreamContent(stream);
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            using var resp = await _http.SendAsync(req);
            if (resp.IsSuccessStatusCode)
                ActualizarEstado(e => e.UltimaNube = DateTime.Now);
        }
        catch { /* sin conexión: se sube con la siguiente copia */ }
    }

    private sealed class EstadoCopias
    {
        public DateTime? FechaFallo { get; set; }
        public string? MotivoFallo { get; set; }
        public DateTime? UltimaNube { get; set; }
    }

    private EstadoCopias LeerEstado()
    {
        try
        {
            if (File.Exists(_rutaEstado))
                return JsonSerializer.Deserialize<EstadoCopias>(File.ReadAllText(_rutaEstado)) ?? new();
        }
        catch { }
        return new();
    }

    private void ActualizarEstado(Action<EstadoCopias> cambio)
    {
        lock (_gateEstado)
        {
            try
            {
                // Read, change and write happen under one lock, so an upload finishing while a
                // copy fails does not overwrite the other's fields.
                var e = LeerEstado();
                cambio(e);
                EscrituraAtomica.EscribirTexto(_rutaEstado, JsonSerializer.Serialize(e));
            }
            catch { /* anotar el estado nunca debe romper la copia */ }
        }
    }
}
