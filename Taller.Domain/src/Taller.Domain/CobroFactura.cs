/*
 * One payment against a Factura, with date, amount, optional FormaPago, recording user and a
 * CompensaAnulacion flag.
 */
namespace Taller.Domain;

public class CobroFactura
{
    public int Id { get; set; }
    public int FacturaId { get; set; }
    public Factura? Factura { get; set; }

    public DateTime Fecha { get; set; }
    public decimal Importe { get; set; }
    public FormaPago? FormaPago { get; set; }
    public bool CompensaAnulacion { get; set; }
    public string Usuario { get; set; } = string.Empty;
}
