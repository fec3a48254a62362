/*
 * Customer vehicle entity, tied to its owner through ClienteId and Cliente, holding registration,
 * identification, mileage, insurance, warranty, inspection and service dates, the last reminders
 * sent, and its work orders.
 */
namespace Taller.Domain;

public class Vehiculo : ITieneVersion
{
    public int Id { get; set; }
    public int Version { get; set; }
    public int ClienteId { get; set; }
    public Cliente? Cliente { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Marca { get; set; } = string.Empty;
    public string Modelo { get; set; } = string.Empty;
    public int? Anio { get; set; }
    public string? Bastidor { get; set; }
    public int Km { get; set; }
    public string? Seguro { get; set; }
    public DateTime? GarantiaHasta { get; set; }
    public DateTime? FechaITV { get; set; }
    public DateTime? FechaProximaRevision { get; set; }
    public DateTime? UltimoRecordatorioITV { get; set; }
    public DateTime? UltimoRecordatorioRevision { get; set; }

    /// <summary>
    /// Trim drops the stray space when one part is empty: Marca "Seat" with an empty Modelo gives
    /// "Seat".
    /// </summary>
    public string MarcaModelo => $"{Marca} {Modelo}".Trim();

    public List<OrdenTrabajo> OrdenesTrabajo { get; set; } = new();

    public override string ToString() => $"{Matricula} - {MarcaModelo}";
}
