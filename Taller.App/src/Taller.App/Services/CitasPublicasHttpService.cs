namespace Taller.App.Services;

using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

public record SolicitudCitaRecibida(int Id, string Nombre, string Telefono, string? Email,
    string? Matricula, string? MarcaModelo, string? Motivo, DateTime FechaHoraPropuesta,
    string? FechaHoraLocal = null);

/// <summary>
/// Cliente HTTP del módulo de citas públicas. Se autentica con la cabecera
/// X-Sync-Secret de la licencia. Cada método devuelve null/false ante
/// cualquier fallo de red o HTTP.
/// </summary>
public class CitasPublicasHttpService
{
    /// <summary>
    /// The client is shared by every instance and has a 10-second timeout; a timeout throws, and
    /// the catch turns it into null or false.
    /// </summary>
    static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    private const string DefaultUrlBase = "https://api.citas-taller.example";
    private readonly string _urlBase;
    private readonly LicenciaService _licencia;

    public CitasPublicasHttpService(IConfiguration config, LicenciaService licencia)
    {
        // The trailing slash is trimmed so the URLs built below never contain "//".
        _urlBase = (config["CitasPublicas:UrlBase"] ?? DefaultUrlBase).TrimEnd('/');
        _licencia = licencia;
    }

    // X-Sync-Secret por request, no en DefaultRequestHeaders: _http es estático.
    HttpRequestMessage ConSecreto(HttpMethod metodo, string url, HttpContent? contenido = null) =>
        new HttpRequestMessage(metodo, url)
        {
            Content = contenido,
            Headers = { { "X-Sync-Secret", _licencia.Info.SyncSecret ?? "" } },
        };

    /// <summary>Publica/actualiza la disponibilidad pública y devuelve la URL
    /// pública de la página de citas, o null ante cualquier fallo de red o
    /// respuesta inesperada.</summary>
    public async System.Threading.Tasks.Task<string?> PublicarDisponibilidadAsync(
            string clave, string nombreTaller, string horaApertura, string horaCierre,
            int duracionMinutos, string diasLaborables, int diasAntelacion)
    {
        try
        {
            // The anonymous object serializes with the parameter names as written, for example
            // "nombreTaller".
            string json = JsonSerializer.Serialize(new
                {
                    nombreTaller, horaApertura, horaCierre,
                    duracionMinutos, diasLaborables, diasAntelacion,
                });
            var resp = await _http.SendAsync(ConSecreto(HttpMethod.Put, $"{_urlBase}/citas-publicas/{clave}/disponibilidad",
                new StringContent(json, Encoding.UTF8, "application/json")));
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // A success response without a "url" property also returns null, so callers cannot
                // tell it from a failure.
                return doc.RootElement.TryGetProperty("url", out var p) ? p.GetString() : null;
            }
            return null;
        }
        catch { return null; }
    }

    public async System.Threading.Tasks.Task<bool> DespublicarDisponibilidadAsync(string clave)
    {
        try
        {
            var resp = await _http.SendAsync(ConSecreto(HttpMethod.Delete, $"{_urlBase}/citas-publicas/{clave}/disponibilidad", null));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Solicitudes aún no procesadas. No las borra en el servidor
    /// (borrar=false).</summary>
    public async System.Threading.Tasks.Task<List<SolicitudCitaRecibida>?> ObtenerPendientesAsync(string clave)
    {
        try
        {
            // With borrar=false the server keeps the requests; MarcarProcesadasAsync is the call
            // that reports them as processed.
            var resp = await _http.SendAsync(ConSecreto(HttpMethod.Get, $"{_urlBase}/citas-publicas/{clave}/solicitudes/pendientes?borrar=false", null));
            if (!resp.IsSuccessStatusCode) return null;
            string json = await resp.Content.ReadAsStringAsync();
            var opciones = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A "null" JSON body becomes an empty list, so null from this method means only a
            // failure. Case-insensitive names let "nombre" bind to Nombre.
            return JsonSerializer.Deserialize<List<SolicitudCitaRecibida>>(json, opciones) ?? new();
        }
        catch { return null; }
    }

    public async System.Threading.Tasks.Task<bool> MarcarProcesadasAsync(string clave, IReadOnlyCollection<int> ids)
    {
        // With no ids, no request is sent and the call counts as a success.
        if (ids.Count == 0) return true;
        try
        {
            // StringContent, no MultipartFormDataContent: es un array JSON simple.
            var content = new StringContent(JsonSerializer.Serialize(ids), Encoding.UTF8, "application/json");
            var resp = await _http.SendAsync(ConSecreto(HttpMethod.Post, $"{_urlBase}/citas-publicas/{clave}/solicitudes/procesadas", content));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }
}
