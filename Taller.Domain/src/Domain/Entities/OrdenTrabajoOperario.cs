/*
 * Links a work order to an operator and stores the hours estimated for that operator.
 */
namespace Taller.Domain;

public class OrdenTrabajoOperario
{
    public int OrdenTrabajoId { get; set; }
    public OrdenTrabajo? OrdenTrabajo { get; set; }

    public int OperarioId { get; set; }
    public Operario? Operario { get; set; }

    public decimal HorasEstimadas { get; set; }
}
