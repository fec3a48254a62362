using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Globalization;
using System.Windows.Markup;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.App.Views;
using Taller.Data;
using Taller.Domain;

namespace Taller.App;

public partial class App : Application
{
    public static IServiceProvider Services { get; private set; } = null!;

    private static AmbitosDePantalla? _ambitos;
    private static InstanciaUnica? _instancia;
    /// <summary>
    /// Shutdown() does not stop the method that is running. So after a refused password change or
    /// PIN, the callers test this flag and return before opening the main window.
    /// </summary>
    private static bool _salidaSolicitada;

    /// <summary>
    /// Resuelve una pantalla en su propio ÁMBITO (scope) en vez de usar el
    /// contenedor raíz. Con Scoped+root los repositorios compartirían UN único
    /// DbContext entre todas las pantallas (modo SQLite local), y una excepción
    /// dejaba ese contexto con un cambio pendiente apuntalado. El ámbito se
    /// mantiene el tiempo que la pantalla esté abierta (la sustitución muere
    /// justo al cerrar la ventana, así que no se filtra nada).
    /// </summary>
    public static T CrearParaPantalla<T>()
    {
        // This is created on first use with the provider current at that moment. In OnStartup the
        // first call comes from MostrarLogin, after ComprobarConexionDeRedYOfrecerSalida may have
        // rebuilt Services.
        _ambitos ??= new AmbitosDePantalla(Services);
        return _ambitos.Crear<T>();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Una sola instancia por equipo: dos instancias abiertas a la vez hacían
        // los backups el uno del otro y se borraban sin avisar. Si ya hay una,
        // se trae al frente y esta se cierra.
        _instancia = new InstanciaUnica();
        // This is checked before the database, backups or services are touched, so a second copy
        // leaves nothing behind.
        if (!_instancia.EsLaPrimera)
        {
            InstanciaUnica.TraerAlFrenteLaOtraInstancia();
            // Shutdown only queues the exit; the return stops the rest of startup.
            Shutdown();
            return;
        }

        // Hace que WPF use cultura española (fechas, decimales) también en los
        // diálogos "Abrir/Guardar archivo", formularios con DatePicker, etc.
        var idiomaDelSistema = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
        // The language comes from the Windows culture and is not fixed. OverrideMetadata throws if
        // repeated for the same type, so this must run once per process, before any element is
        // created.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(idiomaDelSistema));
        // TextElement covers Run, Paragraph and similar content elements, which do not derive from
        // FrameworkElement.
        FrameworkContentElement.LanguageProperty.OverrideMetadata(
            typeof(System.Windows.Documents.TextElement),
            new FrameworkPropertyMetadata(idiomaDelSistema));

        ScrollSpeed.Registrar();

        // Services is still null if the app exits before the provider is built, hence the ?.
        // calls. Environment.Exit, used further down, does not raise this event.
        Exit += (_, _) =>
        {
            Services?.GetService<AprobacionHttpService>()?.Detener();
            Services?.GetService<RecordatorioRevisionService>()?.Detener();
            Services?.GetService<SolicitudesCitaPollingService>()?.Detener();
            Services?.GetService<ResumenJefeService>()?.Detener();
            Services?.GetService<AppSyncService>()?.Detener();
            _instancia?.Dispose();
        };
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // Antes solo se anotaba en un .txt que nadie miraba. Un fallo
            // silencioso en lo que corre en segundo plano (vigilancia,
            // sincronización…) es justo de lo que hay que enterarse.
            args.SetObserved();
            // AppendAllText needs the OrdenMotor folder to exist; ConfigureServices creates it.
            File.AppendAllText(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OrdenMotor", "task_errors.log"),
                $"[{DateTime.Now}] UnobservedTask: {args.Exception}\n\n");
            Services?.GetService<ReporteErroresService>()
                ?.Reportar("UnobservedTask: " + args.Exception.Message, args.Exception.ToString());
        };

