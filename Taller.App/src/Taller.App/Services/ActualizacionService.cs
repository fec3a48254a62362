using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Taller.App.Services;

/// <summary>Datos de una actualización disponible.</summary>
public record InfoActualizacion(
    string Version,
    string UrlDescarga,
    string Notas,
    bool Obligatoria,
    string? Sha256 = null);

/// <summary>
/// Comprueba si hay una versión nueva del programa consultando un archivo JSON
/// publicado en una dirección configurable. Falla en silencio: si no hay
/// red o no se puede comprobar, el programa arranca con normalidad.
/// </summary>
public class ActualizacionService
{
    private const string DefaultUrlComprobacion = "https://updates.example/actualizaciones/ultima";

    /// <summary>
    /// The short timeout keeps a slow server from holding up startup. The download uses its own
    /// client with ten minutes.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly string _urlComprobacion;

    /// <summary>Versión actual del programa, leída de los metadatos del ensamblado.</summary>
    public Version VersionActual { get; } =
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

    public ActualizacionService(IConfiguration config)
    {
        // Without this configuration key, the built-in address is used.
        _urlComprobacion = config["Actualizaciones:UrlComprobacion"] ?? DefaultUrlComprobacion;
    }

    /// <summary>
    /// Devuelve la actualización disponible si la hay; null si estás al día
    /// o si no se pudo comprobar.
    /// </summary>
    public async Task<InfoActualizacion?> ComprobarAsync()
    {
        try
        {
            // Uses "&" when the configured address already carries a query string.
            var sep = _urlComprobacion.Contains('?') ? "&" : "?";
            // The machine identifier is escaped so its characters cannot break the query string.
            var url = _urlComprobacion + sep + "machineId=" + Uri.EscapeDataString(MaquinaId.Obtener());
            var json = await _http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(json);
            var raiz = doc.RootElement;

            var version = raiz.TryGetProperty("version", out var v) ? v.GetString() : null;
            if (string.IsNullOrWhiteSpace(version)) return null;

            if (!Version.TryParse(version, out var remota)) return null;
            // Version compares numerically per component, so "1.10.0" counts as newer than
            // "1.9.0".
            if (remota <= VersionActual) return null; // ya estás al día

            var urlDescarga = raiz.TryGetProperty("urlDescarga", out var u) ? u.GetString() : null;
            if (string.IsNullOrWhiteSpace(urlDescarga)) return null;

            var notas = raiz.TryGetProperty("notas", out var n) ? n.GetString() : null;
            // GetBoolean throws if "obligatoria" is not a JSON boolean, and the catch then
            // discards the whole update, not just this field.
            var obligatoria = raiz.TryGetProperty("obligatoria", out var o) && o.GetBoolean();

            // Versión mínima: si la actual es anterior, es obligatoria aunque no se marque
            if (raiz.TryGetProperty("versionMinima", out var vm)
                && Version.TryParse(vm.GetString(), out var minima)
                && VersionActual < minima)
                obligatoria = true;

            var sha256 = raiz.TryGetProperty("sha256", out var s) ? s.GetString() : null;

            return new InfoActualizacion(version, urlDescarga, notas, obligatoria, sha256);
        }
        catch
        {
            // Sin red, JSON mal formado, etc. → no bloquea el arranque
            return null;
        }
    }

    /// <summary>
    /// Descarga el instalador a la carpeta temporal. Devuelve si tuvo éxito y la ruta
    /// del archivo, o el mensaje de error si falla.
    /// </summary>
    public async Task<(bool Ok, string RutaOError)> DescargarInstaladorAsync(InfoActualizacion info)
    {
        try
        {
            // Salvavidas: el enlace de descarga debe ser HTTPS (evita redirecciones a http://)
            if (!EnlaceDescarga.EsSeguro(info.UrlDescarga))
                return (false, "El enlace de descarga no es válido (no es HTTPS).");

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // The whole installer is held in memory, so the hash covers exactly the bytes later
            // written to disk.
            var bytes = await http.GetByteArrayAsync(info.UrlDescarga);

            // Integridad: si la actualización publica un hash, verificarlo (protege
            // ante un instalador manipulado o descargado a medias). Es opcional: sin
            // hash se acepta sin comprobar.
            if (!string.IsNullOrWhiteSpace(info.Sha256))
            {
                // Case does not matter here; the published value is only trimmed of surrounding
                // spaces.
                var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                if (!string.Equals(hash, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    return (false, "La descarga no coincide con la publicada (¿se cortó a mitad?). Inténtalo de nuevo o descárgala desde la web oficial.");
            }

            var carpeta = Path.GetTempPath();
            // There is one fixed name per version, so downloading the same version again
            // overwrites the earlier file.
            var ruta = Path.Combine(carpeta, $"AlneNix-Setup-{info.Version}.exe");
            await File.WriteAllBytesAsync(ruta, bytes);
            return (true, ruta);
        }
        catch (Exception ex)
        {
            return (false, $"No se pudo descargar la actualización: {ex.Message}");
        }
    }
}
