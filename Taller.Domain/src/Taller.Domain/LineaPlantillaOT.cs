namespace Taller.Domain;

// Una línea de plantilla de orden de trabajo: lo que se copia a la orden
// al crearla a partir de la plantilla.
public class LineaPlantillaOT
{
    /// <summary>
    /// There is no article link, so a template line carries only type, text, quantity, price and
    /// position.
    /// </summary>
    public int Id { get; set; }

    public int PlantillaOTId { get; set; }
    public PlantillaOT? PlantillaOT { get; set; }

    public TipoLineaOT Tipo { get; set; } = TipoLineaOT.ManoDeObra;

    public string Descripcion { get; set; } = string.Empty;
    public decimal Cantidad { get; set; } = 1m;

    // Precio por defecto: se usa como valor inicial y el taller decide si
    // lo cambia en la orden, igual que con cualquier línea.
    public decimal PrecioUnitario { get; set; }

    public int Orden { get; set; }
}
