namespace Taller.Domain;

public class Proveedor
{
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Free text; this class does not check its format.
    /// </summary>
    public string? NifCif { get; set; }
    public string? Telefono { get; set; }
    public string? Email { get; set; }
    public string? Contacto { get; set; }
    public string? Web { get; set; }
    /// <summary>
    /// New suppliers start active.
    /// </summary>
    public bool Activo { get; set; } = true;

    /// <summary>Descuento de condiciones particulares sobre la tarifa general, del 0 al 100.</summary>
    public decimal DescuentoPorcentaje { get; set; }

    /// <summary>Objetivo de compra a partir del cual el proveedor abona un rappel; 0 si no hay pacto.</summary>
    public decimal RappelUmbralAnual { get; set; }

    /// <summary>Porcentaje de rappel sobre el sobrante por encima del umbral, del 0 al 100.</summary>
    public decimal RappelPorcentaje { get; set; }

    public override string ToString() => Nombre;
}
