namespace Taller.Domain;

public class LineaFactura : ILineaImponible
{
    public int Id { get; set; }

    public int FacturaId { get; set; }
    public Factura? Factura { get; set; }

    public int? ArticuloId { get; set; }
    public Articulo? Articulo { get; set; }

    public string Descripcion { get; set; } = string.Empty;
    /// <summary>
    /// A new line starts with quantity 1.
    /// </summary>
    public decimal Cantidad { get; set; } = 1m;
    public decimal PrecioUnitario { get; set; }
    public decimal DescuentoPorcentaje { get; set; }

    // Tipo de IVA propio de la línea, para llevar dos tipos distintos en la
    // misma factura; si llega vacío manda el de la cabecera.
    public decimal? TipoIVALinea { get; set; }

    /// <summary>
    /// Desglosar sums this stored value directly. SubtotalLinea gives the rounded figure from
    /// quantity, price and discount.
    /// </summary>
    public decimal Subtotal { get; set; }
    public int Orden { get; set; }

    public override string ToString() => $"{Descripcion} · {Cantidad:0.##} × {PrecioUnitario:0.00} € = {Subtotal:0.00} €";
}
