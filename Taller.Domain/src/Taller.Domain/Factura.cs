namespace Taller.Domain;

public class Factura : ITieneVersion
{
    public int Id { get; set; }
    public int Version { get; set; }

    public string Numero { get; set; } = string.Empty;
    public TipoFactura TipoFactura { get; set; }
    public int? FacturaRectificadaId { get; set; }

    // Nullable porque facturas antiguas y facturas "a particular" (sin alta de
    // cliente) pueden no estar vinculadas: se identifican por nombre.
    public int? ClienteId { get; set; }
    public Cliente? Cliente { get; set; }
    /// <summary>
    /// The name used when there is no linked customer. ToString tries Cliente's name first, then
    /// this, then "sin cliente".
    /// </summary>
    public string? Destinatario { get; set; }

    /// <summary>
    /// Local time, taken when the object is created.
    /// </summary>
    public DateTime FechaEmision { get; set; } = DateTime.Now;
    public EstadoFactura Estado { get; set; }
    public DateTime? FechaVencimiento { get; set; }
    public DateTime? FechaPago { get; set; }
    public FormaPago FormaPago { get; set; }

    public decimal Subtotal { get; set; }
    public decimal TotalIVA { get; set; }
    /// <summary>
    /// Header rate, 21 by default. A line with its own TipoIVALinea uses that rate instead.
    /// </summary>
    public decimal PorcentajeIVA { get; set; } = 21m;
    public decimal PorcentajeIRPF { get; set; }

    public decimal TotalIRPF { get; set; }
    public decimal Total { get; set; }

    /// <summary>
    /// Nullable, so "nothing recorded" is told apart from a recorded zero.
    /// </summary>
    public decimal? ImportePagado { get; set; }

    public string? Observaciones { get; set; }
    public string? HashAnterior { get; set; }
    public string? HashActual { get; set; }
    public string? NumeroAnterior { get; set; }
    public DateTime? FechaAnterior { get; set; }
    public string? CodigoQR { get; set; }

    public EstadoEnvioAEAT EstadoEnvioAEAT { get; set; }
    /// <summary>
    /// A DateTimeOffset, unlike the other dates, so the moment keeps its UTC offset.
    /// </summary>
    public DateTimeOffset? FechaGeneracionRegistro { get; set; }

    public long SecuenciaCadena { get; set; }

    public bool EsHistorica { get; set; }

    public List<LineaFactura> Lineas { get; set; } = new();
    public List<CambioEstadoFactura> HistorialEstados { get; set; } = new();

    // Las órdenes de trabajo cuyos datos lleva dentro esta factura: a veces
    // un cliente pide varias órdenes en la misma factura.
    public List<FacturaOrdenTrabajo> OrdenesTrabajo { get; set; } = new();

    /// <summary>
    /// Total is always printed with two decimals, e.g. 121.00 €.
    /// </summary>
    public override string ToString() => $"{Numero} — {Cliente?.Nombre ?? Destinatario ?? "sin cliente"} — {Total:0.00} €";
}
