using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Taller.App.Services;

/// <summary>
/// Sube un PDF al relay y devuelve la URL pública del archivo.
/// Si el relay no responde, devuelve <c>null</c>.
/// </summary>
public class MediaRelayService
{
    private const string DefaultUrlBase = "https://api.relay.example";

    private readonly string _urlBase;
    private readonly LicenciaService _licencia;
    /// <summary>
    /// One client per instance. Requests longer than 30 seconds throw, and the catch below turns
    /// that into null.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public MediaRelayService(IConfiguration config, LicenciaService licencia)
    {
        _urlBase = (config["Media:UrlBase"] ?? DefaultUrlBase).TrimEnd('/');
        _licencia = licencia;
    }

    /// <summary>
    /// Sube <paramref name="rutaArchivo"/> asociado a <paramref name="clave"/> y devuelve la URL
    /// pública del archivo.
    /// Devuelve <c>null</c> si no hay conexión, la URL no responde o el relay rechaza el envío.
    /// </summary>
    public async Task<string?> SubirAsync(string rutaArchivo, string clave)
    {
        try
        {
            using var contenido = new MultipartFormDataContent();
            contenido.Add(new StringContent(clave), "clave");

            // The file stream must stay open until SendAsync has finished sending the body. The
            // using declarations keep it open until the method returns.
            await using var stream = File.OpenRead(rutaArchivo);
            using var archivo = new StreamContent(stream);
            // El navegador decide si lo pinta o lo descarga según el tipo del archivo.
            archivo.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            contenido.Add(archivo, "archivo", Path.GetFileName(rutaArchivo));

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_urlBase}/media");
            req.Content = contenido;
            // The header is always sent, with an empty value when there is no secret.
            req.Headers.Add("X-Sync-Secret", _licencia.Info.SyncSecret ?? "");

            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
                return null;

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // A missing "url" gives null. A non-string "url" throws, and the catch also turns that
            // into null.
            return doc.RootElement.TryGetProperty("url", out var urlEl) ? urlEl.GetString() : null;
        }
        catch
        {
            // Sin conexión, servidor caído, respuesta inesperada…
            return null;
        }
    }
}
