namespace Taller.App.Services;

/// <summary>
/// Estado de la licencia tal como lo guarda <see cref="LicenciaService"/> en licencia.json.
/// Solo datos: las comprobaciones de licencia, prueba y caducidad las hace LicenciaService.
/// </summary>
public class LicenciaInfo
{
    /// <summary>
    /// Every text field is nullable; null means the value was never set.
    /// </summary>
    public string? Clave { get; set; }
    public string? Email { get; set; }
    public string? NombreTitular { get; set; }
    public string? Plan { get; set; }
    /// <summary>
    /// A new or empty record starts as not activated.
    /// </summary>
    public EstadoLicencia Estado { get; set; } = EstadoLicencia.NoActivada;
    public DateTime? FechaExpiracion { get; set; }
    /// <summary>Máxima fecha vivida (anti-manipulación del reloj).</summary>
    public DateTime? FechaMaximaVista { get; set; }
    public DateTime? UltimaValidacionOnline { get; set; }
    /// <summary>
    /// Starts as an empty list, so a freshly built instance can be iterated without a null check.
    /// </summary>
    public List<string> Funcionalidades { get; set; } = new();
    public string? MotivoRechazo { get; set; }
    /// <summary>Token firmado por el servidor de licencias.</summary>
    public string? Token { get; set; }
    /// <summary>Secreto de sincronización de la app móvil (firma los webhooks).</summary>
    public string? SyncSecret { get; set; }
}
