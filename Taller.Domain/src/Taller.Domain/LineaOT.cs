namespace Taller.Domain;

/// <summary>
/// Unlike LineaFactura, this does not implement ILineaImponible, and its discount can be null.
/// </summary>
public class LineaOT
{
    public int Id { get; set; }

    public int OrdenTrabajoId { get; set; }
    public OrdenTrabajo? OrdenTrabajo { get; set; }

    public TipoLineaOT Tipo { get; set; }
    public int? ArticuloId { get; set; }
    public Articulo? Articulo { get; set; }

    public string Descripcion { get; set; } = string.Empty;
    public decimal Cantidad { get; set; } = 1m;
    public decimal PrecioUnitario { get; set; }

    // Descuento comercial por línea. NULL hereda el global de la OT;
    // 0 se lee como "explícitamente sin descuento".
    public decimal? DescuentoPorcentaje { get; set; }

    // Tipo de IVA propio de la línea, para que piezas y mano de obra
    // puedan ir a tipos distintos en la misma orden; NULL toma el de la
    // cabecera.
    public decimal? TipoIVALinea { get; set; }

    /// <summary>
    /// Nullable, so a line with no known cost is told apart from one that costs zero.
    /// </summary>
    public decimal? PrecioCosteMomento { get; set; }
    public decimal Subtotal { get; set; }
    public int Orden { get; set; }

    public override string ToString() => $"{Descripcion} · {Cantidad:0.##} × {PrecioUnitario:0.00} € = {Subtotal:0.00} €";
}
