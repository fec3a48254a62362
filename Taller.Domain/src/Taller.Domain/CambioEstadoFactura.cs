/*
 * Records one state change of a Factura: the new state, a timestamp defaulting to creation time,
 * and the user who made it.
 */
namespace Taller.Domain;

public class CambioEstadoFactura
{
    public int Id { get; set; }
    public int FacturaId { get; set; }
    public Factura? Factura { get; set; }

    public EstadoFactura Estado { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
    public string Usuario { get; set; } = string.Empty;

    public override string ToString() => $"{Estado} el {Fecha:dd/MM/yyyy HH:mm} por {Usuario ?? "—"}";
}
