namespace Taller.Domain;

/// <summary>
/// Un fichero de adeudos SEPA generado de una sola vez con varias facturas a cobrar por
/// domiciliación. Una remesa anulada no llegó a cobrarse, así que sus facturas pueden ir en otra.
/// </summary>
public class RemesaSepa
{
    public int Id { get; set; }

    /// <summary>Referencia interna de la remesa.</summary>
    public string Numero { get; set; } = string.Empty;

    /// <summary>
    /// Generation time, local. The debits are charged on FechaCobro, not on this date.
    /// </summary>
    public DateTime FechaGeneracion { get; set; } = DateTime.Now;

    /// <summary>Fecha en que se cargarán los adeudos en cuenta (<c>RequestedCollectionDate</c>).</summary>
    public DateTime FechaCobro { get; set; }

    /// <summary>Total de las líneas, precalculado al generar el fichero.</summary>
    public decimal Total { get; set; }

    /// <summary>Usuario que generó la remesa.</summary>
    public string Usuario { get; set; } = string.Empty;

    /// <summary>True cuando la remesa se ha dado por anulada (no se presentó a cobrar, devolución, etc.): libera a sus facturas para incluirlas en otra remesa.</summary>
    public bool Anulada { get; set; }

    /// <summary>
    /// Each line keeps its invoice's amount frozen; Total is expected to match their sum.
    /// </summary>
    public List<LineaRemesaSepa> Lineas { get; set; } = new();

    /// <summary>
    /// Same text plus a mark, so voided remittances stand out in lists.
    /// </summary>
    public override string ToString() => Anulada
        ? $"Remesa {Numero} del {FechaCobro:dd/MM/yyyy}, {Total:0.00} € — ANULADA"
        : $"Remesa {Numero} del {FechaCobro:dd/MM/yyyy}, {Total:0.00} €";
}
