namespace Taller.Domain;

public class OrdenTrabajo : ITieneVersion
{
    public int Id { get; set; }
    /// <summary>
    /// Concurrency version from ITieneVersion, used to detect two people saving the same order.
    /// </summary>
    public int Version { get; set; }
    public int VehiculoId { get; set; }
    public Vehiculo? Vehiculo { get; set; }

    public string Descripcion { get; set; } = string.Empty;
    public string? NotasInternas { get; set; }

    public bool EsGarantia { get; set; }
    public decimal? CosteGarantia { get; set; }

    public TipoTrabajoOT TipoTrabajo { get; set; }
    public EstadoOT Estado { get; set; }
    /// <summary>
    /// Local time by default.
    /// </summary>
    public DateTime FechaCreacion { get; set; } = DateTime.Now;
    public DateTime? FechaEntregaEstimada { get; set; }

    /// <summary>
    /// Null when no mileage was noted at intake.
    /// </summary>
    public int? KmEntrada { get; set; }

    /// <summary>
    /// Si está encendida, la OT está detenida esperando una pieza del proveedor. NotaEsperaPieza
    /// puede llevar el número de pedido para que el mecánico sepa contra qué llamar.
    /// DesdeEsperaPieza marca desde cuándo está esperando.
    /// </summary>
    public bool EsperandoPieza { get; set; }
    public string? NotaEsperaPieza { get; set; }
    /// <summary>
    /// Set together with EsperandoPieza; the length of the wait is measured from it.
    /// </summary>
    public DateTime? DesdeEsperaPieza { get; set; }

    /// <summary>
    /// OT admitida en taller pero que todavía no ha aprobado el cliente.
    /// </summary>
    public bool PendienteAprobacion { get; set; }

    /// <summary>Quién la aprobó a mano cuando el cliente no pudo firmar nada.</summary>
    public string? AprobadaPor { get; set; }
    /// <summary>
    /// Goes with AprobadaPor when the approval is recorded by hand.
    /// </summary>
    public DateTime? FechaAprobacion { get; set; }

    public List<OrdenTrabajoOperario> Operarios { get; set; } = new();
    public List<CambioEstadoOT> HistorialEstados { get; set; } = new();
    public List<ImagenOT> Imagenes { get; set; } = new();
    /// <summary>
    /// Operators, state history, images and lines hang off this order. The lists start empty rather
    /// than null.
    /// </summary>
    public List<LineaOT> Lineas { get; set; } = new();

    public string? TokenSeguimiento { get; set; }
    public string? FirmaEntregaRuta { get; set; }
    public DateTime? FechaFirmaEntrega { get; set; }
    public string? NombreFirmante { get; set; }

    /// <summary>
    /// Vehicle may not be loaded, hence the fallback text.
    /// </summary>
    public override string ToString() => $"OT {Id} · {Vehiculo?.Matricula ?? "sin vehículo"} · {Estado} · {Descripcion}";
}