        // Aviso (sin bloquear) si la base está en una carpeta de red en formato
        // SQLite: con varios equipos a la vez puede corromperse.
        AvisarSiSqliteEnRed();
        // Mover la carpeta vieja ("OrdenMotor Taller") a la nueva, si existe.
        try { CarpetaDatos.MigrarCarpetaViejaSiHace(); }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo unificar la carpeta de datos: " + ex.Message,
                "OrdenMotor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Si quedó programada una recuperación de copia, se aplica AHORA, antes de abrir la base.
        try
        {
            // This is read straight from appsettings because the container does not exist yet. The
            // restore must run before any DbContext opens the file.
            var configuracion = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true).Build();
            // It uses the same effective connection string as ConfigureServices, so the restore
            // targets the database the app will open.
            if (RestauracionAlArranque.AplicarSiHay(BackupService.RutaBase(
                    new ConexionService(null).ConnectionStringEfectiva(configuracion.GetConnectionString("Default")))))
                MessageBox.Show("Copia de seguridad restaurada.", "OrdenMotor",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo aplicar la copia a restaurar: " + ex.Message
                + "\n\nTu base de datos actual sigue intacta; el programa continúa con ella.",
                "OrdenMotor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        var services = new ServiceCollection();
        ConfigureServices(services);
        // Everything resolved from here on uses this provider, which the server check just below
        // may replace. That check runs before migration, seeding and the background services, so
        // none of them work on a local fallback base when the server is unreachable.
        Services = services.BuildServiceProvider();

        // ANTES del login: en modo red, confirmar contra el servidor de verdad.
        // Sin esto, la ficha «Conectado» de “Puestos de trabajo” podía estar en
        // verde mientras se trabajaba contra una base local vacía (otra carpeta
        // «OrdenMotor Taller» en el escritorio, otra unidad X…).
        if (!ComprobarConexionDeRedYOfrecerSalida()) return;

        using (var scope = Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<TallerDbContext>();
            // Antes del login y con copia de seguridad previa: un cambio de
            // esquema es irreversible y nunca puede pasar en silencio.
            MigrarConCopiaDeSeguridad(db);
            var usuarioRepo = scope.ServiceProvider.GetRequiredService<UsuarioRepository>();
            var almacenRepo = scope.ServiceProvider.GetRequiredService<AlmacenRepository>();
            // Task.Run plus GetResult blocks the UI thread while the awaits continue on the pool;
            // awaiting on the UI thread and then blocking would deadlock. The order is: admin
            // seed, then linking mechanics to Operarios, then the default warehouse.
            Task.Run(async () =>
            {
                await usuarioRepo.SeedAdminSiVacioAsync();
                // Antes del seed del propio Operario: si hay cuentas de mecánico sin
                // Operario vinculado (caso de una base con datos antiguos o importados),
                // se le crea uno para que la asignación, las horas, la firma y la
                // hoja de ruta de obra funcionen. Idempotente: no toca lo bien hecho.
                await usuarioRepo.MigrarMecanicosSinOperarioAsync();
                await almacenRepo.SeedDefaultAsync();
            }).GetAwaiter().GetResult();
        }

        // Situación: el programa abre "vacío" porque los datos están en una
        // cuenta de Windows distinta de la actual. Se avisa en vez de parecer que se han perdido.
        AvisarSiLosDatosEstanEnOtraCuenta();

        var backup = Services.GetRequiredService<BackupService>();
        // The catch-up backup runs in the background and does not delay login.
        Task.Run(() => backup.HacerBackupSiCorresponde());
        backup.IniciarProgramada();

        // Ajustes de VERI*FACTU que afectan al comportamiento global: cotejo de pruebas y oficio.
        {
            var cfgFiscal = Services.GetRequiredService<ConfiguracionTallerService>().Obtener();
            // Any environment other than exactly "Produccion", null included, uses the test
            // setting. Sending to the AEAT needs both mode "AEAT" and a certificate path.
            Verifactu.UsarCotejoPruebas = cfgFiscal.VerifactuEntorno != "Produccion";
            Verifactu.RemiteAAeat = cfgFiscal.VerifactuModo == "AEAT"
                && !string.IsNullOrWhiteSpace(cfgFiscal.VerifactuCertificadoPath);
        }

        // Nunca bloquear el login por la licencia: arranca y comprueba en segundo plano.
        var licenciaService = Services.GetRequiredService<LicenciaService>();
        // This is a delegate, so each check reads PuedeOperar at that moment and picks up the
        // result of the background licence check.
        Taller.Data.LicenciaGate.PuedeCrearDocumentos = () => licenciaService.PuedeOperar;
        Task.Run(async () =>
        {
            await licenciaService.ComprobarAlIniciarAsync();
            // This runs back on the UI thread. While the login is still open there is no
            // MainWindow, so nothing is refreshed.
            Dispatcher.Invoke(() =>
            {
                if (Current?.MainWindow is MainWindow w) w.RefrescarBannerLicencia();
            });
        });

        // These start after migration, so they work on the current schema. They also start before
        // login, so they run while nobody is logged in.
        Services.GetRequiredService<AprobacionHttpService>().Iniciar();
        Services.GetRequiredService<RecordatorioRevisionService>().Iniciar();
        Services.GetRequiredService<SolicitudesCitaPollingService>().Iniciar();
        Services.GetRequiredService<ResumenJefeService>().Iniciar();
        Services.GetRequiredService<AppSyncService>().Iniciar();
        Services.GetRequiredService<VerifactuReintentoService>().Iniciar();

        MostrarLogin();
    }

