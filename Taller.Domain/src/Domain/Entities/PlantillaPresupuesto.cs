namespace Taller.Domain;

/// <summary>
/// Conjunto con nombre de líneas listas para un <see cref="Presupuesto"/>, del mismo modo que
/// <see cref="PlantillaOT"/> pasa líneas a una orden de trabajo.
/// </summary>
public class PlantillaPresupuesto
{
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;

    public List<LineaPlantillaPresupuesto> Lineas { get; set; } = new();

    public override string ToString() => Nombre;
}

/// <summary>
/// A template line. Unlike LineaPresupuesto, it has no article, VAT rate or subtotal.
/// </summary>
public class LineaPlantillaPresupuesto
{
    public int Id { get; set; }
    /// <summary>
    /// Foreign key only; there is no navigation back to the template.
    /// </summary>
    public int PlantillaPresupuestoId { get; set; }

    public string Descripcion { get; set; } = string.Empty;
    public decimal Cantidad { get; set; } = 1;
    public decimal PrecioUnitario { get; set; }

    /// <summary>
    /// Porcentaje de descuento de la línea, del 0 al 100.
    /// </summary>
    public decimal DescuentoPorcentaje { get; set; }

    /// <summary>
    /// Sort position within the template.
    /// </summary>
    public int Orden { get; set; }

    public override string ToString() => $"{Descripcion} · {Cantidad:0.##} × {PrecioUnitario:0.00} €";
}
