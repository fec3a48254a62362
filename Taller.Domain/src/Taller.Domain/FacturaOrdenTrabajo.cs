namespace Taller.Domain;

// Una factura puede llevar dentro los datos de varias órdenes de trabajo,
// y una misma orden puede aparecer en más de una factura si algo de ella
// se cobra de forma aparte. Esta tabla dice de dónde salen los importes
// de la factura y dónde ha parado cada parte de la obra.
public class FacturaOrdenTrabajo
{
    /// <summary>
    /// There is no Id of its own; a row is told apart by the invoice and order ids.
    /// </summary>
    public int FacturaId { get; set; }
    public Factura? Factura { get; set; }

    public int OrdenTrabajoId { get; set; }
    public OrdenTrabajo? OrdenTrabajo { get; set; }

    // Mientras nadie diga lo contrario, la orden sigue dentro de la factura.
    public bool Viva { get; set; } = true;
}
