/*
 * One physical serial-numbered unit of an article: its state, when it came in, and optionally the
 * work order and reference that consumed it.
 */
namespace Taller.Domain;

public class NumeroSerie
{
    public int Id { get; set; }
    public int ArticuloId { get; set; }
    public Articulo? Articulo { get; set; }
    public EstadoNumeroSerie Estado { get; set; }
    public DateTime FechaIngreso { get; set; } = DateTime.Now;
    public int? OrdenTrabajoId { get; set; }
    public OrdenTrabajo? OrdenTrabajo { get; set; }
    public string? ReferenciaConsumo { get; set; }

    /// <summary>Número o código de la unidad física.</summary>
    public string Numero { get; set; } = string.Empty;
}
