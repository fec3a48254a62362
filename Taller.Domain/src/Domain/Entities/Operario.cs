/*
 * A worker with an hourly cost and a selling rate, an 8-hour default working day, and work orders
 * linked through a join entity.
 */
namespace Taller.Domain;

public class Operario
{
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public decimal CostoHora { get; set; }
    public decimal PrecioHoraVenta { get; set; }
    public bool Activo { get; set; } = true;
    public decimal HorasJornada { get; set; } = 8;

    public List<OrdenTrabajoOperario> OrdenesTrabajo { get; set; } = new();

    public override string ToString() => Nombre;
}
