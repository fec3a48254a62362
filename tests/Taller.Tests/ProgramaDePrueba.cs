using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests;

/// <summary>
/// Los servicios del programa con los tiempos de vida de <c>App.ConfigureServices</c> (que no se puede
/// llamar aquí: registra ventanas de WPF), sobre una base SQLite migrada para la prueba, con sus ajustes
/// y su licencia en una carpeta propia, y un usuario con la sesión iniciada. Cada pantalla se crea en su
/// ámbito, como <c>App.CrearParaPantalla</c>.
/// </summary>
public sealed class ProgramaDePrueba : IDisposable
{
    private readonly BaseDePrueba _base = new();
    private readonly IServiceScope _ambito;
    /// <summary>
    /// Each instance has its own temporary folder for settings, licence and puestos. Dispose
    /// deletes it.
    /// </summary>
    public string Carpeta { get; } = Directory.CreateTempSubdirectory("ordenmotor-").FullName;
    public ServiceProvider Servicios { get; }
    public Usuario Usuario { get; }

    // Los que App.ConfigureServices registra como únicos; el resto es transitorio.
    private static readonly Type[] Unicos =
    [
        typeof(PreferenciasColumnasService), typeof(PreferenciasTamanosService), typeof(SessionService), typeof(BackupService),
        typeof(DgtMatriculaService), typeof(ActualizacionService), typeof(ReporteErroresService), typeof(VerifactuReintentoService),
        typeof(AprobacionHttpService), typeof(SolicitudesCitaPollingService), typeof(RecordatorioRevisionService),
        typeof(ResumenJefeService), typeof(AppSyncService),
    ];

    public ProgramaDePrueba(RolUsuario rol = RolUsuario.Jefe, Dictionary<string, string?>? ajustes = null)
    {
        IServiceCollection services = new ServiceCollection();
        // Every concrete class in these three namespaces is registered under its own type,
        // singleton or transient as listed in Unicos.
        foreach (var tipo in Registrables(typeof(TallerDbContext).Assembly, "Taller.Data")
                     .Concat(Registrables(typeof(SessionService).Assembly, "Taller.App.Services"))
                     .Concat(Registrables(typeof(SessionService).Assembly, "Taller.App.ViewModels")))
            services.Add(new ServiceDescriptor(tipo, tipo, Unicos.Contains(tipo) ? ServiceLifetime.Singleton : ServiceLifetime.Transient));
        // With no settings given, the configuration is empty.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(ajustes ?? new Dictionary<string, string?>()).Build());
        services.AddSingleton(new ConexionService(Path.Combine(Carpeta, "puestos.json")));
        // One context per scope, shared by everything resolved through Crear. The options are
        // scoped as well.
        services.AddDbContext<TallerDbContext>(o => o.UseSqlite(_base.Cadena),
            contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);
        services.AddSingleton(new ConfiguracionTallerService(Path.Combine(Carpeta, "configuracion_taller.json")));
        services.AddSingleton(sp => new LicenciaService(sp.GetRequiredService<IConfiguration>(), Carpeta));
        Servicios = services.BuildServiceProvider();
        // A single scope serves the whole test, like the scope of one screen.
        _ambito = Servicios.CreateScope();

        // The user is inserted first because the session needs it saved with its Id.
        using (var db = _base.Crear())
        {
            Usuario = new Usuario { NombreUsuario = "usuario", NombreCompleto = "Usuario de prueba", Rol = rol };
            db.Usuarios.Add(Usuario);
            db.SaveChanges();
        }
        Servicios.GetRequiredService<SessionService>().IniciarSesion(Usuario);
    }

    // Clases concretas del espacio de nombres que no son de WPF (las ventanas no se cargan en Linux).
    private static IEnumerable<Type> Registrables(System.Reflection.Assembly ensamblado, string espacio)
    {
        Type?[] tipos;
        try { tipos = ensamblado.GetTypes(); }
        catch (System.Reflection.ReflectionTypeLoadException ex) { tipos = ex.Types; }
        return tipos.OfType<Type>().Where(t => Registrable(t, espacio));
    }

    private static bool Registrable(Type t, string espacio)
    {
        try
        {
            // Requires a public constructor (GetConstructors returns only public ones) so the
            // container can build the type.
            return t.Namespace == espacio && t.IsClass && !t.IsAbstract && !t.IsNested && !t.IsGenericTypeDefinition
                && !typeof(DbContext).IsAssignableFrom(t) // el contexto es uno por ámbito (AddDbContext)
                && !typeof(Exception).IsAssignableFrom(t) && t.GetConstructors().Length > 0;
        }
        catch (FileNotFoundException) { return false; } // deriva de un tipo de WPF
    }

    /// <summary>Una pantalla, repositorio o servicio del ámbito de la prueba.</summary>
    public T Crear<T>() where T : notnull => _ambito.ServiceProvider.GetRequiredService<T>();

    /// <summary>Un puerto de loopback libre, para un servidor de la prueba o para uno que no contesta.</summary>
    public static int PuertoLibre()
    {
        // Port 0 lets the system choose a free port. After Stop nothing listens on it.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var puerto = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    /// <summary>Espera a que terminen las cargas que las pantallas dejaron en la cola (CargaDatos va por turnos).</summary>
    public static Task Cola() => CargaDatos.EnColaAsync(() => Task.CompletedTask, _ => { });

    /// <summary>Un contexto aparte para preparar o comprobar datos.</summary>
    public TallerDbContext Db() => _base.Crear();

    public void Dispose()
    {
        // The scope and provider are disposed before the base so their contexts close first. The
        // folder goes last.
        _ambito.Dispose();
        Servicios.Dispose();
        _base.Dispose();
        Directory.Delete(Carpeta, true);
    }
}
