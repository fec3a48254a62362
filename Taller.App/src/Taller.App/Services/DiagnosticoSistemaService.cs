/*
 * Builds a system health report for the settings screen and for support. Comprobar runs the
 * synchronous checks in a fixed order, each producing a ChequeoSistema whose Estado drives its
 * icon and colour. ComprobarRelojAsync runs separately because it needs a network round trip.
 * GenerarInforme writes a text report from the workshop configuration, a fresh run of Comprobar
 * and the tails of two log files kept in the data folder. Most checks catch their own exceptions
 * and record them as an "error" or "aviso" entry, so one failing probe does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Taller.Data;

namespace Taller.App.Services
{
    /// <summary>
    /// Un chequeo del informe de diagnóstico. `Estado` es "ok", "aviso" o "error".
    /// </summary>
    public record ChequeoSistema(string Nombre, string Estado, string Detalle)
    {
        /// <summary>
        /// Only "ok" and "error" have their own symbol and colour; any other Estado, including
        /// misspelt ones, falls back to the warning pair.
        /// </summary>
        public string Icono => Estado switch { "ok" => "✓", "error" => "✗", _ => "⚠" };
        public string Color => Estado switch { "ok" => "#16A34A", "error" => "#C0392B", _ => "#E67E22" };
    }

    /// <summary>
    /// Pantalla de «Diagnóstico del sistema» (Ajustes): comprueba la base de datos, el disco, la carpeta
    /// de datos y la última copia, y genera un informe en texto para compartir con soporte.
    /// </summary>
    public class DiagnosticoSistemaService
    {
        private readonly TallerDbContext _db;
        private readonly ConexionService _conexion;
        private readonly BackupService _backup;
        private readonly IConfiguration _config;
        private readonly ConfiguracionTallerService? _configTaller;

        public DiagnosticoSistemaService(TallerDbContext db, ConexionService conexion, BackupService backup,
            IConfiguration config, ConfiguracionTallerService? configTaller = null)
        {
            // configTaller may be null; GenerarInforme then skips the two Veri*Factu and
            // mobile-app lines but still counts invoices.
            _db = db; _conexion = conexion; _backup = backup; _config = config;
            _configTaller = configTaller;
        }

        /// <summary>
        /// Re-evaluated on every access, so all checks and log reads use whatever path
        /// CarpetaDatos.Raiz() returns at that moment.
        /// </summary>
        private static string CarpetaDatos => Taller.Data.CarpetaDatos.Raiz();

        /// <summary>Ejecuta los chequeos síncronos. El reloj va aparte porque necesita la red.</summary>
        public List<ChequeoSistema> Comprobar()
        {
            var lista = new List<ChequeoSistema>();

            lista.Add(new ChequeoSistema("Sistema operativo", "ok", RuntimeInformation.OSDescription));
            lista.Add(new ChequeoSistema(".NET", "ok", RuntimeInformation.FrameworkDescription));
            lista.Add(new ChequeoSistema("Equipo / usuario", "ok", $"{Environment.MachineName} / {Environment.UserName}"));

            var conex = _conexion.Cargar();
            // Only Modo "Red" is reported as multi-computer; any other value, including an empty
            // one, is described as a local database.
            lista.Add(conex.Modo == "Red"
                ? new ChequeoSistema("Modo de trabajo", "ok", $"Varios ordenadores (servidor: {conex.Servidor})")
                : new ChequeoSistema("Modo de trabajo", "ok", "Un ordenador (base de datos local)"));

            // El servidor de AlneNix (la API): comprueba que el programa apunta al servidor correcto.
            var rutaSettings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            var urlBase = (_config["App:UrlBase"] ?? "https://api.alnenix.example").TrimEnd('/');
            // The host must equal the configured domain or end in "." plus that domain, so
            // "api.<domain>" passes but a host that merely ends in the same letters without the
            // dot does not; an unparsable URL fails too.
            var esAlneNix = Uri.TryCreate(urlBase, UriKind.Absolute, out var uriBase)
                && (uriBase.Host == "alnenix.example" || uriBase.Host.EndsWith(".alnenix.example"));
            // A wrong host is an error whether or not the settings file exists. Otherwise the
            // detail only says whether appsettings.json sits next to the executable.
            lista.Add(!esAlneNix
                ? new ChequeoSistema("Servidor de AlneNix", "error",
                    $"El programa está apuntando a {urlBase}, que no es el servidor de AlneNix. La app del móvil, el seguimiento y las citas no funcionarán. Avisa a soporte.")
                : File.Exists(rutaSettings)
                    ? new ChequeoSistema("Servidor de AlneNix", "ok", $"{urlBase} (configurado en appsettings.json)")
                    : new ChequeoSistema("Servidor de AlneNix", "ok", $"{urlBase} (valores de fábrica)"));

            // Escritura en la carpeta de datos
            try
            {
                // Creating the folder first means a missing folder is not reported as a
                // permissions failure. Any exception from the create, write or delete turns the
                // whole check into an error.
                Directory.CreateDirectory(CarpetaDatos);
                var test = Path.Combine(CarpetaDatos, ".escritura_test");
                File.WriteAllText(test, "ok");
                File.Delete(test);
                lista.Add(new ChequeoSistema("Permisos de la carpeta de datos", "ok", CarpetaDatos));
            }
            catch (Exception ex)
            {
                lista.Add(new ChequeoSistema("Permisos de la carpeta de datos", "error",
                    $"No se puede escribir en {CarpetaDatos}: {ex.Message}"));
            }

            // Base de datos
            try
            {
                // Both a false result and an exception map to "error"; only the detail text
                // differs.
                var ok = _db.Database.CanConnect();
                lista.Add(ok
                    ? new ChequeoSistema("Base de datos", "ok", "Conecta correctamente.")
                    : new ChequeoSistema("Base de datos", "error", "No se puede conectar con la base de datos."));
            }
            catch (Exception ex)
            {
                lista.Add(new ChequeoSistema("Base de datos", "error", ex.Message));
            }

            // Disco
            try
            {
                // Measures the drive holding the data folder, not the database server's drive in
                // network mode. A failure here is only a warning.
                var unidad = new DriveInfo(Path.GetPathRoot(CarpetaDatos)!);
                // Bytes to GiB: 536,870,912 free bytes gives 0.5, which is under 1 and yields
                // "Quedan solo 0.5 GB libres." as a warning.
                var libresGb = unidad.AvailableFreeSpace / 1024.0 / 1024 / 1024;
                lista.Add(libresGb < 1
                    ? new ChequeoSistema("Espacio en disco", "aviso", $"Quedan solo {libresGb:0.0} GB libres.")
                    : new ChequeoSistema("Espacio en disco", "ok", $"{libresGb:0.0} GB libres."));
            }
            catch (Exception ex) { lista.Add(new ChequeoSistema("Espacio en disco", "aviso", ex.Message)); }

            // Copia de seguridad
            var ultima = _backup.UltimaCopiaLocal();
            if (ultima == null)
                lista.Add(new ChequeoSistema("Copia de seguridad", "aviso", "Todavía no hay ninguna copia local."));
            else
            {
                // The 26-hour limit leaves slack around a daily backup: a copy from 08:00
                // yesterday checked at 09:30 is 25.5 h old and passes, while at 11:00 it is 27 h
                // and becomes a warning.
                var horasAtras = (DateTime.Now - ultima.Value).TotalHours;
                lista.Add(horasAtras <= 26
                    ? new ChequeoSistema("Copia de seguridad", "ok", $"Última: {ultima:dd/MM/yyyy HH:mm}.")
                    : new ChequeoSistema("Copia de seguridad", "aviso", $"Última hace más de un día: {ultima:dd/MM/yyyy HH:mm}."));
            }

            return lista;
        }

        /// <summary>
        /// Compara el reloj del PC con el del servidor, leído de la cabecera `Date` de una respuesta HTTP
        /// real. Usa un `HttpClient` propio con un timeout de 6 s; cualquier fallo se devuelve como aviso.
        /// </summary>
        public async Task<ChequeoSistema> ComprobarRelojAsync()
        {
            try
            {
                var baseApi = (_config["Aprobaciones:UrlBase"] ?? "https://api.alnenix.example").TrimEnd('/');
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
                // Only the response's Date header is used; the status code is never checked, so
                // even an error response from /health can supply the server time.
                using var req = new HttpRequestMessage(HttpMethod.Head, baseApi + "/health");
                var resp = await http.SendAsync(req);
                // A response without a Date header is a warning, not an error.
                if (resp.Headers.Date is not DateTimeOffset servidor) return new ChequeoSistema("Reloj del equipo", "aviso", "No se pudo leer la hora del servidor.");
                // The outcome's Desviado flag alone picks between "ok" and "aviso"; its Mensaje is
                // passed through as the detail.
                var r = Reloj.Evaluar(servidor, DateTimeOffset.Now, 5);
                return new ChequeoSistema("Reloj del equipo", r.Desviado ? "aviso" : "ok", r.Mensaje);
            }
            catch { return new ChequeoSistema("Reloj del equipo", "aviso", "No se pudo comprobar (sin conexión con el servidor)."); }
        }

        /// <summary>Texto de diagnóstico listo para copiar y pegar al mail de soporte.</summary>
        public string GenerarInforme()
        {
            var sb = new StringBuilder();
            sb.AppendLine("== Diagnóstico AlneNix ==");
            sb.AppendLine($"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine($"Versión: {LicenciaService.Version}");

            // Configuración de Veri*Factu y de la app móvil, y facturas con envío en error.
            try
            {
                // The invoice count shares this try, so a database failure replaces both the
                // configuration lines and the count with one fallback line.
                var config = _configTaller?.Obtener();
                if (config != null)
                {
                    sb.AppendLine($"Veri*Factu: modo {config.VerifactuModo}, entorno {config.VerifactuEntorno}"
                                  + (string.IsNullOrWhiteSpace(config.VerifactuCertificadoPath) ? ", SIN certificado" : ", con certificado"));
                    sb.AppendLine($"App móvil: {(config.AppMovilActiva ? "activada" : "desactivada")}");
                }
                var facturasConErrorAeat = _db.Facturas.Count(f => f.EstadoEnvioAEAT == Taller.Domain.EstadoEnvioAEAT.Error);
                sb.AppendLine($"Facturas con envío a la AEAT en error: {facturasConErrorAeat}");
            }
            catch { sb.AppendLine("Veri*Factu: no se pudo leer la configuración."); }
            sb.AppendLine();

            // Calls Comprobar again, so the report repeats the write test and database connection
            // at generation time; the clock check is not included.
            foreach (var c in Comprobar())
                sb.AppendLine($"[{c.Estado.ToUpperInvariant()}] {c.Nombre}: {c.Detalle}");

            // Últimas líneas de los registros de error.
            AnexarCola(sb, "ef_debug.log", "Log de base de datos (últimas líneas)", 40);
            AnexarCola(sb, "task_errors.log", "Errores en segundo plano (últimas líneas)", 40);

            sb.AppendLine();
            sb.AppendLine("AVISO: este informe incluye el nombre de este equipo, tu usuario de Windows y las últimas líneas de los registros de error, que pueden contener datos de clientes. Compártelo solo con soporte.");
            return sb.ToString();
        }

        private static void AnexarCola(StringBuilder sb, string archivo, string titulo, int lineas)
        {
            try
            {
                var ruta = Path.Combine(CarpetaDatos, archivo);
                // A missing log adds nothing, not even its section title.
                if (!File.Exists(ruta)) return;
                // ReadLines streams the file and TakeLast keeps at most the last 40 lines; a
                // shorter file is copied whole.
                var cola = File.ReadLines(ruta).TakeLast(lineas);
                sb.AppendLine();
                sb.AppendLine($"== {titulo} ==");
                foreach (var l in cola) sb.AppendLine(l);
            }
            catch { /* el diagnóstico no puede fallar por no leer un log */ }
        }
    }
}
