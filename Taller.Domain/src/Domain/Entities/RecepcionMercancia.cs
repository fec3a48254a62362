using System.Collections.Generic;

namespace Taller.Domain;

/// <summary>
/// Entrada en almacén tomada contra un pedido: lo que de verdad ha llegado, que casi nunca es
/// exactamente lo que se pidió. Va atada a un <see cref="PedidoProveedor"/>, que es el que dice
/// qué se esperaba; cada <see cref="LineaRecepcion"/> apunta a la línea del pedido que recibe.
/// </summary>
public class RecepcionMercancia
{
    public int Id { get; set; }
    public string Numero { get; set; } = string.Empty;
    /// <summary>
    /// Each LineaRecepcion should point at a line of this same order. Nothing here limits an order
    /// to one reception, so partial deliveries can produce several.
    /// </summary>
    public int PedidoProveedorId { get; set; }
    public PedidoProveedor? PedidoProveedor { get; set; }
    /// <summary>
    /// Local time by default.
    /// </summary>
    public DateTime FechaRecepcion { get; set; } = DateTime.Now;
    public List<LineaRecepcion> Lineas { get; set; } = new();
    /// <summary>Quién dio la entrada.</summary>
    public string Usuario { get; set; } = string.Empty;
}
