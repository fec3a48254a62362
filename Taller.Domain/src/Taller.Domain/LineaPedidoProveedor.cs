/*
 * A supplier order line for one Articulo, tracking ordered versus received quantity and deriving
 * its discounted price and subtotal.
 */
namespace Taller.Domain;

public class LineaPedidoProveedor
{
    public int Id { get; set; }

    public int PedidoProveedorId { get; set; }
    public PedidoProveedor? PedidoProveedor { get; set; }

    public int ArticuloId { get; set; }
    public Articulo? Articulo { get; set; }

    public decimal CantidadPedida { get; set; }
    public decimal CantidadRecibida { get; set; }
    public decimal PrecioUnitario { get; set; }

    // Descuento comercial, en porcentaje, que el proveedor aplica a
    // esta línea; 0 cuando no hay.
    public decimal DescuentoPorcentaje { get; set; }

    /// <summary>
    /// Unrounded; for example, 20 at 10% gives 20 × 0.9 = 18.
    /// </summary>
    public decimal PrecioConDescuento => PrecioUnitario * (1m - DescuentoPorcentaje / 100m);

    /// <summary>
    /// Based on the ordered quantity: 5 pedidas at 18 give 90 regardless of CantidadRecibida.
    /// </summary>
    public decimal Subtotal => CantidadPedida * PrecioConDescuento;

    public override string ToString() =>
        $"{Articulo?.Descripcion ?? "artículo"} · pedidas {CantidadPedida:0.##}, recibidas {CantidadRecibida:0.##}";
}
