/*
 * Links an Articulo to one vehicle make and an optional model.
 */
namespace Taller.Domain;

public class AplicacionArticulo
{
    public int Id { get; set; }
    public int ArticuloId { get; set; }
    public Articulo? Articulo { get; set; }

    public string Marca { get; set; } = string.Empty;
    public string? Modelo { get; set; }

    /// <summary>
    /// A blank or whitespace Modelo prints only Marca, so no trailing space appears.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Modelo) ? Marca : $"{Marca} {Modelo}";
}
