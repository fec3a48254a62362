using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Taller.App.Services;

/// <summary>
/// Hace de puente entre el programa y el portal de seguimiento. Cada vez que
/// se cambia el estado de un vehículo, este servicio se encarga de avisar al
/// portal, que es el que muestra esa información a cualquier persona que
/// entre en el enlace público.
///
/// No calcula ni comprueba la clave ni el token: ya vienen calculados.
/// </summary>
public class SeguimientoHttpService
{
    // Dirección a la que se llama por defecto si no hay nada en appsettings.json.
    private const string DefaultUrlBase = "https://api.portal-seguimiento.example";

    /// <summary>
    /// One client shared by every instance and call. Hitting the 10 s timeout throws, and the catch
    /// below turns that into null rather than a hang.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    private readonly string _urlBase;

    public SeguimientoHttpService(IConfiguration config)
    {
        // The trailing slash is trimmed so that appending "/seguimiento/..." never yields a double
        // slash.
        _urlBase = (config["Seguimiento:UrlBase"] ?? DefaultUrlBase).TrimEnd('/');
    }

    /// <summary>
    /// Actualiza en el portal la información de un vehículo. Si todavía no
    /// estaba publicado allí, lo publica. Devuelve el enlace completo que le
    /// corresponde, o null si algo falla (sin conexión, respuesta de error
    /// del servidor, etc.).
    /// </summary>
    public async Task<string?> ActualizarAsync(string clave, string token, string numero,
        string? cliente, string vehiculo, string estado, string nombreTaller)
    {
        try
        {
            // The token goes in the URL and the clave goes in the body. The anonymous object's
            // property names become the JSON keys exactly as written.
            var json = JsonSerializer.Serialize(new
                {
                    clave,
                    numero,
                    cliente,
                    vehiculo,
                    estado,
                    nombreTaller,
                });

            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _http.PutAsync($"{_urlBase}/seguimiento/{token}", content);

            if (!response.IsSuccessStatusCode)
                return null;

            // El servidor nos devuelve el enlace ya compuesto, en vez de
            // hacernos calcularlo aquí.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // A successful response without "url" also returns null, indistinguishable from a
            // failure. A body that is not JSON throws and ends in the catch.
            return doc.RootElement.TryGetProperty("url", out var url) ? url.GetString() : null;
        }
        catch
        {
            // Sin conexión o servidor caído: un fallo aquí no debe tumbar
            // el programa.
            return null;
        }
    }

    /// <summary>
    /// Retira del portal la información de un vehículo, para dejar de estar
    /// visible. Devuelve true si el servidor lo confirma.
    /// </summary>
    public async Task<bool> BorrarAsync(string clave, string token)
    {
        try
        {
            // Here the clave travels in the query string, and both values are escaped.
            return (await _http.DeleteAsync($"{_urlBase}/seguimiento/{Uri.EscapeDataString(token)}?clave={Uri.EscapeDataString(clave)}")).IsSuccessStatusCode;
        }
        catch
        {
            // Igual que en ActualizarAsync: sin conexión no se rompe nada.
            return false;
        }
    }
}
