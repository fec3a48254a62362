namespace Taller.Domain;

// La factura que manda cada proveedor por sus suministros, a la que
// hay que responder con el dinero.
public class FacturaProveedor
{
    public int Id { get; set; }

    public int ProveedorId { get; set; }
    public Proveedor? Proveedor { get; set; }

    public string NumeroProveedor { get; set; } = string.Empty;

    /// <summary>
    /// A date only, while CreadaEn keeps the time of entry.
    /// </summary>
    public DateTime FechaEmision { get; set; } = DateTime.Today;
    public DateTime? FechaVencimiento { get; set; }

    // Lo que poner en el libro de IVA soportado.
    public decimal BaseImponible { get; set; }
    public decimal CuotaIVA { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// Defaults to 21. CuotaIVA and Total are stored values and are not derived from BaseImponible
    /// here.
    /// </summary>
    public decimal PorcentajeIVA { get; set; } = 21m;

    /// <summary>
    /// Pagada and FechaPago are separate; setting one does not set the other.
    /// </summary>
    public bool Pagada { get; set; }

    public DateTime? FechaPago { get; set; }
    // El pedido al proveedor al que corresponde la factura, si lo hay.
    public int? PedidoProveedorId { get; set; }
    public PedidoProveedor? PedidoProveedor { get; set; }

    public string? Notas { get; set; }

    public string Usuario { get; set; } = string.Empty;

    // Cuándo se anotó en el sistema.
    public DateTime CreadaEn { get; set; } = DateTime.Now;

    public override string ToString() => $"{NumeroProveedor} de {Proveedor?.Nombre ?? "proveedor"} — {Total:0.00} €";
}
