namespace Taller.Domain;

/// <summary>
/// Registro de anulación de una factura dentro de la cadena de registros enviados a la AEAT:
/// identifica la factura anulada y encadena su huella con la del registro anterior.
/// </summary>
public class RegistroAnulacion
{
    public int Id { get; set; }

    /// <summary>
    /// Posición de este registro en la cadena.
    /// </summary>
    public long SecuenciaCadena { get; set; }

    public int FacturaId { get; set; }
    public Factura? Factura { get; set; }

    public string IDEmisorFacturaAnulada { get; set; } = string.Empty;
    public string NumSerieFacturaAnulada { get; set; } = string.Empty;
    public DateTime FechaExpedicionFacturaAnulada { get; set; }
    /// <summary>
    /// Data of the previous record in the chain. These are nullable, e.g. for a record with no
    /// predecessor.
    /// </summary>
    public string? HuellaAnterior { get; set; }
    public string? NumeroAnterior { get; set; }
    public DateTime? FechaAnterior { get; set; }
    /// <summary>
    /// Hash of this record chained to HuellaAnterior, so editing any hashed field breaks every
    /// later link.
    /// </summary>
    public string Huella { get; set; } = string.Empty;
    /// <summary>
    /// An offset, unlike the other dates here, so the generation instant keeps its time zone.
    /// </summary>
    public DateTimeOffset FechaGeneracionRegistro { get; set; }

    public EstadoEnvioAEAT EstadoEnvioAEAT { get; set; }
    public string? Csv { get; set; }

    public DateTime FechaCreacion { get; set; } = DateTime.Now;
}
