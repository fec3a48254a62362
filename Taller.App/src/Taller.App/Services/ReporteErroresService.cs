using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace Taller.App.Services;

/// <summary>
/// Envía los errores no controlados al servidor de soporte.
///
/// El envío es de mejor esfuerzo y corta a los 8 s: si no hay red o el servidor no responde,
/// el fallo se ignora y la app no se entera de nada.
/// </summary>
public class ReporteErroresService
{
    private const string DefaultUrl = "https://api.soporte-talleres.example/errores";

    private readonly string _url;
    private readonly LicenciaService _licencia;
    private readonly ConfiguracionTallerService _config;
    /// <summary>
    /// The 8 s timeout bounds each post; when it expires, the cancellation exception lands in the
    /// catch below.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public ReporteErroresService(IConfiguration config, LicenciaService licencia, ConfiguracionTallerService configTaller)
    {
        // A missing Errores:Url key falls back to DefaultUrl.
        _url = config["Errores:Url"] ?? DefaultUrl;
        _licencia = licencia;
        _config = configTaller;
    }

    /// <summary>Manda un error al servidor sin bloquear a quien llama.</summary>
    public virtual void Reportar(string mensaje, string detalle) => _ = EnviarAsync(mensaje, detalle);

    private async Task EnviarAsync(string mensaje, string detalle)
    {
        try
        {
            // Building the body stays inside the try, so a failure reading the licence data is
            // also swallowed and never reaches the app.
            var cuerpo = JsonSerializer.Serialize(new
            {
                clave = _licencia.Info.Clave,
                taller = SafeNombreTaller(),
                version = LicenciaService.Version,
                mensaje,
                detalle
            });

            // The response status is never read; any reply ends the attempt.
            await _http.PostAsync(_url, new StringContent(cuerpo, Encoding.UTF8, "application/json"));
        }
        catch
        {
            // Mejor esfuerzo: los fallos de envío se ignoran.
        }
    }

    /// <summary>Nombre del taller o null si no se puede leer (el informe va igual sin él).</summary>
    private string? SafeNombreTaller()
    {
        try { return _config.Obtener().NombreTaller; }
        catch { return null; }
    }
}
