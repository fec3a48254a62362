using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Taller.App.Services;

/// <summary>Lo que promete una licencia y cuándo caduca.</summary>
public record TokenLicencia(string Clave, string Plan, DateTime Expiracion, DateTime ValidoHasta, List<string> Funcionalidades, string? MachineId = null);

/// <summary>
/// Comprueba la firma de la licencia con la clave PÚBLICA de Taller, que va dentro de esta aplicación y
/// no sirve para generar licencias nuevas. La privada, que es la que sí firma, no está entre estos
/// archivos.
///
/// El token lleva dos fechas y no es redundancia. "Válido hasta" dice hasta cuándo sirve este token y es
/// la que se comprueba aquí; "Expiracion" dice cuándo termina la licencia y se devuelve tal cual.
/// </summary>
public class VerificadorTokenLicencia
{
    private readonly RSA? _rsa;

    public VerificadorTokenLicencia(string clavePublicaBase64)
    {
        if (!string.IsNullOrWhiteSpace(clavePublicaBase64))
        {
            try
            {
                var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(clavePublicaBase64), out _);
                _rsa = rsa;
            }
            catch { _rsa = null; }
        }
    }

    public bool Configurado => _rsa is not null;

    public TokenLicencia? Verificar(string token, DateTime hoy, string? claveEsperada = null, string? machineIdEsperado = null)
    {
        if (_rsa is null || string.IsNullOrWhiteSpace(token))
            return null;
        var partes = token.Split('.');
        if (partes.Length != 2)
            return null;
        try
        {
            var mensaje = Convert.FromBase64String(partes[0]);
            var firma = Convert.FromBase64String(partes[1]);
            // The signature covers the raw decoded bytes and is checked before any JSON is read.
            if (!_rsa.VerifyData(mensaje, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            using var doc = JsonDocument.Parse(mensaje);
            var r = doc.RootElement;
            var validoHasta = ParsearFecha(r.GetProperty("validoHasta").GetString());
            // Only dates are compared, so a token remains valid for the whole of its last day.
            if (validoHasta.Date < hoy.Date)
                return null;
            var funcionalidades = r.TryGetProperty("funcionalidades", out var f) && f.ValueKind == JsonValueKind.Array
                ? f.EnumerateArray().Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).ToList()
                : new List<string>();
            var clave = r.GetProperty("clave").GetString() ?? "";
            var machineId = r.TryGetProperty("machineId", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            // Case is ignored, and when no key is expected any key is accepted.
            if (!string.IsNullOrWhiteSpace(claveEsperada) && !string.Equals(clave, claveEsperada, StringComparison.OrdinalIgnoreCase))
                return null;
            // A token without machineId works on any machine; the check applies only when both
            // sides have one.
            if (!string.IsNullOrWhiteSpace(machineId) && !string.IsNullOrWhiteSpace(machineIdEsperado)
                && !string.Equals(machineId, machineIdEsperado, StringComparison.OrdinalIgnoreCase))
                return null;
            return new TokenLicencia(
                clave,
                r.TryGetProperty("plan", out var p) ? p.GetString() : null,
                ParsearFecha(r.GetProperty("expiracion").GetString()),
                validoHasta,
                funcionalidades,
                machineId);
        }
        catch { return null; }
    }

    /// <summary>
    /// RoundtripKind reads a trailing Z as UTC.
    /// </summary>
    private static DateTime ParsearFecha(string? s) => DateTime.Parse(s!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
