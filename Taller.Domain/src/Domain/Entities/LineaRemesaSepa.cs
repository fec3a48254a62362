namespace Taller.Domain;

/// <summary>Una factura concreta dentro de una remesa SEPA.</summary>
public class LineaRemesaSepa
{
    public int Id { get; set; }

    public int RemesaSepaId { get; set; }
    public RemesaSepa? Remesa { get; set; }

    /// <summary>
    /// Link to the invoice. Importe is kept on this line, so the remesa does not move when the
    /// invoice is edited.
    /// </summary>
    public int FacturaId { get; set; }
    public Factura? Factura { get; set; }

    /// <summary>Importe de la factura en el momento de generar la remesa, congelado así aunque la factura se edite después.</summary>
    public decimal Importe { get; set; }
}
