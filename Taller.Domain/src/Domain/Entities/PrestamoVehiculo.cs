namespace Taller.Domain;

/// <summary>Un préstamo de un vehículo de sustitución. Permite rastrear qué cliente tiene el coche.</summary>
public class PrestamoVehiculo
{
    public int Id { get; set; }

    public int VehiculoSustitutoId { get; set; }
    public VehiculoSustituto? VehiculoSustituto { get; set; }

    public int ClienteId { get; set; }
    public Cliente? Cliente { get; set; }

    public int? OrdenTrabajoId { get; set; }
    public OrdenTrabajo? OrdenTrabajo { get; set; }

    public DateTime FechaSalida { get; set; } = DateTime.Now;
    public DateTime? FechaRetornoPrevista { get; set; }
    public DateTime? FechaRetornoReal { get; set; }

    public int KmSalida { get; set; }
    public int? KmRetorno { get; set; }

    public bool Devuelto { get; set; }

    /// <summary>Nombre de la persona del taller que entrega el coche al cliente.</summary>
    public string? PrestadoPor { get; set; }

    /// <summary>Nombre de la persona que lo recibe de vuelta.</summary>
    public string? DevueltoPor { get; set; }

    /// <summary>Observaciones del estado del coche al salir: golpes, rayazos, arañazos.</summary>
    public string? EstadoSalida { get; set; }

    /// <summary>Observaciones del estado al recibirlo de vuelta.</summary>
    public string? EstadoRetorno { get; set; }

    /// <summary>
    /// Late only from the day after the planned return date, since times of day are ignored. A
    /// returned car is never late.
    /// </summary>
    public bool EstaRetrasado
        => !Devuelto && FechaRetornoPrevista is { } prevista && prevista.Date < DateTime.Today;

    /// <summary>
    /// Whole days past the planned date: planned for the 3rd and today the 5th gives 2. The ! holds
    /// because EstaRetrasado already requires a date.
    /// </summary>
    public int DiasDeRetraso => EstaRetrasado ? (DateTime.Today - FechaRetornoPrevista!.Value.Date).Days : 0;

    public override string ToString() => $"{VehiculoSustituto?.Matricula ?? "vehículo"} a {Cliente?.Nombre ?? "cliente"} desde el {FechaSalida:dd/MM/yyyy}";
}
