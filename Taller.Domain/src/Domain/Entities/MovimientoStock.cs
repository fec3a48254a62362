/*
 * One stock movement of an article, optionally tied to a warehouse and a user, keeping the stock
 * level before and after the moved quantity.
 */
namespace Taller.Domain;

public class MovimientoStock
{
    public int Id { get; set; }
    public int ArticuloId { get; set; }
    public Articulo? Articulo { get; set; }
    public int? AlmacenId { get; set; }
    public Almacen? Almacen { get; set; }
    public TipoMovimiento Tipo { get; set; }
    public decimal Cantidad { get; set; }
    public decimal StockAnterior { get; set; }
    public decimal StockNuevo { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
    public string? Referencia { get; set; }
    public string? Notas { get; set; }
    public int? UsuarioId { get; set; }

    /// <summary>
    /// Falls back to a generic word when the Articulo navigation is not loaded.
    /// </summary>
    public override string ToString() => $"{Fecha:dd/MM/yyyy} · {Tipo} de {Cantidad:0.##} · {Articulo?.Descripcion ?? "artículo"}";
}
