using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taller.App.Services;

/// <summary>Datos de un vehículo devueltos por la consulta de matrícula.</summary>
public class DatosVehiculoDgt
{
    public string? Marca { get; set; }
    public string? Modelo { get; set; }
    public int? Anio { get; set; }
    public string? Bastidor { get; set; }
}

/// <summary>
/// Consulta la marca, el modelo, el año y el bastidor de una matrícula en el servicio configurado
/// en Ajustes (DgtApiUrl, con la clave DgtApiKey): GET {DgtApiUrl}/{matrícula}, respuesta JSON.
/// Sin URL configurada, sin conexión o sin datos devuelve null.
/// </summary>
public class DgtMatriculaService
{
    /// <summary>
    /// One static client is shared by all instances. Each request is limited to 10 seconds.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions Opciones = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private readonly ConfiguracionTallerService _config;

    public DgtMatriculaService(ConfiguracionTallerService config) => _config = config;

    public async Task<DatosVehiculoDgt?> ConsultarAsync(string matricula)
    {
        var cfg = _config.Obtener();
        if (string.IsNullOrWhiteSpace(cfg.DgtApiUrl) || string.IsNullOrWhiteSpace(matricula)) return null;

        // Keeps only letters and digits and uppercases them. For example, "1234-abc" becomes
        // "1234ABC".
        var mat = new string(matricula.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        try
        {
            // The trailing slash is trimmed to avoid "//" in the URL, and the plate is escaped as
            // a path segment.
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{cfg.DgtApiUrl.TrimEnd('/')}/{Uri.EscapeDataString(mat)}");
            if (!string.IsNullOrWhiteSpace(cfg.DgtApiKey))
                req.Headers.Add("X-Api-Key", cfg.DgtApiKey);
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;

            var datos = JsonSerializer.Deserialize<DatosVehiculoDgt>(await resp.Content.ReadAsStringAsync(), Opciones);
            // A response where all four fields are null counts as no data, the same as a failed
            // call.
            return datos is null || (datos.Marca is null && datos.Modelo is null && datos.Anio is null && datos.Bastidor is null)
                ? null
                : datos;
        }
        catch
        {
            // Sin conexión o respuesta inesperada: los datos se rellenan a mano.
            return null;
        }
    }
}
