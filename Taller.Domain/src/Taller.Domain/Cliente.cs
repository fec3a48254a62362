namespace Taller.Domain;

public class Cliente : ITieneVersion
{
    public int Id { get; set; }
    public int Version { get; set; }

    // El Nif/Cif queda vacío si el cliente no nos lo ha dado todavía
    // (un particular no habitual, p.ej.).
    public string Nombre { get; set; } = string.Empty;
    public string? NifCif { get; set; }
    public string? Direccion { get; set; }
    public string? Telefono { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// Local time at the moment the object is created, not at the moment it is saved.
    /// </summary>
    public DateTime FechaAlta { get; set; } = DateTime.Now;

    // Condiciones comerciales del cliente.
    public FormaPago FormaPago { get; set; }
    /// <summary>
    /// A number of days; no range is enforced here.
    /// </summary>
    public int PlazoPagoDias { get; set; }
    public decimal DescuentoPorcentaje { get; set; }

    // Retención de IRPF que ha de aplicar el pagador.
    public decimal PorcentajeIRPF { get; set; }

    // Referencia bancaria y mandato SEPA.
    public string? IBAN { get; set; }
    public string? MandatoSEPA { get; set; }
    public DateTime? FechaMandatoSEPA { get; set; }

    public bool Anonimizado { get; set; }

    // Un cliente puede no querer saber nada del taller nunca más, pero eso
    // no obliga a olvidarlo (las facturas hay que tenerlas por ley), sólo
    // a no mandarle nada a partir de ese momento.
    public bool AceptaComunicaciones { get; set; } = true;
    /// <summary>
    /// The date and reason of the opt-out, or null while none has been recorded.
    /// </summary>
    public DateTime? FechaBajaComunicaciones { get; set; }
    public string? MotivoBajaComunicaciones { get; set; }
    public DateTime? FechaAnonimizacion { get; set; }

    /// <summary>
    /// Starts as an empty list, never null.
    /// </summary>
    public List<Vehiculo> Vehiculos { get; set; } = new();

    public override string ToString() => Nombre;
}
