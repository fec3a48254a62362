namespace Taller.Domain;

/// <summary>
/// Cabecera de un presupuesto, con sus líneas y su historial de estados.
/// </summary>
public class Presupuesto : ITieneVersion
{
    public int Id { get; set; }
    /// <summary>
    /// Checked on save so concurrent edits are detected instead of overwritten.
    /// </summary>
    public int Version { get; set; } // versión optimista (control de conflictos)
    public string Numero { get; set; } = string.Empty;
    public DateTime FechaEmision { get; set; } = DateTime.Now;
    public DateTime? FechaValidez { get; set; }

    public int ClienteId { get; set; }
    public Cliente? Cliente { get; set; }

    // Referencia opcional: permite crear el presupuesto desde el flujo de vehículo/OT.
    public int? VehiculoId { get; set; }
    public Vehiculo? Vehiculo { get; set; }
    public int? OrdenTrabajoId { get; set; }
    public OrdenTrabajo? OrdenTrabajo { get; set; }

    public EstadoPresupuesto Estado { get; set; }
    public FormaPago FormaPago { get; set; }

    /// <summary>
    /// Percentage, so 21 on a 100 € subtotal means 21 € of VAT. Subtotal, TotalIVA and Total are
    /// stored and are not recomputed in this class.
    /// </summary>
    public decimal PorcentajeIVA { get; set; } = 21;
    public decimal Subtotal { get; set; }
    public decimal TotalIVA { get; set; }
    public decimal Total { get; set; }

    public string? Observaciones { get; set; }

    public List<LineaPresupuesto> Lineas { get; set; } = new();
    public List<CambioEstadoPresupuesto> HistorialEstados { get; set; } = new();

    public override string ToString() => $"{Numero} — {Cliente?.Nombre ?? "sin cliente"} — {Total:0.00} €";
}