    /// <summary>
    /// En modo red confirma el servidor de verdad antes de abrir el programa.
    /// Si no se alcanza, el puesto NO abre vacío: avisa y deja elegir.
    /// Devuelve false si el usuario prefiere cerrar el programa.
    /// </summary>
    private bool ComprobarConexionDeRedYOfrecerSalida()
    {
        var conexion = Services.GetRequiredService<ConexionService>();
        var cfg = conexion.Cargar();
        // This is only a warning; startup continues in local mode.
        if (conexion.AvisoConfigIlegible is { } avisoCfg)
            // Sin esto el programa arrancaba en MODO LOCAL (cae en «Local») sin decírselo a nadie:
            // el puesto lo que facturaba se iba a su base privada y no llegaba al resto.
            MessageBox.Show(
                "No se ha podido leer la configuración de «Puestos de trabajo», así que el programa arranca " +
                "en modo UN ORDENADOR (base local de este PC).\n\nSi este equipo trabajaba contra el servidor del " +
                "taller, NO sigas: lo que factures ahora se guardará solo aquí y los demás puestos no lo verán. " +
                "Abre «Puestos de trabajo» y vuelve a configurar la conexión.\n\nDetalle técnico: " + avisoCfg,
                "Configuración de puestos ilegible", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Only "Red" mode is tested against the server. Any other value starts directly.
        if (cfg.Modo != "Red") return true;

        while (true)
        {
            // This uses the same Task.Run pattern, to block on the async test without deadlocking
            // the UI thread.
            var (ok, mensaje) = Task.Run(() => conexion.ProbarAsync(cfg)).GetAwaiter().GetResult();
            if (ok) return true;

            var resp = MessageBox.Show(
                "No se puede conectar con el servidor del taller.\n\n" + mensaje +
                "\n\nComprueba que el ordenador servidor está encendido y en la misma red." +
                "\n\nSÍ = reintentar   ·   NO = abrir «Puestos de trabajo» para revisar la conexión   ·   CANCELAR = cerrar el programa",
                "Sin conexión con el servidor", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // Yes retries with unchanged settings.
            if (resp == MessageBoxResult.Yes) continue;                      // reintentar
            // Closing the box with X also returns Cancel, so that closes the program too.
            // Returning false makes OnStartup stop.
            if (resp == MessageBoxResult.Cancel) { Shutdown(); return false; }

            // NO: abrir la configuración y volver a probar con los datos nuevos
            Services.GetRequiredService<ConfiguracionPuestosWindow>().ShowDialog();
            // The connection string is fixed when ConfigureServices runs, so the whole container
            // is rebuilt to pick up the new settings.
            var nuevosServicios = new ServiceCollection();
            ConfigureServices(nuevosServicios);
            Services = nuevosServicios.BuildServiceProvider();
            conexion = Services.GetRequiredService<ConexionService>();
            cfg = conexion.Cargar();
            // If the mode is still "Red", the loop tests the new server.
            if (cfg.Modo != "Red") break;   // ha pasado a local: seguir
        }
        return true;
    }

    /// <summary>
    /// Si la base de esta cuenta está casi vacía, mira (sin molestar) si hay datos
    /// en las carpetas de usuario del MISMO equipo. OrdenMotor guarda los datos por
    /// cuenta de Windows: si el cliente trabaja en este PC con dos cuentas (una de
    /// taller y una personal), y nadie se lo ha explicado, su base de toda la vida
    /// queda "olvidada" en la otra y experimenta justo lo que se ha reportado:
    /// "el programa ha abierto sin datos, como si fuera la primera vez". Se avisa.
    /// </summary>
    private void AvisarSiLosDatosEstanEnOtraCuenta()
    {
        try
        {
            var propia = TallerDbContext.DefaultDbPath();
            // 512L * 1024 = 524,288 bytes. A smaller file, or a missing one, counts as almost
            // empty.
            if (File.Exists(propia) && new FileInfo(propia).Length > 512L * 1024)
                return;   // esta cuenta ya tiene datos: todo va bien

            // The parent of this account's profile, for example C:\Users, lists the other
            // accounts.
            var raizUsuarios = Path.GetDirectoryName(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))!;
            var miUsuario = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var conDatos = new List<string>();
            foreach (var carpeta in Directory.GetDirectories(raizUsuarios))
            {
                if (string.Equals(carpeta, miUsuario, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // Only the default roaming AppData layout of each account is checked.
                    var otra = Path.Combine(carpeta, "AppData", "Roaming", "OrdenMotor", "taller.db");
                    if (File.Exists(otra) && new FileInfo(otra).Length > 512L * 1024)
                        conDatos.Add(Path.GetFileName(carpeta));
                }
                catch { /* sin permisos para mirar otra cuenta: se ignora */ }
            }
            if (conDatos.Count > 0)
                MessageBox.Show(
                    "Este OrdenMotor está casi vacío, pero la cuenta de Windows " +
                    $"«{string.Join("», «", conDatos)}» de este mismo equipo tiene una base de datos con datos.\n\n" +
                    "OrdenMotor guarda los datos POR CUENTA de Windows: si en este PC trabajáis con varias cuentas, " +
                    "usad siempre la misma para OrdenMotor (o contacta con soporte para mover los datos).",
                    "¿Tus datos están en otra cuenta de Windows?",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch { /* nunca bloquear el arranque por esto */ }
    }

    /// <summary>
    /// Aplica las migraciones pendientes, pero SIEMPRE con una copia de seguridad justo antes:
    /// un esquema cambiado no se puede deshacer y no debe cambiar nunca sin dejar con qué
    /// volver atrás si algo sale mal.
    /// </summary>
    private void MigrarConCopiaDeSeguridad(TallerDbContext db)
    {
        // Copia de una versión MÁS NUEVA que esta (p. ej. restauran una copia hecha en
        // otro PC con versión más reciente): aquí faltan columnas que el programa espera
        // y se rompe en medio del trabajo. Se detecta con el historial de migraciones
        // ANTES de tocar nada, para no aplicar nada ni subir nada encima de una copia
        // que no es nuestra.
        if (DiagnosticoMigraciones.BaseEsDeVersionMasNueva(db))
        {
            MessageBox.Show(
                "La base de datos es de una versión MÁS NUEVA de OrdenMotor que la instalada en este " +
                "equipo (por ejemplo, al restaurar una copia reciente en un PC con una versión antigua).\n\n" +
                "Actualiza el programa a la última versión y vuelve a abrirlo. No se ha modificado nada.",
                "Copia de una versión más nueva", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Environment.Exit ends the process at once, and the Application.Exit handlers do not
            // run.
            Environment.Exit(1);
        }

        bool hayPendientes;
        // When the query fails, hayPendientes is false. Then no backup is taken and, on SQL
        // Server, Migrate runs without the lock.
        try { hayPendientes = db.Database.GetPendingMigrations().Any(); }
        catch { hayPendientes = false; }   // si no se puede consultar, se migra igual y se informa si falla

        // Si hay cambios de esquema pendientes se hace la copia antes; en modo local,
        // si no sale, no se migra — nunca se cambia la base local sin copia.
        bool esLocal = db.Database.ProviderName?.Contains("Sqlite", StringComparison.OrdinalIgnoreCase) == true;
        bool copiaHecha = false;
        if (hayPendientes)
        {
            (copiaHecha, _) = Services.GetRequiredService<BackupService>().CrearCopiaPreActualizacion();
            // Only local mode stops here. On SQL Server, migration goes ahead without the copy.
            if (!copiaHecha && esLocal)
            {
                MessageBox.Show(
                    "Esta versión necesita actualizar la base de datos, pero no se ha podido hacer la copia de " +
                    "seguridad previa (¿disco lleno?).\n\nPor seguridad NO se actualiza nada: libera espacio en " +
                    "el disco y vuelve a abrir el programa. Tus datos siguen como estaban.",
                    "Sin copia de seguridad previa", MessageBoxButton.OK, MessageBoxImage.Warning);
                Environment.Exit(1);
            }
        }

        try
        {
            if (!esLocal && hayPendientes)
            {
                // Puesta al día con VARIOS PUESTOS arrancando a la vez (suele pasar al
                // llegar la primera mañana tras una actualización): Database.Migrate()
                // trata de crear «__EFMigrationsHistory», pero otro puesto ya lo
                // está creando y se rompía con «ya existe» y un error incomprensible.
                //
                // Se toma un cerrojo de aplicación de SQL Server ligado a la SESIÓN de
                // la conexión y se suelta en un FINALLY: el puesto que gana hace la
                // puesta al día y el resto espera a que termine. Si la conexión se
                // cae a medias, SQL Server lo libera solo.
                var conexionMig = db.Database.GetDbConnection();
                // The connection is opened here so the lock and Migrate share one session. EF Core
                // leaves a connection it did not open as it finds it. A session-owned lock would
                // be lost if the connection closed between the two steps.
                if (conexionMig.State != System.Data.ConnectionState.Open)
                    conexionMig.Open();
                using (var cmd = conexionMig.CreateCommand())
                {
                    // 120000 ms is two minutes of waiting for the other workstation.
                    cmd.CommandText =
                        "EXEC sp_getapplock @Resource = 'OrdenMotor_Migracion', @LockMode = 'Exclusive', "
                        + "@LockOwner = 'Session', @LockTimeout = 120000;";
                    cmd.ExecuteNonQuery();
                    try
                    {
                        // The workstation that waited finds nothing pending once it gets the lock,
                        // so Migrate has nothing to apply.
                        db.Database.Migrate();
                    }
                    finally
                    {
                        using var liberar = conexionMig.CreateCommand();
                        liberar.CommandText =
                            "EXEC sp_releaseapplock @Resource = 'OrdenMotor_Migracion', @LockOwner = 'Session';";
                        // A failed release is ignored, since the lock ends with the session.
                        try { liberar.ExecuteNonQuery(); } catch { }
                    }
                }
            }
            else
            {
                db.Database.Migrate();
            }
        }
        catch (Exception ex)
        {
            var rutaLog = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "OrdenMotor", "task_errors.log");
            try { File.AppendAllText(rutaLog, $"[{DateTime.Now}] Fallo al migrar la BD: {ex}\n\n"); }
            catch { }
            Services.GetService<ReporteErroresService>()
                ?.Reportar("Fallo al migrar la BD", ex.ToString());
            // The message promises the data is safe only when the copy was actually made.
            var aviso = copiaHecha
                ? "Tus datos NO se han perdido: se hizo una copia de seguridad justo antes de actualizar (está en " +
                  "“Copias de seguridad”)."
                : "No se llegó a hacer copia previa en este equipo" +
                  (esLocal ? "." : " (en modo multipuesto las copias las hace el servidor SQL).") +
                  " No cierres nada más y contacta con soporte.";
            MessageBox.Show(
                "No se pudo actualizar la base de datos al abrir el programa.\n\n" + aviso +
                " Contacta con soporte con este aviso y lo dejamos como estaba.\n\nDetalle técnico: " + ex.Message,
                "Error al actualizar", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.Exit(1);
        }
    }

    public static void MostrarLogin()
    {
        // Under the default mode, closing the login (the only window) would end the app. Here the
        // app stays up until MainWindow is set.
        Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var login = CrearParaPantalla<LoginWindow>();
        if (login.ShowDialog() != true)
        {
            Current.Shutdown();
            return;
        }

        ForzarCambioPasswordSiHaceFalta();
        if (_salidaSolicitada) return;
        PedirPinDeRecuperacionSiHaceFalta();
        if (_salidaSolicitada) return;
        // The welcome runs only on the first login path; ReiniciarConLogin skips it.
        MostrarBienvenidaSiPrimerArranque();

        var main = CrearParaPantalla<MainWindow>();
        Current.MainWindow = main;
        // The mode is switched only after MainWindow is assigned, so closing the main window ends
        // the app.
        Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
        // This comes after Show, so the notice appears over the main window.
        AvisarModoSoloLecturaSiHaceFalta();
    }

    /// <summary>
    /// Si la suscripción caducó, el programa ENTRÓ igualmente (es de solo lectura) pero el
    /// usuario no tenía por qué saberlo y a primera hora del día se ha encontrado que al
    /// facturar le decían "no se pueden crear documentos" sin más. Ahora se le explica el
    /// porqué y, sobre todo, que sus DATOS siguen ahí — es lo que más teme un cliente.
    /// </summary>
    private static void AvisarModoSoloLecturaSiHaceFalta()
    {
        if (!Services.GetRequiredService<LicenciaService>().SoloLectura)
            return;

        MessageBox.Show(
            "Tu suscripción ha caducado.\n\n" +
            "Tranquilo: TODOS tus datos (clientes, vehículos, facturas, stock…) siguen aquí y a salvo. " +
            "Solo no podrás crear documentos nuevos hasta que renueves.\n\n" +
            "Puedes seguir consultándolo todo y, si quieres, exportar tus datos desde “Copias de seguridad”.",
            "Suscripción caducada — tus datos están a salvo",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// En el primer arranque se le explica al usuario, en castellano claro, de qué va el
    /// programa (es OPCIONAL: se puede cerrar y sigue donde estaba). No vuelve a salir.
    /// </summary>
    private static void MostrarBienvenidaSiPrimerArranque()
    {
        if (Services.GetRequiredService<ConfiguracionTallerService>().ConfiguracionGuardada)
            return;                                                        // ya está en marcha: no molestar
        if (!Services.GetRequiredService<SessionService>().Puede(Permiso.Configuracion))
            return;                                                        // sin permiso de configuración no se abre la bienvenida del administrador
        new BienvenidaWindow(CrearParaPantalla<BienvenidaViewModel>()).ShowDialog();
    }

    public static void ReiniciarConLogin(Window ventanaActual)
    {
        Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The window is hidden, not closed, because it is still MainWindow under
        // OnMainWindowClose.
        ventanaActual.Hide();
        var login = CrearParaPantalla<LoginWindow>();
        if (login.ShowDialog() != true)
        {
            Current.Shutdown();
            return;
        }
        ForzarCambioPasswordSiHaceFalta();
        if (_salidaSolicitada) return;
        PedirPinDeRecuperacionSiHaceFalta();
        if (_salidaSolicitada) return;

        var main = CrearParaPantalla<MainWindow>();
        Current.MainWindow = main;
        Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
        // The old window is closed only after the new MainWindow is set. If the login is cancelled
        // or a required step is refused, the old window stays hidden while the app shuts down.
        ventanaActual.Close();
    }

    /// <summary>
    /// Si la cuenta tiene la marca de "debe cambiar la contraseña" (la del usuario por defecto
    /// del primer arranque, "admin"), obliga a poner una nueva antes de entrar. Sin esto el
    /// recordatorio era una línea de info que se ignoraba y el acceso por defecto seguía
    /// vigente de verdad.
    /// </summary>
    private static void ForzarCambioPasswordSiHaceFalta()
    {
        var s = Services.GetRequiredService<SessionService>();
        var u = s.UsuarioActual;
        // Only the session copy is read. With no user or no flag, no dialog is shown.
        if (u is null || !u.DebeCambiarPassword) return;

        var vm = new CambiarPasswordViewModel(
            Services.GetRequiredService<UsuarioRepository>(), u.Id, true, null);
        var ventana = new CambiarPasswordWindow(vm);
        if (ventana.ShowDialog() == true)
        {
            u.DebeCambiarPassword = false;       // reflejo en la sesión (la BD ya se actualizó)
        }
        else
        {
            // Prefirió cerrar a cambiarla: no se deja entrar con la contraseña por defecto.
            _salidaSolicitada = true;
            Current.Shutdown();
        }
    }

    /// <summary>
    /// Las cuentas con permisos de mando deben tener un PIN de recuperación: da
    /// acceso de emergencia REAL. Se pide al entrar; si se cierra sin ponerlo,
    /// se cierra el programa. Empleados sin mando: intacto.
    /// </summary>
    private static void PedirPinDeRecuperacionSiHaceFalta()
    {
        var s = Services.GetRequiredService<SessionService>();
        var u = s.UsuarioActual;
        // Accounts without command permissions are never asked.
        if (u is null || !Permisos.EsCuentaConMando(u)) return;
        var usuarioRepo = Services.GetRequiredService<UsuarioRepository>();
        // Ya tiene un PIN operativo → no molestar.
        if (!string.IsNullOrEmpty(u.PinRecuperacionHash)) return;

        var w = new PinRecuperacionWindow(
            new PinRecuperacionViewModel(usuarioRepo, u.Id, u.NombreUsuario));
        // Only emptiness is tested above, so on success any non-empty text marks the session user
        // as having a PIN.
        if (w.ShowDialog() == true)
        {
            // Reflejar en la sesión que ya lo tiene (la BD ya se actualizó).
            u.PinRecuperacionHash = "puesto";
        }
        else
        {
            _salidaSolicitada = true;
            Current.Shutdown();
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // "Cuenta en uso en otro puesto" no es un fallo: se explica y punto (no
        // se manda al taller como error, que la sesión es legítima).
        var (texto, esError) = MensajeDeError.Para(e.Exception);
        // The error is reported only when classified as one; the message is always shown.
        if (esError)
            Services?.GetService<ReporteErroresService>()
                ?.Reportar(e.Exception.Message, e.Exception.ToString());
        MessageBox.Show(texto, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the app running after any UI-thread exception.
        e.Handled = true;
    }

    /// <summary>
    /// Avisa si la base SQLite está en una carpeta de red, tanto por ruta UNC como a
    /// través de una unidad con letra mapeada (la X: de la carpeta de la empresa):
    /// con varios equipos a la vez puede corromperse.
    /// </summary>
    private static void AvisarSiSqliteEnRed()
    {
        try
        {
            var cfg = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true).Build();
            var cs = cfg.GetConnectionString("Default");
            // This reads the raw appsettings string, not the effective one from ConexionService.
            // Only a "Data Source=" prefix is treated as SQLite.
            if (string.IsNullOrWhiteSpace(cs) ||
                !cs.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase))
                return;                       // SQL Server: ahí sí está bien

            var ruta = cs["Data Source=".Length..].Trim();
            // Rutas UNC directas (\\servidor\carpeta)…
            bool enRed = ruta.StartsWith(@"\\");
            // …y la MISMA ruta a través de un «Unidad X:» (la carpeta de red de la empresa
            // suele estar mapeada con letra y la base queda en Data Source=X:\…).
            if (!enRed)
                try
                {
                    // GetFullPath resolves a relative path against the current directory. A mapped
                    // letter drive reports DriveType.Network.
                    var raiz = Path.GetPathRoot(Path.GetFullPath(ruta));
                    if (!string.IsNullOrEmpty(raiz))
                        enRed = new DriveInfo(raiz).DriveType == DriveType.Network;
                }
                catch { /* ante la duda, no se avisa */ }
            if (enRed)
                MessageBox.Show(
                    "La base de datos está en una carpeta de red y usa el formato SQLite.\n\n" +
                    "SQLite sobre red puede corromper los datos si lo usan varios equipos a la vez. " +
                    "Para trabajar con varios puestos, usa SQL Server Express en el servidor del taller.\n\n" +
                    "Si es un único puesto, guarda la base de datos en el disco local de este equipo.",
                    "Aviso importante sobre la base de datos",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch { /* el aviso nunca debe impedir arrancar */ }
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();

        services.AddSingleton<IConfiguration>(configuration);
        // This is built by hand and registered as that same instance, so the connection string
        // chosen here and the singleton agree.
        var conexion = new ConexionService(null);
        // Modo red sin cadena manual → se deriva de puestos.json (mismo SQL Server que la importación).
        // Modo un-ordenador: cadena local.
        var connStr = conexion.ConnectionStringEfectiva(configuration.GetConnectionString("Default"));
        services.AddSingleton(conexion);

        // EF Core log to file
        var appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OrdenMotor");
        // File.AppendAllText does not create folders, and the error logs written to this folder
        // elsewhere rely on this call.
        Directory.CreateDirectory(appDataDir);
        var dbLog = Path.Combine(appDataDir, "ef_debug.log");

        // The context and its options are scoped. Each screen scope and each CreateScope in
        // background work gets its own DbContext, and the transient repositories resolved in that
        // scope share it.
        services.AddDbContext<TallerDbContext>(options =>
        {
            if (ConexionService.EsSqlServer(connStr))
                options.UseSqlServer(connStr);
            else
                options.UseSqlite(connStr);
            // Only warnings and errors are logged, appended one message at a time to ef_debug.log.
            options.LogTo(msg => File.AppendAllText(dbLog, msg + "\n"),
                Microsoft.Extensions.Logging.LogLevel.Warning);
        }, contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

        services.AddTransient<ClienteRepository>();
        services.AddTransient<VehiculoRepository>();
        services.AddTransient<OperarioRepository>();
        services.AddTransient<PersonalService>();
        services.AddTransient<OrdenTrabajoRepository>();
        services.AddTransient<AvisoPreordenRepository>();
        services.AddTransient<PresupuestoRepository>();
        services.AddTransient<FacturaRepository>();
        services.AddTransient<ArticuloRepository>();
        services.AddTransient<ProveedorRepository>();
        services.AddTransient<PedidoProveedorRepository>();
        services.AddTransient<FacturaProveedorRepository>();
        services.AddTransient<RecepcionMercanciaRepository>();
        services.AddTransient<ControlTiemposRepository>();
        services.AddTransient<AusenciaRepository>();
        services.AddTransient<InformesRepository>();
        services.AddTransient<CitaRepository>();
        services.AddTransient<FichaRecepcionVehiculoRepository>();
        services.AddTransient<VehiculoSustitutoRepository>();
        services.AddTransient<UsuarioRepository>();
        services.AddTransient<MantenimientoRepository>();
        services.AddTransient<CajaRepository>();
        services.AddTransient<PlantillaPresupuestoRepository>();
        services.AddTransient<MovimientoStockRepository>();
        services.AddTransient<AlmacenRepository>();
        services.AddTransient<ImportacionService>();
        services.AddTransient<ExportacionService>();
        services.AddTransient<ResetDatosService>();
        services.AddTransient<MigracionViewModel>();
        services.AddTransient<MigracionWindow>();
        services.AddTransient<CopiasSeguridadViewModel>();
        services.AddTransient<CopiasSeguridadWindow>();
        services.AddTransient<ConfiguracionPuestosViewModel>();
        services.AddTransient<ConfiguracionPuestosWindow>();
        services.AddTransient<TpvViewModel>();
        services.AddTransient<DiagnosticoSistemaService>();
        services.AddTransient<DiagnosticoSistemaViewModel>();
        services.AddTransient<DiagnosticoSistemaWindow>();
        services.AddTransient<ExcelExportService>();
        services.AddSingleton<PreferenciasColumnasService>();
        services.AddSingleton<PreferenciasTamanosService>();
        services.AddSingleton<ConfiguracionTallerService>();
        services.AddTransient<NotificacionService>();
        // This is a singleton: one session for the whole app, which the login steps read from the
        // root provider.
        services.AddSingleton<SessionService>();
        services.AddTransient<ActividadService>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<RecuperarAccesoViewModel>();
        services.AddTransient<BienvenidaViewModel>();
        services.AddTransient<ClientesViewModel>();
        services.AddTransient<OrdenesTrabajoViewModel>();
        services.AddTransient<PresupuestosViewModel>();
        services.AddTransient<FacturasViewModel>();
        services.AddTransient<ArticulosViewModel>();
        services.AddTransient<ProveedoresViewModel>();
        services.AddTransient<PedidosProveedorViewModel>();
        services.AddTransient<RegistroTiemposViewModel>();
        services.AddTransient<PlanningSemanalViewModel>();
        services.AddTransient<AusenciasViewModel>();
        services.AddTransient<FacturacionInformeViewModel>();
        services.AddTransient<ListadoOTInformeViewModel>();
        services.AddTransient<StockValoradoViewModel>();
        services.AddTransient<RentabilidadTallerViewModel>();
        services.AddTransient<DocumentosViewModel>();
        services.AddTransient<HistorialVehiculoViewModel>();
        services.AddTransient<HistorialFacturasClienteViewModel>();
        services.AddTransient<ImpagadosInformeViewModel>();
        services.AddTransient<PrevisionTesoreriaViewModel>();
        services.AddTransient<ControlVigilanciaViewModel>();
        services.AddTransient<ControlCajaViewModel>();
        services.AddTransient<ConfiguracionTallerViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<OperariosInformeViewModel>();
        services.AddTransient<IVAInformeViewModel>();
        services.AddTransient<AgendaViewModel>();
        services.AddTransient<VehiculosSustitutoViewModel>();
        services.AddTransient<PersonalViewModel>();
        services.AddTransient<AlmacenesViewModel>();
        services.AddTransient<InventarioRecuentoViewModel>();
        services.AddTransient<FacturasProveedorViewModel>();
        services.AddTransient<BusquedaGlobalService>();
        services.AddSingleton<BackupService>();
        services.AddTransient<SepaRemesaService>();
        services.AddTransient<SepaRemesaViewModel>();
        services.AddSingleton<DgtMatriculaService>();
        services.AddTransient<HistorialMovimientosViewModel>();
        services.AddSingleton<LicenciaService>();
        services.AddSingleton<ActualizacionService>();
        services.AddSingleton<ReporteErroresService>();
        services.AddTransient<ActivacionViewModel>();
        services.AddTransient<ActivacionWindow>();
        services.AddTransient<VerifactuService>();
        services.AddSingleton<VerifactuReintentoService>();
        services.AddTransient<VerifactuViewModel>();
        services.AddTransient<Informe347ViewModel>();
        services.AddTransient<AprobacionTokenRepository>();
        services.AddSingleton<AprobacionHttpService>();
        services.AddTransient<PlantillaOTRepository>();
        // This is transient, so each UltimoMotivoDeFallo belongs to the instance that made the
        // send.
        services.AddTransient<WhatsAppService>();
        services.AddTransient<SeguimientoHttpService>();
        services.AddTransient<EntradaRapidaService>();
        services.AddTransient<EntradaRapidaViewModel>();
        services.AddTransient<Views.EntradaRapidaWindow>();
        services.AddTransient<CitasPublicasHttpService>();
        services.AddSingleton<SolicitudesCitaPollingService>();
        services.AddTransient<MediaRelayService>();
        services.AddSingleton<RecordatorioRevisionService>();
        // This is a singleton, so its timer lives as long as the app; each run opens its own
        // scope.
        services.AddSingleton<ResumenJefeService>();
        services.AddSingleton<AppSyncService>();
        services.AddTransient<LoginWindow>();
        services.AddTransient<MainWindow>();
        services.AddTransient<HistorialVehiculoWindow>();
        services.AddTransient<HistorialFacturasClienteWindow>();
        services.AddTransient<ControlCajaView>();
        services.AddTransient<ConfiguracionTallerWindow>();
        services.AddTransient<PresupuestosFacturasView>();
        services.AddTransient<StockView>();
        services.AddTransient<ControlTiemposView>();
        services.AddTransient<InformesView>();
        services.AddTransient<ComprasView>();
    }
}
