namespace Taller.App.ViewModels;

/// <summary>
/// Una factura en la tabla de cobro (ingreso).
/// </summary>
public class FilaCobro
{
    /// <summary>
    /// Text columns default to empty rather than null, so a row built without them shows blank
    /// cells.
    /// </summary>
    public string Numero { get; set; } = "";
    public string Cliente { get; set; } = "";
    public string Tramo { get; set; } = "";
    public DateTime? Vencimiento { get; set; }
    public decimal Total { get; set; }
}

/// <summary>
/// Una factura de compra en la tabla de pago (gasto).
/// </summary>
public class FilaPago
{
    public string    Numero           { get; set; } = "";
    public string    Proveedor        { get; set; } = "";
    public DateTime? EntregaEstimada  { get; set; }
    public decimal   Importe          { get; set; }
}
