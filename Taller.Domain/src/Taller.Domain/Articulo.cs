namespace Taller.Domain;

public class Articulo : ITieneVersion
{
    public int Id { get; set; }
    public int Version { get; set; }

    public string Referencia { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string? Categoria { get; set; }

    public decimal PrecioCoste { get; set; }
    public decimal PrecioVenta { get; set; }
    public decimal TipoIVA { get; set; } = 21m;

    /// <summary>
    /// Stock is decimal, so fractional quantities are allowed. BajoMinimo compares this value
    /// against StockMinimo.
    /// </summary>
    public decimal StockActual { get; set; }
    public decimal StockMinimo { get; set; }

    // El mínimo se ha cruzado hacia abajo: avisa.
    // Con el mínimo a cero una pieza no tiene nivel mínimo, no
    // "necesita 0", y se queda fuera del aviso.
    public bool BajoMinimo => Activo && StockMinimo > 0 && StockActual <= StockMinimo;

    public int? AlmacenId { get; set; }
    public Almacen? Almacen { get; set; }

    public int? ProveedorId { get; set; }
    public Proveedor? Proveedor { get; set; }
    /// <summary>
    /// An inactive article never raises the low-stock warning, whatever its stock.
    /// </summary>
    public bool Activo { get; set; } = true;

    // Código de la etiqueta de la pieza.
    public string? CodigoQR { get; set; }

    // Las marcas y modelos de vehículo a los que vale la pieza.
    public List<AplicacionArticulo> Aplicaciones { get; set; } = new();

    /// <summary>
    /// A blank Referencia shows the description alone, with no leading dash.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Referencia) ? Descripcion : $"{Referencia} — {Descripcion}";
}
