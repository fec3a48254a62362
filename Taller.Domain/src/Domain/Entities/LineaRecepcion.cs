/*
 * One received quantity of an article, tied by id to its goods receipt and to the supplier order
 * line it answers.
 */
namespace Taller.Domain;

public class LineaRecepcion
{
    public int Id { get; set; }
    public int RecepcionMercanciaId { get; set; }
    public RecepcionMercancia? RecepcionMercancia { get; set; }
    public int LineaPedidoProveedorId { get; set; }
    public LineaPedidoProveedor? LineaPedidoProveedor { get; set; }
    public int ArticuloId { get; set; }
    public Articulo? Articulo { get; set; }
    public decimal CantidadRecibida { get; set; }
}
