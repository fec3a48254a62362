/*
 * A supplier order header holding its lines, optionally tied to a work order, with the order date
 * set when the object is created.
 */
namespace Taller.Domain;

public class PedidoProveedor
{
    public int Id { get; set; }
    public int ProveedorId { get; set; }
    public Proveedor? Proveedor { get; set; }
    public int? OrdenTrabajoId { get; set; }
    public OrdenTrabajo? OrdenTrabajo { get; set; }

    /// <summary>Número del pedido.</summary>
    public string Numero { get; set; } = string.Empty;
    public DateTime FechaPedido { get; set; } = DateTime.Now;
    public EstadoPedidoProveedor Estado { get; set; }
    public DateTime? FechaEntregaEstimada { get; set; }
    public string? Observaciones { get; set; }

    public List<LineaPedidoProveedor> Lineas { get; set; } = new();

    /// <summary>
    /// Falls back to a generic word when the Proveedor navigation is not loaded.
    /// </summary>
    public override string ToString() => $"Pedido {Numero} a {Proveedor?.Nombre ?? "proveedor"} · {Estado}";
}
