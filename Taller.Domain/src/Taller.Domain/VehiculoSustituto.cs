/*
 * Replacement vehicle entity recording availability, mileage, notes, insurance expiry and a
 * version number.
 */
namespace Taller.Domain;

public class VehiculoSustituto : ITieneVersion
{
    public int Id { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Marca { get; set; } = string.Empty;
    public string Modelo { get; set; } = string.Empty;
    public int Km { get; set; }
    public bool Disponible { get; set; } = true;
    public string? Observaciones { get; set; }

    /// <summary>Marca y modelo juntos.</summary>
    public string MarcaModelo => $"{Marca} {Modelo}".Trim();
    public string? Seguro { get; set; }
    public DateTime? VencimientoSeguro { get; set; }
    public int Version { get; set; }

    /// <summary>
    /// Compares dates only, so a policy ending today is not yet expired, and a null expiry never
    /// counts as expired.
    /// </summary>
    public bool SeguroCaducado => VencimientoSeguro.HasValue && VencimientoSeguro.Value.Date < DateTime.Today;

    /// <summary>
    /// Trim only touches the ends: an empty Modelo leaves no trailing space, but an empty Marca
    /// leaves a double space.
    /// </summary>
    public override string ToString() => $"{Matricula} - {Marca} {Modelo}".Trim();
}
