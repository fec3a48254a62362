/*
 * Keeps the workshop database and a mobile app in step through a remote HTTP sync server, using
 * the licence key in each URL and the licence's sync secret in a header. Two timers start repeated
 * cycles: a push cycle uploads full snapshots (users, panel, catalogue, clients, order photos),
 * and a pull cycle applies the queue of actions and photos sent from the phone, then uploads the
 * orders. Every timed cycle and every on-demand refresh goes through EjecutarAsync, which holds a
 * single semaphore, checks configuration and licence, stores the secret and calls the cycle.
 * Rejected requests, disabled states and exceptions are appended to a log file under the roaming
 * application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services
{
    public partial class AppSyncService
    {
        /// <summary>
        /// Used only when configuration has no "App:UrlBase" value.
        /// </summary>
        private const string DefaultUrlBase = "https://api.alnenix.example";
        private readonly IServiceProvider _services;
        private readonly string _urlBase;
        /// <summary>
        /// Single-slot lock shared by both timers, the forced user push and the clients refresh, so
        /// at most one of them talks to the server or the database at a time.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// Created by Iniciar and disposed by Detener; null until Iniciar runs.
        /// </summary>
        private Timer? _timerPush, _timerPull;
        /// <summary>
        /// Written at the start of each run that holds _gate and read by SyncHttpAsync for the
        /// X-Sync-Secret header, so requests must only be sent after a run has set it.
        /// </summary>
        private string _secreto = "";
        /// <summary>
        /// Last disabled reason written to the log, or null while sync is active; compared by
        /// RegistrarSyncApagada to log each reason only once.
        /// </summary>
        private static string? _motivoApagadaRegistrado;

        public AppSyncService(IServiceProvider services, Microsoft.Extensions.Configuration.IConfiguration config)
        {
            _services = services;
            _urlBase = (config["App:UrlBase"] ?? DefaultUrlBase).TrimEnd('/');
        }

        public void Iniciar()
        {
            // The callback discards the task; this is safe to ignore because EjecutarAsync catches
            // and logs every exception itself. The first push runs 20 s after start, then every
            // IntervaloPush.
            _timerPush = new Timer(_ => _ = EjecutarAsync(EnviarAsync), null, TimeSpan.FromSeconds(20), IntervaloPush);
            // The pull starts 10 s after launch, before the first push, then repeats every
            // IntervaloPull; if a push still holds _gate at a tick, that pull tick is skipped.
            _timerPull = new Timer(_ => _ = EjecutarAsync(RecogerAsync), null, TimeSpan.FromSeconds(10), IntervaloPull);
        }

        public void Detener()
        {
            // Disposing only stops future ticks; a cycle already running keeps going until it
            // finishes.
            _timerPush?.Dispose();
            _timerPull?.Dispose();
        }

        /// <summary>
        /// Envía ya la lista de usuarios a la app móvil, sin esperar al ciclo de envío.
        /// Devuelve si se pudo sincronizar.
        /// </summary>
        public async Task<bool> ForzarEnvioUsuariosAsync()
        {
            // Unlike EjecutarAsync, this waits for the lock instead of skipping, so a forced push
            // queues behind a running cycle and then runs.
            await _gate.WaitAsync();
            try
            {
                using var scope = _services.CreateScope();
                if (!scope.ServiceProvider.GetRequiredService<ConfiguracionTallerService>().Obtener().AppMovilActiva)
                    return false;
                var licencia = scope.ServiceProvider.GetRequiredService<LicenciaService>();
                var clave = licencia.Info.Clave;
                if (string.IsNullOrWhiteSpace(clave)) return false;
                // Must be stored before SincronizarUsuariosAsync, since SyncHttpAsync reads the
                // field for the header.
                _secreto = licencia.Info.SyncSecret ?? "";
                if (string.IsNullOrEmpty(_secreto)) return false;
                var db = scope.ServiceProvider.GetRequiredService<TallerDbContext>();
                return await SincronizarUsuariosAsync(db, clave);
            }
            catch { return false; }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// Motivo (en español) por el que la app móvil NO se está sincronizando, o null si lo está.
        /// </summary>
        public string? MotivoSyncApagada()
        {
            try
            {
                using var scope = _services.CreateScope();
                if (!scope.ServiceProvider.GetRequiredService<ConfiguracionTallerService>().Obtener().AppMovilActiva)
                    return "la app móvil está desactivada en Configuración";
                var licencia = scope.ServiceProvider.GetRequiredService<LicenciaService>();
                // Checks only the settings switch, the key and the secret; it gives the exception
                // text as the reason if reading them fails.
                if (string.IsNullOrWhiteSpace(licencia.Info.Clave) || string.IsNullOrEmpty(licencia.Info.SyncSecret))
                    return "la licencia aún no tiene secreto de sincronización (se obtiene al validar online)";
                return null;
            }
            catch (Exception ex) { return "no se pudo comprobar el estado de la sincronización: " + ex.Message; }
        }

        /// <summary>
        /// Envía la petición al servidor de sincronización con el secreto de la licencia.
        /// Si el servidor la rechaza (HTTP 4xx/5xx) queda anotado en el log, una sola vez por
        /// método, ruta y código cada 30 minutos para no inundarlo con los reintentos.
        /// </summary>
        private async Task<HttpResponseMessage> SyncHttpAsync(HttpMethod metodo, string url, HttpContent? contenido)
        {
            // Disposing the request also disposes its content, so callers must not reuse the
            // HttpContent they pass in.
            using var req = new HttpRequestMessage(metodo, url) { Content = contenido };
            req.Headers.Add("X-Sync-Secret", _secreto);
            // A non-success status does not throw; the response is returned and the caller must
            // dispose it.
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) RegistrarFalloSync(metodo, url, (int)resp.StatusCode);
            return resp;
        }

        private static void RegistrarFalloSync(HttpMethod metodo, string url, int codigo)
        {
            try
            {
                // Only the path is kept, so the query string does not split the throttling key;
                // the licence key is part of the path, though.
                var ruta = new Uri(url).AbsolutePath;
                // Example: a PUT to /app-sync/K/usuarios that returns 401 gives the key
                // "PUT|/app-sync/K/usuarios|401"; a second 401 ten minutes later is not logged,
                // one 31 minutes later is, and a 500 on the same path is logged at once.
                var clave = $"{metodo}|{ruta}|{codigo}";
                lock (_ultimoAviso)
                {
                    // The timestamp is updated only when a line is written, so the 30-minute
                    // window counts from the last logged failure, not the last failure.
                    if (_ultimoAviso.TryGetValue(clave, out var cuando) && DateTime.UtcNow - cuando < TimeSpan.FromMinutes(30)) return;
                    _ultimoAviso[clave] = DateTime.UtcNow;
                }

                var rutaLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "AlneNix", "app_sync_error.log");
                // Only 401, 404 and codes from 500 up get a hint; a 403, for example, is logged
                // with no hint.
                var pista = codigo switch
                {
                    401 => "  -> el servidor no acepta el secreto de sincronización: vuelve a validar la licencia.",
                    404 => "  -> ruta no encontrada: revisa la URL del servidor.",
                    >= 500 => "  -> error del servidor.",
                    _ => ""
                };
                File.AppendAllText(rutaLog, $"[{DateTime.Now}] Sync rechazado: {metodo} {ruta} -> HTTP {codigo}{pista}\n");
            }
            catch { /* el diagnóstico no debe romper la sync */ }
        }

        private async Task<byte[]> SyncBytesAsync(string url)
        {
            using var resp = await SyncHttpAsync(HttpMethod.Get, url, null);
            // Unlike SyncHttpAsync, this throws HttpRequestException on a rejected download;
            // ProcesarFotosAsync treats that as retryable.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsByteArrayAsync();
        }

        private static void RegistrarSyncApagada(string? motivo)
        {
            // Logs only on a change of reason. Example: three cycles in a row with the app switch
            // off write one line; a cycle that passes every check resets to null, so switching off
            // again writes a new line.
            if (_motivoApagadaRegistrado == motivo) return;
            _motivoApagadaRegistrado = motivo;
            if (motivo is null) return;
            try
            {
                var ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "AlneNix", "app_sync_error.log");
                File.AppendAllText(ruta, $"[{DateTime.Now}] Sincronización de la app NO activa: {motivo}\n");
            }
            catch { /* diagnóstico opcional */ }
        }

        private async Task EjecutarAsync(Func<IServiceProvider, TallerDbContext, string, Task> ciclo)
        {
            // A zero timeout makes this a try-lock: if another run holds _gate, the run returns at
            // once and the next tick tries again.
            if (!await _gate.WaitAsync(0)) return;
            try
            {
                using var scope = _services.CreateScope();
                // The checks run in a fixed order (settings switch, licence key, sync secret,
                // read-only subscription), and the first one that fails gives the reason that is
                // logged.
                if (!scope.ServiceProvider.GetRequiredService<ConfiguracionTallerService>().Obtener().AppMovilActiva)
                {
                    RegistrarSyncApagada("la app móvil está desactivada en Configuración");
                    return;
                }
                var licencia = scope.ServiceProvider.GetRequiredService<LicenciaService>();
                var clave = licencia.Info.Clave;
                if (string.IsNullOrWhiteSpace(clave)) { RegistrarSyncApagada("no hay clave de licencia"); return; }
                _secreto = licencia.Info.SyncSecret ?? "";
                if (string.IsNullOrEmpty(_secreto))
                {
                    RegistrarSyncApagada("la licencia aún no tiene secreto de sincronización (se obtiene al validar online)");
                    return;
                }
                if (licencia.SoloLectura) { RegistrarSyncApagada("la suscripción está caducada: la app móvil queda en solo lectura"); return; }
                // Reached only when every check passes, so the next disabled state is logged
                // again.
                RegistrarSyncApagada(null); // vuelve a activarse: se anotará si se apaga de nuevo
                var db = scope.ServiceProvider.GetRequiredService<TallerDbContext>();
                // The cycle gets the scope's provider and context, which are disposed when this
                // run ends, so the cycle must not keep them.
                await ciclo(scope.ServiceProvider, db, clave);
            }
            catch (Exception ex)
            {
                var ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "AlneNix", "app_sync_error.log");
                // The full exception, stack included, is appended; the cycle is not retried now
                // and only runs again on its timer.
                try { File.AppendAllText(ruta, $"[{DateTime.Now}] {ex}\n\n"); } catch { /* ignorado */ }
            }
            finally { _gate.Release(); }
        }

        /// <summary>Refresco puntual del espejo de clientes: tras los cambios del ordenador, para que
        /// el móvil vea clientes/vehículos nuevos sin esperar al siguiente ciclo de envío.</summary>
        public System.Threading.Tasks.Task RefrescarEspejoClientesAsync() =>
            EjecutarAsync(async (sp, db, clave) => await SincronizarClientesAsync(db, clave));

        internal async Task EnviarAsync(IServiceProvider sp, TallerDbContext db, string clave)
        {
            // The steps run one after another; an exception in one stops the rest of the push, but
            // a rejected HTTP status does not, since those calls only log it.
            await SincronizarUsuariosAsync(db, clave);
            await SincronizarPanelAsync(db, clave);
            await SincronizarCatalogoAsync(db, clave);
            await SincronizarClientesAsync(db, clave);
            await SincronizarFotosOrdenesAsync(db, clave);
        }

        internal async Task RecogerAsync(IServiceProvider sp, TallerDbContext db, string clave)
        {
            // Actions and photos are applied before SincronizarOrdenesAsync builds its snapshot,
            // so the orders uploaded in the same cycle already include what the phone just sent.
            await ProcesarAccionesAsync(sp, clave);
            await ProcesarFotosAsync(sp, clave);
            await SincronizarOrdenesAsync(db, clave);
        }

        /// <summary>
        /// Permisos efectivos de un usuario, serializados tal cual los aplicará la app móvil.
        /// </summary>
        internal static string PermisosParaSync(Taller.Domain.Usuario u) =>
            Taller.Domain.Permisos.Serializar(Taller.Domain.Permisos.Efectivos(u));

        // Resultado cacheado por hash almacenado, para no repetir la comprobación de la contraseña en cada ciclo.
        internal static bool EsCredencialPorDefecto(string nombreUsuario, string passwordHash)
        {
            // Only a user named "admin" (any case) can count as a default credential; everyone
            // else is false without checking a password.
            if (!nombreUsuario.Equals("admin", StringComparison.OrdinalIgnoreCase)) return false;
            lock (_esCredencialPorDefecto)
            {
                // The cache is keyed by the stored hash, so changing the admin password gives a
                // new hash and a new check; the lock keeps the dictionary consistent across the
                // timer threads.
                if (_esCredencialPorDefecto.TryGetValue(passwordHash, out var conocido)) return conocido;
                var coincide = Taller.Data.UsuarioRepository.CoincideConPassword("admin", passwordHash);
                _esCredencialPorDefecto[passwordHash] = coincide;
                return coincide;
            }
        }

        private async Task<bool> SincronizarUsuariosAsync(TallerDbContext db, string clave)
        {
            // Every user row is read without tracking and mapped to camelCase fields; those with
            // the default admin credential are then removed, so that account never reaches the
            // phone.
            var json = JsonSerializer.Serialize(
                (await db.Usuarios.AsNoTracking().ToListAsync())
                .Select(u => new
                {
                    nombreUsuario = u.NombreUsuario,
                    passwordHash = u.PasswordHash,
                    nombreCompleto = u.NombreCompleto,
                    rol = u.Rol.ToString(),
                    permisos = PermisosParaSync(u),
                    operarioId = u.OperarioId,
                    activo = u.Activo,
                    debeCambiarPassword = u.DebeCambiarPassword
                })
                .ToList()
                .Where(u => !EsCredencialPorDefecto(u.nombreUsuario, u.passwordHash))
                .ToList());
            using var resp = await SyncHttpAsync(HttpMethod.Put, $"{_urlBase}/app-sync/{clave}/usuarios", new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
            // Returns the server's verdict; ForzarEnvioUsuariosAsync passes it on to its caller,
            // while EnviarAsync ignores it.
            return resp.IsSuccessStatusCode;
        }

        private async Task SincronizarClientesAsync(TallerDbContext db, string clave)
        {
            // The whole client mirror is rebuilt and sent as a PUT on each call, replacing what
            // the server held; the response is disposed unread.
            var payload = await ConstruirEspejoClientesAsync(db);
            using var resp = await SyncHttpAsync(HttpMethod.Put, $"{_urlBase}/app-sync/{clave}/clientes", new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"));
        }

        /// <summary>Miniatura JPEG de la imagen indicada, o null si no se puede leer.</summary>
        private static byte[]? MiniaturaJpeg(string ruta, int maxAncho = 480)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) return null;
                var src = new BitmapImage();
                src.BeginInit();
                // OnLoad reads the file fully during EndInit, so the source file is not left
                // locked after the method returns.
                src.CacheOption = BitmapCacheOption.OnLoad;
                src.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // Only the width is set, so decoding scales the height in proportion; a 4000×3000
                // photo decodes to 480×360.
                src.DecodePixelWidth = maxAncho;
                src.UriSource = new Uri(ruta, UriKind.Absolute);
                src.EndInit();
                // Freezing makes the bitmap usable from the timer thread that runs the sync, not
                // only from the thread that created it.
                src.Freeze();
                var enc = new JpegBitmapEncoder { QualityLevel = 72 };
                enc.Frames.Add(BitmapFrame.Create(src));
                using var ms = new MemoryStream();
                enc.Save(ms);
                return ms.ToArray();
            }
            catch { return null; }
        }

        private async Task SincronizarPanelAsync(TallerDbContext db, string clave)
        {
            var payload = await ConstruirPanelAsync(db);
            var json = JsonSerializer.Serialize(payload);
            using var resp = await SyncHttpAsync(HttpMethod.Put, $"{_urlBase}/app-sync/{clave}/panel", new StringContent(json, Encoding.UTF8, "application/json"));
        }

        private async Task SincronizarOrdenesAsync(TallerDbContext db, string clave)
        {
            var payload = await ConstruirOrdenesAsync(db);
            var json = JsonSerializer.Serialize(payload);
            using var resp = await SyncHttpAsync(HttpMethod.Put, $"{_urlBase}/app-sync/{clave}/ordenes", new StringContent(json, Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// Only these two exception types have messages meant for the phone user; any other
        /// exception is replaced by a generic Spanish message.
        /// </summary>
        internal static string MensajeDeErrorAccion(Exception ex) =>
            ex is EntradaRapidaException or AccionAppException
                ? ex.Message
                : "No se pudo guardar en el taller. Revísalo a mano.";

        /// <summary>Recoge la cola de acciones hechas en el móvil, aplica las que aún no se aplicaron
        /// y devuelve al servidor cuáles quedaron hechas y el error de las que no.</summary>
        private async Task ProcesarAccionesAsync(IServiceProvider sp, string clave)
        {
            using var resp = await SyncHttpAsync(HttpMethod.Get, $"{_urlBase}/app-sync/{clave}/acciones", null);
            // A failed fetch just ends this step; the queue stays on the server and is fetched
            // again on the next pull.
            if (!resp.IsSuccessStatusCode) return;
            var acciones = JsonSerializer.Deserialize<List<AccionPendiente>>(await resp.Content.ReadAsStringAsync(),
                               new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<AccionPendiente>();
            if (acciones.Count == 0) return;

            var db = sp.GetRequiredService<TallerDbContext>();
            // Actions whose id is already in this store are not applied again but are still
            // acknowledged, so an action sent twice takes effect only once.
            var aplicadas = AplicadasStore.Cargar(db);
            var procesadas = new List<object>();
            // Applied oldest first, so an action that depends on an earlier one (such as a line on
            // an order made by a previous action) sees it.
            foreach (var a in acciones.OrderBy(x => x.CreadoEn))
            {
                // Invariant culture keeps the id text the same whatever the regional settings.
                var claveAccion = a.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string? error = null;
                if (!aplicadas.Contiene(claveAccion))
                {
                    try
                    {
                        await AplicarAccionAsync(sp, db, a);
                        aplicadas.Anadir(claveAccion);
                    }
                    catch (Exception ex) { db.ChangeTracker.Clear(); error = MensajeDeErrorAccion(ex); }
                }
                // Every fetched action is reported back, with error null when it was applied or
                // already applied.
                procesadas.Add(new { id = a.Id, error });
            }

            var ack = new StringContent(JsonSerializer.Serialize(procesadas), Encoding.UTF8, "application/json");
            using var _ = await SyncHttpAsync(HttpMethod.Post, $"{_urlBase}/app-sync/{clave}/acciones/procesadas", ack);
        }

        private static async Task AplicarAccionAsync(IServiceProvider sp, TallerDbContext db, AccionPendiente a)
        {
            var otRepo = sp.GetRequiredService<OrdenTrabajoRepository>();
            // The app user's name is marked with " (app)", so "operario1" is recorded as
            // "operario1 (app)".
            var usuario = a.NombreUsuario + " (app)";
            switch (a.Tipo)
            {
                case "CambiarPassword": await AplicarCambiarPasswordAsync(db, a); break;
                case "EditarCabecera": await AplicarEditarCabeceraAsync(db, a.OrdenTrabajoId, a.DatosJson); break;
                case "CrearOt": await AplicarCrearOtAsync(otRepo, a.DatosJson, usuario); break;
                case "AnadirLinea": await AnadirLineaAsync(otRepo, db, a, sp.GetService<ReporteErroresService>()); break;
                case "AnadirNota": await AnadirNotaAsync(db, a); break;
                case "MarcarFacturaCobrada": await MarcarFacturaCobradaAsync(db, sp, a); break;
                case "RecordatorioPago": await EnviarRecordatorioPagoAsync(db, sp, a); break;
                case "EntradaRapida":
                    DatosVehiculoDgt? dgt = null;
                    // The DGT lookup runs only when the phone left marca or modelo empty and sent
                    // a matrícula; if it fails, the entry is created with what the phone gave.
                    if (FaltaMarcaOModelo(a.DatosJson) && LeerCampoJson(a.DatosJson, "matricula") is { } matricula)
                        try { dgt = await sp.GetRequiredService<DgtMatriculaService>().ConsultarAsync(matricula); } catch { /* sin DGT se crea igual */ }
                    await AplicarEntradaRapidaAsync(sp.GetRequiredService<EntradaRapidaService>(), a.DatosJson, usuario, dgt?.Marca, dgt?.Modelo, dgt?.Anio);
                    break;
                case "RegistrarTiempo":
                    // Without an OperarioId the action does nothing and still counts as applied.
                    if (a.OperarioId is int operarioId)
                        await AplicarRegistrarTiempoAsync(sp.GetRequiredService<ControlTiemposRepository>(), a.OrdenTrabajoId, operarioId, a.DatosJson);
                    break;
                default:
                    // An unknown type throws a message the phone can show, so the action is
                    // reported with that error.
                    throw new AccionAppException($"Este programa no reconoce la acción «{a.Tipo}». Actualiza AlneNix en el ordenador del taller.");
            }
        }

        /// <summary>Descarga las fotos y firmas subidas desde el móvil y las guarda en su orden.</summary>
        private async Task ProcesarFotosAsync(IServiceProvider sp, string clave)
        {
            using var resp = await SyncHttpAsync(HttpMethod.Get, $"{_urlBase}/app-sync/{clave}/fotos", null);
            if (!resp.IsSuccessStatusCode) return;
            var contenido = await resp.Content.ReadAsStringAsync();
            var fotos = JsonSerializer.Deserialize<List<FotoPendiente>>(contenido, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                        ?? new List<FotoPendiente>();
            // An empty or null list ends the step without posting an acknowledgement.
            if (fotos.Count == 0) return;

            var otRepo = sp.GetRequiredService<OrdenTrabajoRepository>();
            var procesadas = new List<int>();
            foreach (var foto in fotos)
            {
                try
                {
                    var bytes = await SyncBytesAsync($"{_urlBase}/app-sync/{clave}/fotos/{foto.Id}");
                    // The type "firma" (any case) is saved as the delivery signature with the
                    // signer's name; any other type is added as an order image.
                    if (string.Equals(foto.Tipo, "firma", StringComparison.OrdinalIgnoreCase))
                        await otRepo.GuardarFirmaEntregaAsync(foto.OrdenTrabajoId, bytes, foto.NombreFirmante);
                    else
                        await otRepo.AgregarImagenBytesAsync(foto.OrdenTrabajoId, bytes, ExtensionDe(foto.ContentType));
                    procesadas.Add(foto.Id);
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException
                                           or TaskCanceledException or UnauthorizedAccessException)
                { /* no se confirma: se vuelve a intentar en el siguiente ciclo */ }
                catch { procesadas.Add(foto.Id); }
            }

            var ack = new StringContent(JsonSerializer.Serialize(procesadas), Encoding.UTF8, "application/json");
            await SyncHttpAsync(HttpMethod.Post, $"{_urlBase}/app-sync/{clave}/fotos/procesadas", ack);
        }

        /// <summary>
        /// Matched exactly and case-sensitive; any other value, null included, gives ".jpg", e.g.
        /// "image/heic" → ".jpg".
        /// </summary>
        private static string ExtensionDe(string? contentType) => contentType switch
        {
            "image/png" => ".png",
            "image/webp" => ".webp",
            "image/gif" => ".gif",
            _ => ".jpg"
        };

        /// <summary>Añade a la orden la línea que el mecánico apuntó desde el móvil.</summary>
        internal static async Task AnadirLineaAsync(OrdenTrabajoRepository otRepo, TallerDbContext db, AccionPendiente a, ReporteErroresService? reportes = null)
        {
            var descripcion = LeerCampo(a.DatosJson, "descripcion");
            // A line with no description is dropped without error, so the action counts as
            // applied.
            if (string.IsNullOrWhiteSpace(descripcion)) return;

            var tipoStr = LeerCampo(a.DatosJson, "tipo");
            if (!Enum.TryParse<TipoLineaOT>(tipoStr, out var tipo))
                throw new AccionAppException($"Este programa no reconoce el tipo de línea «{tipoStr}». Actualiza AlneNix en el ordenador del taller y vuelve a apuntarla.");
            // The quantity is parsed with invariant culture and must be greater than zero; zero, a
            // negative value or text throws a message for the phone.
            if (!decimal.TryParse(LeerCampo(a.DatosJson, "cantidad"), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var cantidad) || cantidad <= 0)
                throw new AccionAppException("La cantidad de la línea no es un número válido, así que no se ha apuntado. Vuelve a hacerlo desde el móvil.");

            int? articuloId = null;
            var referencia = LeerCampo(a.DatosJson, "referencia");
            if (tipo == TipoLineaOT.Material && !string.IsNullOrWhiteSpace(referencia))
            {
                // The reference is stripped of its QR prefix, trimmed and upper-cased, then
                // compared against the upper-cased references of active articles only; if none
                // matches, the line has no article.
                var refNorm = ArticuloRepository.QuitarPrefijoQr(referencia).Trim().ToUpper();
                articuloId = await db.Articulos.AsNoTracking()
                    .Where(x => x.Activo && x.Referencia.ToUpper() == refNorm)
                    .Select(x => (int?)x.Id).FirstOrDefaultAsync();
            }

            // The price is always set to zero; the line only records what was used.
            var añadida = await otRepo.AgregarLineaAsync(a.OrdenTrabajoId, new LineaOT
            {
                Tipo = tipo,
                Descripcion = descripcion.Trim(),
                Cantidad = cantidad,
                PrecioUnitario = 0m,
                ArticuloId = articuloId,
            });
            // False means the order refused the line; the comment below records that this happens
            // when it is already invoiced.
            if (añadida) return;

            // La OT ya está facturada y no admite más líneas: queda anotado en la orden y en el
            // informe de errores, para que se vea y se pueda cobrar.
            await AnotarEnLaOrdenAsync(db, a.OrdenTrabajoId,
                $"⚠ {a.NombreUsuario} (app) apuntó «{descripcion.Trim()}» (x{cantidad:0.##}), pero esta OT " +
                "ya está facturada y no admite más líneas. Si el trabajo se hizo, ábrele una OT nueva.");
            reportes?.Reportar($"Trabajo apuntado desde el móvil sobre una OT ya facturada (OT #{a.OrdenTrabajoId})",
                $"{a.NombreUsuario} apuntó «{descripcion.Trim()}» (x{cantidad:0.##}). No se ha añadido a la " +
                "OT porque ya está facturada; queda anotado en las notas internas de esa OT. Si el trabajo se hizo, hay que abrir una OT nueva para poder cobrarlo.");
        }

        internal static async Task AplicarEntradaRapidaAsync(EntradaRapidaService svc, string datosJson, string usuario,
            string? dgtMarca, string? dgtModelo, int? dgtAnio)
        {
            // Empty data means nothing to create and counts as applied.
            if (string.IsNullOrWhiteSpace(datosJson)) return;
            using var doc = System.Text.Json.JsonDocument.Parse(datosJson);
            var r = doc.RootElement;
            var marca = Texto("marca");
            var modelo = Texto("modelo");
            var anio = Int("anio");
            // Phone values win and DGT values only fill the blanks: a blank marca with DGT "SEAT"
            // gives "SEAT". Missing km gives 0, and missing matrícula, client name or description
            // gives "".
            var d = new DatosEntradaRapida(
                Texto("matricula") ?? "",
                string.IsNullOrWhiteSpace(marca) ? dgtMarca : marca,
                string.IsNullOrWhiteSpace(modelo) ? dgtModelo : modelo,
                anio ?? dgtAnio, Int("km") ?? 0,
                Texto("clienteNombre") ?? "", Texto("clienteTelefono"), Texto("clienteEmail"),
                Texto("descripcion") ?? "");
            await svc.CrearAsync(d, usuario);

            string? Texto(string campo) =>
                r.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            int? Int(string campo) =>
                r.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
        }

        internal static async Task AplicarRegistrarTiempoAsync(ControlTiemposRepository tiempos, int otId, int operarioId, string datosJson)
        {
            if (string.IsNullOrWhiteSpace(datosJson)) return;
            using var doc = System.Text.Json.JsonDocument.Parse(datosJson);
            var r = doc.RootElement;
            // An unreadable date gives today; a parsed date loses its time part. The text is
            // parsed with the current culture.
            var fecha = DateTime.TryParse(Texto("fecha"), out var f) ? f.Date : DateTime.Today;
            TimeSpan? horaInicio = System.TimeSpan.TryParse(Texto("horaInicio"), out var hi) ? hi : null;
            TimeSpan? horaFin = System.TimeSpan.TryParse(Texto("horaFin"), out var hf) ? hf : null;
            decimal? horasManual = Dec("horasManual");
            // Entries with neither a start time nor manual hours are dropped without error.
            if (horaInicio == null && horasManual == null) return;
            await tiempos.RegistrarTiempoAsync(otId, operarioId, fecha, horaInicio, horaFin, horasManual,
                Texto("descripcion"), null, false);

            string? Texto(string campo) =>
                r.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            decimal? Dec(string campo) =>
                r.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var n) ? n : null;
        }
    }
}
