namespace Taller.Domain;

/// <summary>Un hito del cuaderno del vehículo: un servicio, la sustitución de una pieza o un diagnóstico.</summary>
public class RegistroMantenimiento
{
    public int Id { get; set; }
    public int VehiculoId { get; set; }
    public Vehiculo? Vehiculo { get; set; }

    /// <summary>
    /// Today's date without a time part, unlike the DateTime.Now defaults elsewhere.
    /// </summary>
    public DateTime Fecha { get; set; } = DateTime.Today;
    public TipoMantenimiento Tipo { get; set; }

    /// <summary>El kilómetro del coche cuando se hizo.</summary>
    public int? KmVehiculo { get; set; }

    /// <summary>Hasta qué kilómetro es válido este trabajo; a partir de ahí el coche pide revisión.</summary>
    public int? ProximaRevisionKm { get; set; }

    public string? Descripcion { get; set; }

    /// <summary>
    /// Optional link to the work order behind this entry.
    /// </summary>
    public int? OrdenTrabajoId { get; set; }
    public OrdenTrabajo? OrdenTrabajo { get; set; }

    public override string ToString() => $"{Tipo} del {Fecha:dd/MM/yyyy} · {Descripcion}";
}
