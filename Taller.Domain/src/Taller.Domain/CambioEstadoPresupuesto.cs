/*
 * Records one state change of a Presupuesto, holding the new state, a timestamp defaulting to
 * construction time, and the acting user.
 */
namespace Taller.Domain;

public class CambioEstadoPresupuesto
{
    public int Id { get; set; }
    public int PresupuestoId { get; set; }
    public Presupuesto? Presupuesto { get; set; }

    public EstadoPresupuesto Estado { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
    public string Usuario { get; set; } = string.Empty;

    public override string ToString() => $"{Estado} el {Fecha:dd/MM/yyyy HH:mm} por {Usuario ?? "—"}";
}
