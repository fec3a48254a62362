namespace Taller.Domain;

/// <summary>Un intervalo de tiempo trabajado por un operario sobre una orden de trabajo.</summary>
public class RegistroTiempo
{
    public int Id { get; set; }

    public int OrdenTrabajoId { get; set; }
    public OrdenTrabajo? OrdenTrabajo { get; set; }

    public int OperarioId { get; set; }
    public Operario? Operario { get; set; }

    /// <summary>Día al que se imputa el tiempo.</summary>
    public DateTime Fecha { get; set; } = DateTime.Today;

    /// <summary>Hora de comienzo. Si ambas horas están presentes, se calculan las horas; si no, se usan las manuales.</summary>
    public TimeSpan? HoraInicio { get; set; }

    /// <summary>Hora de fin.</summary>
    public TimeSpan? HoraFin { get; set; }

    /// <summary>Horas escritas a mano cuando no hay hora de inicio y de fin.</summary>
    public decimal? HorasManual { get; set; }

    /// <summary>Las horas de esta línea: lo que cuenta y se factura.</summary>
    public decimal HorasCalculadas { get; set; }

    public string? Descripcion { get; set; }

    /// <summary>Usuario del sistema que registró la línea, o <c>null</c> si no se conoce.</summary>
    public string? Usuario { get; set; }

    /// <summary>Versión optimista: quien la edite a la vez ve que la línea ha cambiado.</summary>
    public int Version { get; set; }

    /// <summary>Marcada cuando la línea debe revisarla un aprobador.</summary>
    public bool PendienteRevision { get; set; }

    /// <summary>
    /// When the line was entered (local time). Fecha is the day it counts for, and the two may
    /// differ.
    /// </summary>
    public DateTime FechaRegistro { get; set; } = DateTime.Now;

    /// <summary>
    /// Shows the stored HorasCalculadas, e.g. 2.5 h for 08:00 to 10:30. Nothing in this class
    /// recomputes it from the times.
    /// </summary>
    public override string ToString() => $"{Fecha:dd/MM/yyyy} · {Operario?.Nombre ?? "operario"} · {HorasCalculadas:0.##} h";
}
