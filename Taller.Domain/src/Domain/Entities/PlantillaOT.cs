/*
 * A named work-order template holding its lines, with its creation time set when the object is
 * built.
 */
namespace Taller.Domain;

public class PlantillaOT
{
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public DateTime FechaCreacion { get; set; } = DateTime.Now;

    public List<LineaPlantillaOT> Lineas { get; set; } = new();

    public override string ToString() => Nombre;
}
