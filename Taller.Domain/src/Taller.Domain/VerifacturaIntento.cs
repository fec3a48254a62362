namespace Taller.Domain;

/// <summary>Intento de envío de un registro de facturación Verifactu.</summary>
public class VerifacturaIntento
{
    public int Id { get; set; }
    public int FacturaId { get; set; }
    public Factura? Factura { get; set; }

    /// <summary>
    /// Local time, taken when the object is created.
    /// </summary>
    public DateTime Fecha { get; set; } = DateTime.Now;

    /// <summary>
    /// New attempts carry this text until a result is written.
    /// </summary>
    public string Resultado { get; set; } = "Pendiente de configurar";

    public string? Detalle { get; set; }

    /// <summary>CSV (Código Seguro de Verificación) que devuelve la AEAT al aceptar el registro.</summary>
    public string? Csv { get; set; }

    /// <summary>Estado devuelto por la AEAT.</summary>
    public string? EstadoAEAT { get; set; }
}
