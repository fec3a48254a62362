using System.IO;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Taller.App.Services;

// Servicio singleton que gestiona la activación y validación de licencias de forma online.
public class LicenciaService
{
    // Endpoints por defecto (desplegados). Se pueden sobrescribir desde appsettings.json:
    //   "Licencias": { "UrlValidacion": "...", "UrlActivacion": "...", "UrlCompra": "..." }
    private const string DefaultUrlValidacion = "https://api.servidor-licencias.example/licencias/validar";
    private const string DefaultUrlActivacion = "https://api.servidor-licencias.example/licencias/activar";
    private const string DefaultUrlCompra     = "https://servidor-licencias.example/#precios";
    private const string DefaultUrlSoporte    = "https://api.servidor-licencias.example/soporte.html";

    public string UrlValidacion { get; }
    public string UrlActivacion { get; }
    public string UrlCompra { get; }
    public string UrlSoporte { get; }

    /// <summary>URL de soporte con la clave de licencia en la query (si la hay).</summary>
    public string UrlSoporteConClave
    {
        get
        {
            var clave = Info.Clave;
            if (string.IsNullOrWhiteSpace(clave)) return UrlSoporte;
            // A URL without a query gets "?clave=...", while one that already has a query gets
            // "&clave=...". The key is escaped so characters like '+' or '&' survive in the query.
            var sep = UrlSoporte.Contains('?') ? "&" : "?";
            return UrlSoporte + sep + "clave=" + Uri.EscapeDataString(clave);
        }
    }

    public const string NombreProducto = "AlneNix";
    private const int DiasGracia = 7;        // días sin revalidar online antes de pedir reconexión
    private const int DiasEntreChecks = 7;   // revalida online cada N días (sin invalidar la licencia)
    private const int DiasPrueba = 14;       // días de prueba gratuita sin licencia activa

    private readonly string _carpeta;
    private readonly string _rutaLicencia;
    private readonly string _rutaPrueba;
    private readonly VerificadorTokenLicencia _verificadorToken;
    /// Modo aislado (tests): no toca el registro de Windows que guarda el inicio de la prueba.
    private readonly bool _aislado;
    // Registro de Windows (HKCU) que sobrevive a la desinstalación: guarda el inicio de la
    // prueba para que quitar y volver a instalar no reinicie los 14 días.
    private const string ClaveRegistroPrueba = @"Software\AlneNix";
    /// <summary>
    /// The 10-second timeout throws inside the HTTP calls, and the callers' catch treats it like a
    /// network failure, not a rejection.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    // Prefijo de licencia.json cuando el fichero se cifra con DPAPI.
    private const string PrefijoDpapi = "dpapi:";

    private LicenciaInfo _info = new();

