/*
 * Records one state change of an OrdenTrabajo: the new state, a timestamp defaulting to creation
 * time, and the acting user.
 */
namespace Taller.Domain;

public class CambioEstadoOT
{
    public int Id { get; set; }
    public int OrdenTrabajoId { get; set; }
    public OrdenTrabajo? OrdenTrabajo { get; set; }

    public EstadoOT Estado { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
    public string Usuario { get; set; } = string.Empty;

    public override string ToString() => $"{Estado} el {Fecha:dd/MM/yyyy HH:mm} por {Usuario ?? "—"}";
}
