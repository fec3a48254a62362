/*
 * A budget line holding a quantity, a unit price, a discount, an optional per-line VAT rate and a
 * stored subtotal, plus a one-line text form for display.
 */
namespace Taller.Domain;

public class LineaPresupuesto : ILineaImponible
{
    public int Id { get; set; }
    public int PresupuestoId { get; set; }
    public Presupuesto? Presupuesto { get; set; }

    public int? ArticuloId { get; set; }
    public Articulo? Articulo { get; set; }

    public TipoLineaOT Tipo { get; set; } = TipoLineaOT.ManoDeObra;
    public string Descripcion { get; set; } = string.Empty;
    public decimal Cantidad { get; set; } = 1;
    public decimal PrecioUnitario { get; set; }
    public decimal DescuentoPorcentaje { get; set; }
    public decimal? TipoIVALinea { get; set; }
    public decimal Subtotal { get; set; }
    public int Orden { get; set; }

    /// <summary>
    /// Quantity uses the 0.## format, so 3 prints with no decimals, while the price and the
    /// subtotal always show two.
    /// </summary>
    public override string ToString() => $"{Descripcion} · {Cantidad:0.##} × {PrecioUnitario:0.00} € = {Subtotal:0.00} €";
}