    public LicenciaService(IConfiguration config, string? carpetaDatos = null)
    {
        // Passing any data folder switches to isolated mode, so the registry copy of the trial
        // start is never read or written.
        _aislado = carpetaDatos != null;
        var cfg = config.GetSection("Licencias");
        UrlValidacion = cfg["UrlValidacion"] ?? DefaultUrlValidacion;
        UrlActivacion = cfg["UrlActivacion"] ?? DefaultUrlActivacion;
        UrlCompra     = cfg["UrlCompra"]     ?? DefaultUrlCompra;
        UrlSoporte    = cfg["UrlSoporte"]    ?? DefaultUrlSoporte;
        _verificadorToken = new VerificadorTokenLicencia(cfg["ClavePublicaFirma"]);

        _carpeta       = carpetaDatos
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), NombreProducto);
        _rutaLicencia  = Path.Combine(_carpeta, "licencia.json");
        _rutaPrueba    = Path.Combine(_carpeta, "prueba.json");
        // The folder must exist before the trial file is written and before any save.
        Directory.CreateDirectory(_carpeta);
        _info          = CargarLocal();
        // The constructor only uses local data and the registry, never the network. Online checks
        // happen in ComprobarAlIniciarAsync.
        ActualizarEstadoPrueba();
    }

    public LicenciaInfo Info => _info;
    public bool EnPeriodoDePrueba { get; private set; }
    public int DiasPruebaRestantes { get; private set; }

    // Se puede trabajar con licencia activa, en gracia o durante la prueba.
    public bool PuedeOperar =>
        _info.Estado is EstadoLicencia.Activa or EstadoLicencia.EnGracia || EnPeriodoDePrueba;

    public bool SoloLectura => !PuedeOperar;

    /// <summary>
    /// A feature counts only while the app can operate, so an expired or suspended licence loses
    /// every feature even if the list is still stored.
    /// </summary>
    public bool TieneFuncion(string funcionalidad) =>
        PuedeOperar && _info.Funcionalidades.Contains(funcionalidad);

    public string MensajeBanner => _info.Estado switch
    {
        EstadoLicencia.NoActivada => EnPeriodoDePrueba
            ? $"🎁 Prueba gratuita: quedan {DiasPruebaRestantes} día(s). Actívala para no perder el acceso."
            : "⚠ Prueba gratuita terminada. Tus datos siguen aquí, a salvo — solo lectura. Actívala para volver a facturar.",
        EstadoLicencia.EnGracia =>
            $"⚠ Sin conexión para renovar licencia. Quedan {DiasGraciaRestantes()} días de gracia (sigues facturando con normalidad).",
        EstadoLicencia.Caducada =>
            "🔒 Suscripción caducada. Tranquilo: tus datos están intactos y a salvo; solo no puedes crear documentos nuevos hasta renovar.",
        EstadoLicencia.Suspendida =>
            "🚫 Licencia suspendida. Tus datos están a salvo. Contacta con soporte para reactivarla.",
        EstadoLicencia.EquipoNoAutorizado =>
            "💻 Tu licencia es válida, pero este ORDENADOR no está autorizado (¿PC nuevo o Windows reinstalado?). Tus datos están a salvo. Contacta con soporte para trasladar la licencia a este equipo.",
        _ => string.Empty,
    };

    /// <summary>
    /// Every non-active state shows the banner, including EnGracia and the running trial.
    /// </summary>
    public bool MostrarBanner => _info.Estado != EstadoLicencia.Activa;

    // ── Estado del período de prueba ─────────────────────────────────────────

    private void ActualizarEstadoPrueba()
    {
        // Any state other than NoActivada, including Caducada or Suspendida, never falls back to
        // the free trial.
        if (_info.Estado != EstadoLicencia.NoActivada) { EnPeriodoDePrueba = false; DiasPruebaRestantes = 0; return; }

        // Día de inicio de la prueba: el más antiguo que se recuerde, para que quitar y
        // volver a instalar no reinicie los 14 días. Se guarda en el Registro
        // (HKCU\Software\AlneNix), que sobrevive a la desinstalación, y en el
        // prueba.json de la carpeta de datos.
        DateTime? ancla = null;
        var inicioRegistro = LeerInicioPruebaDelRegistro();
        if (File.Exists(_rutaPrueba))
        {
            // An unreadable or unparsable file is ignored here and rewritten below from the
            // registry date or today.
            try { ancla = ParsearFecha(File.ReadAllText(_rutaPrueba).Trim()); }
            catch { ancla = null; }
        }
        // The earliest known date wins, and today is used only when neither copy exists. Example:
        // file says the 10th and registry says the 3rd, so the start is the 3rd and both copies
        // are set to it.
        var inicio = new[] { ancla, inicioRegistro }.Where(f => f.HasValue).Select(f => f!.Value.Date)
            .DefaultIfEmpty(HoyEfectivo().Date).Min();
        // Sincroniza las dos copias si divergen (fichero borrado o no escribible).
        if (ancla is null || ancla.Value.Date != inicio)
        {
            // A failed write is ignored because the registry copy still keeps the start date.
            try { Taller.Data.EscrituraAtomica.EscribirTexto(_rutaPrueba, inicio.ToString("O")); } catch { }
        }
        if (inicioRegistro is null || inicioRegistro.Value.Date != inicio)
            GuardarInicioPruebaEnRegistro(inicio);

        // Example: start on the 1st and today the 5th gives 4 days used and 10 left. On the 15th,
        // 14 are used, 0 remain and the trial is over.
        var diasUsados   = (HoyEfectivo().Date - inicio).Days;
        DiasPruebaRestantes = Math.Max(0, DiasPrueba - diasUsados);
        EnPeriodoDePrueba   = DiasPruebaRestantes > 0;

        // 🎴 Anti-manipulación de reloj: la máxima fecha vivida se recuerda siempre.
        RegistrarFechaVista(null);
        // The furthest date seen is stored so that a clock set back is still caught on the next
        // start.
        if (_info.Estado != EstadoLicencia.NoActivada || _info.FechaMaximaVista != null)
            GuardarLocal();
    }

    // ── Inicio de la prueba en el Registro de Windows (HKCU\Software\AlneNix) ───────
    // Guarda el día en que empezó la prueba. Sobrevive a la desinstalación: es lo
    // que impide desinstalar y volver a instalar para reiniciar los 14 días.
    private DateTime? LeerInicioPruebaDelRegistro()
    {
        if (_aislado) return null;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClaveRegistroPrueba);
            // A missing key or a value that is not a string is treated as "no date".
            if (key?.GetValue("InicioPrueba") is not string s) return null;
            return DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind);
        }
        catch { return null; }
    }

    private void GuardarInicioPruebaEnRegistro(DateTime inicio)
    {
        if (_aislado) return; // nunca escribir en el registro real desde un test
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ClaveRegistroPrueba);
            key?.SetValue("InicioPrueba", inicio.ToString("O"));
        }
        catch { }
    }

    // Llamado al iniciar: comprueba la licencia.
    // Con verificador de token configurado: se verifica el token firmado offline.
    // Sin él: comportamiento antiguo, todo lo valida el servidor.
    public async Task<EstadoLicencia> ComprobarAlIniciarAsync()
    {
        // State is reloaded from disk on every call, so changes saved since construction are
        // picked up.
        _info = CargarLocal();
        ActualizarEstadoPrueba();

        // An unactivated copy never contacts the server, and only the trial decides.
        if (_info.Estado == EstadoLicencia.NoActivada) return EstadoLicencia.NoActivada;

        if (_verificadorToken.Configurado)
            return await ComprobarConTokenAsync();

        // Sin token (modelo antiguo): el servidor es la única fuente de verdad.
        return await ComprobarSoloOnlineAsync();
    }

    // Decisión con token firmado. Revalida online si no hay token válido o cada
    // DiasEntreChecks (7 días):
    //   · Online que confirma: se vuelve a verificar el token recibido.
    //   · Online que RECHAZA: se aplica al instante (caducada / suspendida / equipo no autorizado).
    //   · Online caído: se sigue con el token mientras sea válido; sin él, 7 días de gracia.
    private async Task<EstadoLicencia> ComprobarConTokenAsync()
    {
        var hoy = HoyEfectivo();
        var token = VerificarToken(hoy);

        // A revalidation runs when there is no valid token, or when 7 or more days have passed
        // since the last good check. With no check recorded, MinValue makes the gap huge, so it
        // always runs. Example: checked on the 1st, today the 8th, so 7 days and a revalidation.
        if (token is null || (hoy - (_info.UltimaValidacionOnline?.Date ?? DateTime.MinValue)).TotalDays >= DiasEntreChecks)
        {
            var resultado = await ValidarOnlineDetalladoAsync();
            if (resultado.Ok)
            {
                // The server date may have moved the furthest date seen forward, so the effective
                // date is recomputed before checking the new token.
                hoy = HoyEfectivo();
                token = VerificarToken(hoy);
            }
            else if (resultado.RespondioElServidor)
            {
                // El servidor ha RECHAZADO: se respeta AL INSTANTE — no cabe el token viejo ni la gracia.
                _info.Token = null;                 // revocar el acceso offline
                _info.Estado = resultado.Estado;
                _info.MotivoRechazo = resultado.Mensaje;
                GuardarLocal();
                return _info.Estado;
            }
            // Online caído → ni se toca el token ni la fecha del último check.
        }

        if (token is not null)
        {
            // El token manda: plan, caducidad y funcionalidades firmadas.
            _info.MotivoRechazo = null;
            if (token.Plan is not null) _info.Plan = token.Plan;
            _info.FechaExpiracion = token.Expiracion;
            _info.Funcionalidades = token.Funcionalidades;
            // Dates are compared without time, so a token expiring today is still active.
            _info.Estado = token.Expiracion.Date >= hoy.Date
                ? EstadoLicencia.Activa
                : EstadoLicencia.Caducada;
            GuardarLocal();
            return _info.Estado;
        }

        // Sin token válido ni renovación: gracia de 7 días desde el último check bueno.
        var dias = (hoy - (_info.UltimaValidacionOnline?.Date ?? DateTime.MinValue)).TotalDays;
        _info.Estado = dias <= DiasGracia ? EstadoLicencia.EnGracia : EstadoLicencia.Caducada;
        GuardarLocal();
        return _info.Estado;
    }

    // Sin token (modelo antiguo): el servidor es la única fuente de verdad.
    private async Task<EstadoLicencia> ComprobarSoloOnlineAsync()
    {
        var hoy = HoyEfectivo();

        // Licencia con fecha ya pasada → caducada (sin tocar red)
        if (_info.FechaExpiracion.HasValue && _info.FechaExpiracion.Value.Date < hoy.Date)
        {
            _info.Estado = EstadoLicencia.Caducada;
            GuardarLocal();
            return EstadoLicencia.Caducada;
        }

        // Revalidación online cada DiasEntreChecks (7 días) sin invalidar la licencia
        if ((hoy - (_info.UltimaValidacionOnline?.Date ?? DateTime.MinValue)).TotalDays >= DiasEntreChecks)
        {
            var resultado = await ValidarOnlineDetalladoAsync();
            // A rejection is told apart from a network failure only by the server having answered
            // with "valida" false.
            if (resultado.RespondioElServidor && !resultado.Ok)
            {
                // El servidor ha RECHAZADO (suspendida/caducada/otra máquina): se respeta
                // AL INSTANTE — ni gracia de 7 días ni datos viejos.
                _info.Token = null;
                _info.Estado = resultado.Estado;
                _info.MotivoRechazo = resultado.Mensaje;
                GuardarLocal();
                return _info.Estado;
            }

            if (!resultado.Ok)
            {
                // Error de red (o respuesta inválida): vale un token firmado vigente; si no, gracia.
                var token = VerificarToken(hoy);
                if (token is not null && token.Expiracion.Date >= hoy.Date)
                {
                    if (token.Plan is not null) _info.Plan = token.Plan;
                    _info.FechaExpiracion = token.Expiracion;
                    _info.Funcionalidades = token.Funcionalidades;
                    _info.Estado = EstadoLicencia.Activa;
                    GuardarLocal();
                    return EstadoLicencia.Activa;
                }
                // Here a missing last check falls back to today, so the count is 0 and the result
                // is EnGracia, unlike the token path.
                var dias = (hoy - (_info.UltimaValidacionOnline?.Date ?? hoy)).TotalDays;
                _info.Estado = dias <= DiasGracia
                    ? EstadoLicencia.EnGracia
                    : EstadoLicencia.Caducada;
                GuardarLocal();
                return _info.Estado;
            }
        }

        // Reached when no check was due or the server confirmed the licence.
        _info.Estado = EstadoLicencia.Activa;
        GuardarLocal();
        return EstadoLicencia.Activa;
    }

    // Fecha efectiva para evaluar caducidades: la mayor entre la fecha del sistema y la
    // máxima ya vivida. Un reloj atrasado a mano no libera caducidades ni funcionalidades.
    private DateTime HoyEfectivo()
    {
        var ahora = DateTime.Today;
        // Example: system clock shows the 3rd and the furthest date seen is the 10th, so the 10th
        // is used.
        return _info.FechaMaximaVista is { } m && m.Date > ahora ? m.Date : ahora;
    }

    // Recuerda la máxima fecha vista a partir del reloj del equipo, la fecha del
    // servidor (si la hay) y la máxima ya guardada.
    private void RegistrarFechaVista(DateTime? fechaServidor) =>
        _info.FechaMaximaVista = FechaVista.Avanzar(
            _info.FechaMaximaVista ?? DateTime.Today, DateTime.Today, fechaServidor);

    private static DateTime ParsearFecha(string s) => DateTime.Parse(s,
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.RoundtripKind);

    // Activar clave de licencia (primera vez)
    public async Task<(bool ok, string mensaje)> ActivarAsync(string clave, string email)
    {
        // The key is normalised before the emptiness check, so a key of only spaces is rejected.
        clave = clave.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(clave) || string.IsNullOrWhiteSpace(email))
            return (false, "Introduce la clave de licencia y el email.");

        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                clave,
                email,
                machineId = ObtenerMachineId(),
                producto = NombreProducto,
                version = Version,
                os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            });
            using var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(UrlActivacion, content);

            // 429 is reported separately because retrying later can succeed, unlike other error
            // codes.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return (false, "Demasiados intentos seguidos. Espera un minuto y vuelve a intentarlo.");
            if (!response.IsSuccessStatusCode)
                return (false, $"Error del servidor ({(int)response.StatusCode}). Verifica tu clave.");

            var json = await response.Content.ReadAsStringAsync();
            using var doc  = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing "valida" property counts as an invalid key.
            if (!root.TryGetProperty("valida", out var valida) || !valida.GetBoolean())
            {
                var msg = root.TryGetProperty("mensaje", out var m) ? m.GetString() : "Clave no válida.";
                return (false, msg ?? "Clave no válida.");
            }

            // The whole record is replaced. Without server values the plan is "Estándar" and
            // expiry is one month from today.
            _info = new LicenciaInfo
            {
                Clave = clave,
                Email = email,
                Plan  = root.TryGetProperty("plan", out var p) ? p.GetString() : "Estándar",
                NombreTitular = root.TryGetProperty("nombre", out var n) ? n.GetString() : null,
                FechaExpiracion = root.TryGetProperty("expiracion", out var exp)
                    ? ParsearFecha(exp.GetString()!)
                    : DateTime.Today.AddMonths(1),
                UltimaValidacionOnline = DateTime.Now,
                Estado = EstadoLicencia.Activa,
                Funcionalidades = LeerFuncionalidades(root),
                // token firmado + secreto de sincronía (plan Cloud)
                Token      = root.TryGetProperty("token", out var tok)   ? tok.GetString()   : null,
                SyncSecret = root.TryGetProperty("syncSecret", out var ss) ? ss.GetString() : null,
            };
            // La fecha del servidor fija el mínimo vivido.
            RegistrarFechaVista(response.Headers.Date?.UtcDateTime);
            GuardarLocal();
            // Estado is now Activa, so this clears the trial flags and days left.
            ActualizarEstadoPrueba(); // la activación sale del período de prueba

            return (true, $"✓ Licencia activada. Plan: {_info.Plan}. Válida hasta: {_info.FechaExpiracion:dd/MM/yyyy}.");
        }
        catch (Exception ex)
        {
            return (false, $"No se pudo conectar con el servidor de licencias: {ex.Message}");
        }
    }

    // Revalidación manual (botón en la UI)
    public async Task<bool> RevalidarOnlineAsync() => (await ValidarOnlineDetalladoAsync()).Ok;

    // Verifica el token firmado de la licencia; null si no hay token o no es válido.
    // Ligado a la clave y al identificador de la máquina.
    private TokenLicencia? VerificarToken(DateTime hoy) => _verificadorToken.Verificar(
        _info.Token, hoy, _info.Clave, ObtenerMachineId());

    /// <summary>Resultado de consultar el servidor. RespondioElServidor=true con Ok=false es un
    /// RECHAZO (caducada, suspendida, equipo no autorizado…); distinto de un fallo de red
    /// (Ok=false y RespondioElServidor=false): en el rechazo NO cabe la gracia de 7 días.</summary>
    private record ResultadoValidacion(bool Ok, bool RespondioElServidor, EstadoLicencia Estado, string? Mensaje);

    // Consulta el servidor y, si confirma, actualiza la caducidad y el estado local.
    private async Task<ResultadoValidacion> ValidarOnlineDetalladoAsync()
    {
        // Without a key this reports a non-response, so callers apply grace instead of a
        // rejection.
        if (string.IsNullOrWhiteSpace(_info.Clave)) return new(false, false, EstadoLicencia.NoActivada, null);
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                clave = _info.Clave,
                machineId = ObtenerMachineId(),
                producto = NombreProducto,
                version = Version,
                os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            });
            using var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(UrlValidacion, content);
            // An HTTP error status is treated as a network failure, not as a rejection, so grace
            // still applies.
            if (!response.IsSuccessStatusCode) return new(false, false, _info.Estado, null);

            var json = await response.Content.ReadAsStringAsync();
            using var doc  = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Only an answer the server actually sent with "valida" false or missing counts as a
            // rejection. The message decides which state follows.
            if (!root.TryGetProperty("valida", out var valida) || !valida.GetBoolean())
            {
                var mensaje = root.TryGetProperty("mensaje", out var mRaiz) ? mRaiz.GetString() : null;
                return new(false, true, EstadoDesdeMensaje(mensaje), mensaje);
            }

            if (root.TryGetProperty("expiracion", out var exp))
                _info.FechaExpiracion = ParsearFecha(exp.GetString()!);
            if (root.TryGetProperty("plan", out var plan))
                _info.Plan = plan.GetString();
            // The feature list is replaced on every confirmation. If it is missing, the list
            // becomes empty.
            _info.Funcionalidades = LeerFuncionalidades(root);
            // token firmado (se renueva con la revalidación normal)
            if (root.TryGetProperty("token", out var tok))
                _info.Token = tok.GetString();

            // The sync secret is overwritten only by a string value, while the token is
            // overwritten by whatever "token" holds, including JSON null.
            if (root.TryGetProperty("syncSecret", out var ss) && ss.ValueKind == JsonValueKind.String)
                _info.SyncSecret = ss.GetString();
            _info.UltimaValidacionOnline = DateTime.Now;
            _info.Estado = EstadoLicencia.Activa;
            _info.MotivoRechazo = null; // licencia al día: se limpia cualquier motivo previo
            // La fecha del servidor fija el mínimo vivido.
            RegistrarFechaVista(response.Headers.Date?.UtcDateTime);
            GuardarLocal();
            return new(true, true, EstadoLicencia.Activa, null);
        }
        catch { return new(false, false, _info.Estado, null); }
    }

    /// <summary>Mapea el mensaje literal del servidor al EstadoLicencia local, para que la
    /// suspensión y el resto de rechazos se apliquen al instante, sin esperar a la gracia.</summary>
    private static EstadoLicencia EstadoDesdeMensaje(string? mensaje)
    {
        // Matching is case-insensitive and accepts the form with or without the accent. Any other
        // or missing message means Caducada.
        var m = (mensaje ?? "").ToLowerInvariant();
        if (m.Contains("suspendida")) return EstadoLicencia.Suspendida;
        if (m.Contains("no está autorizado") || m.Contains("no esta autorizado")) return EstadoLicencia.EquipoNoAutorizado;
        return EstadoLicencia.Caducada;
    }

    /// <summary>Días restantes de la gracia offline (desde la última revalidación correcta),
    /// mostrados en el banner.</summary>
    private int DiasGraciaRestantes() =>
        _info.UltimaValidacionOnline is { } u
            ? Math.Max(0, DiasGracia - (int)(HoyEfectivo().Date - u.Date).TotalDays)
            : 0;

    private static List<string> LeerFuncionalidades(JsonElement root)
    {
        if (!root.TryGetProperty("funcionalidades", out var fn) || fn.ValueKind != JsonValueKind.Array)
            return new List<string>();
        // Null and blank entries are dropped. A non-string element throws, and the callers' catch
        // turns that into a failure.
        return fn.EnumerateArray()
            .Select(e => e.GetString())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!)
            .ToList();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string ObtenerMachineId() => MaquinaId.Obtener();

    /// <summary>
    /// ToString(3) gives major.minor.build, for example "2.4.1". "1.0" is used when the assembly
    /// has no version.
    /// </summary>
    public static readonly string Version =
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0";

    // Persistencia local. licencia.json lleva datos personales (clave/email/nombre): se
    // guarda cifrado con DPAPI. Si al leer sale JSON legible (fichero anterior en claro),
    // se lee tal cual y se reescribe cifrado en el siguiente guardado.
    private LicenciaInfo CargarLocal()
    {
        if (!File.Exists(_rutaLicencia)) return new();
        try
        {
            var contenido = File.ReadAllText(_rutaLicencia);
            // The prefix check is ordinal. A file without it is parsed as plain JSON.
            if (contenido.StartsWith(PrefijoDpapi, StringComparison.Ordinal))
            {
                try
                {
                    var cifrado = Convert.FromBase64String(contenido[PrefijoDpapi.Length..]);
                    var claro = System.Security.Cryptography.ProtectedData.Unprotect(
                        cifrado, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    contenido = System.Text.Encoding.UTF8.GetString(claro);
                }
                catch { return new(); } // otro usuario/máquina o datos dañados: como si no hubiera licencia
            }
            return JsonSerializer.Deserialize<LicenciaInfo>(contenido) ?? new();
        }
        catch { return new(); }
    }

    private void GuardarLocal()
    {
        var json = JsonSerializer.Serialize(_info, new JsonSerializerOptions { WriteIndented = true });
        // Escritura atómica: evita un fichero a medio escribir.
        // Cifrado DPAPI (CurrentUser). Si el cifrado falla, se cae a texto plano para no
        // perder la licencia en el equipo.
        string contenido;
        try
        {
            var cifrado = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(json), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            contenido = PrefijoDpapi + Convert.ToBase64String(cifrado);
        }
        catch { contenido = json; }
        Taller.Data.EscrituraAtomica.EscribirTexto(_rutaLicencia, contenido);
    }
}
