/*
 * Starts the substitute external servers from Anfitriones.Construir on loopback ports chosen by
 * the OS, gives them a temporary data folder, and provides an HttpClient aimed at them.
 * Configuracion points every external URL the program reads at this host. Servicios builds a
 * service provider over a BaseDePrueba with those settings, so a test can call program services
 * and then inspect the host's data files. DisposeAsync stops the server and removes the folder.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Taller.App.Services;
using Taller.Data;
using Taller.Stubs.Hosts;

namespace Taller.Tests.Hosts;

/// <summary>Los servidores externos sustitutos (stubs/Hosts) en un puerto libre de loopback, con su carpeta de datos,
/// y los servicios del programa apuntando a ellos.</summary>
public sealed class Anfitrion : IAsyncDisposable
{
    private WebApplication _app = null!;
    public string Datos { get; } = Directory.CreateTempSubdirectory("anfitrion-").FullName;
    public string Url { get; private set; } = "";
    public string? UrlHttps { get; private set; }
    public HttpClient Http { get; } = new();

    public static async Task<Anfitrion> ArrancarAsync(X509Certificate2? certificadoHttps = null)
    {
        var a = new Anfitrion();
        // Port 0 lets the OS pick a free port, so the real addresses are known only after
        // StartAsync and are read back from _app.Urls. The https binding is added only when a
        // certificate is passed.
        var urls = "http://127.0.0.1:0" + (certificadoHttps != null ? ";https://127.0.0.1:0" : "");
        a._app = Anfitriones.Construir(["--urls", urls, "--Datos", a.Datos, "--hostBuilder:reloadConfigOnChange=false"], certificadoHttps);
        await a._app.StartAsync();
        a.Url = a._app.Urls.First(u => u.StartsWith("http://"));
        a.UrlHttps = a._app.Urls.FirstOrDefault(u => u.StartsWith("https://"));
        a.Http.BaseAddress = new Uri(a.Url);
        return a;
    }

    /// <summary>El appsettings.json del programa, apuntando aquí.</summary>
    public IConfiguration Configuracion() => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["Licencias:UrlActivacion"] = $"{Url}/licencias/activar",
        ["Licencias:UrlValidacion"] = $"{Url}/licencias/validar",
        ["Actualizaciones:UrlComprobacion"] = $"{Url}/actualizaciones/ultima",
        ["Errores:Url"] = $"{Url}/errores",
        ["App:UrlBase"] = Url, ["Media:UrlBase"] = Url, ["Seguimiento:UrlBase"] = Url,
        ["CitasPublicas:UrlBase"] = Url, ["Aprobaciones:UrlBase"] = Url, ["Twilio:UrlBase"] = Url,
        ["Verifactu:Url"] = $"{Url}/wlpl/TIKE-CONT/ws/SistemaFacturacion",
    }).Build();

    /// <summary>Una cuenta de Twilio que el sustituto reconoce, con los números que se dieron de baja.</summary>
    public void CuentaTwilio(string sid, string token, params string[] bajas) =>
        File.WriteAllText(Path.Combine(Datos, "twilio.json"),
            System.Text.Json.JsonSerializer.Serialize(new { cuentas = new Dictionary<string, string> { [sid] = token }, bajas }));

    /// <summary>Los servicios del programa sobre una base de prueba, como los registra App.ConfigureServices.</summary>
    public ServiceProvider Servicios(BaseDePrueba bd, Action<ConfiguracionTaller> ajustes)
    {
        var carpeta = Directory.CreateDirectory(Path.Combine(Datos, "programa")).FullName;
        // The workshop settings live in a JSON file under the host folder. ajustes edits them, and
        // they are saved before any service is built that could read them.
        var cfgTaller = new ConfiguracionTallerService(Path.Combine(carpeta, "configuracion_taller.json"));
        var cfg = cfgTaller.Obtener();
        ajustes(cfg);
        cfgTaller.Guardar(cfg);
        var s = new ServiceCollection();
        s.AddSingleton(Configuracion());
        s.AddSingleton(cfgTaller);
        s.AddSingleton(sp => new LicenciaService(sp.GetRequiredService<IConfiguration>(), carpeta));
        // Registered as scoped, so each scope gets one context from bd.Crear, and the transient
        // repositories and services resolved in that scope share it.
        s.AddScoped(_ => bd.Crear());
        s.AddSingleton<SessionService>();
        foreach (var t in new[] { typeof(OrdenTrabajoRepository), typeof(MovimientoStockRepository), typeof(FacturaRepository),
                     typeof(CitaRepository), typeof(ClienteRepository), typeof(VehiculoRepository), typeof(ArticuloRepository),
                     typeof(ControlTiemposRepository), typeof(EntradaRapidaService), typeof(NotificacionService),
                     typeof(WhatsAppService), typeof(VerifactuService), typeof(ActividadService), typeof(DgtMatriculaService),
                     typeof(CitasPublicasHttpService), typeof(MediaRelayService), typeof(SeguimientoHttpService), typeof(ReporteErroresService), typeof(ExcelExportService) })
            s.AddTransient(t);
        return s.BuildServiceProvider();
    }

    /// <summary>Certificado propio para servir https en 127.0.0.1.</summary>
    public static X509Certificate2 CertificadoLocal()
    {
        // Creates a single-use RSA key and a self-signed certificate for CN=127.0.0.1. The
        // certificate carries the loopback IP as a subject alternative name and is valid from one
        // day before now to one day after.
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        using var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The certificate is exported to PFX and loaded again, so the returned copy carries the
        // private key after the original is disposed.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    /// <summary>Espera a que algo que ocurre en segundo plano se cumpla.</summary>
    public static async Task<bool> EsperarAsync(Func<Task<bool>> condicion)
    {
        // Makes up to 50 checks 100 ms apart, about five seconds in total, and returns false if
        // the condition never held.
        for (var i = 0; i < 50; i++) { if (await condicion()) return true; await Task.Delay(100); }
        return false;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        Http.Dispose();
        // Errors while deleting the data folder are swallowed, so leftover files never make
        // disposal throw.
        try { Directory.Delete(Datos, true); } catch { }
    }
}
