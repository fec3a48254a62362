namespace Taller.Domain;

// Un aviso que alguien apunta en lugar de perderlo. No es una orden de
// trabajo todavía (no hay trabajo confirmado ni ninguna línea), y no obliga
// a dar de alta antes de tiempo al cliente ni al vehículo.
public class AvisoPreorden
{
    public int Id { get; set; }

    public int? VehiculoId { get; set; }
    public Vehiculo? Vehiculo { get; set; }

    // La matrícula y el nombre se apuntan tal cual los dicta el cliente,
    // con o sin vehículo y con o sin cliente en el sistema.
    public string? MatriculaTexto { get; set; }
    public string? ClienteTexto { get; set; }

    public string Descripcion { get; set; } = string.Empty;
    /// <summary>
    /// Only the date part counts, so an aviso taken yesterday at 23:59 is one day old today.
    /// </summary>
    public DateTime FechaAviso { get; set; } = DateTime.Now;
    /// <summary>
    /// Once attended, DiasEsperando is 0, so the aviso reads "hoy" and is never urgent.
    /// </summary>
    public bool Atendido { get; set; }

    // Opcionalmente, la orden de trabajo que se ha dado de alta a partir
    // del aviso.
    public int? OrdenTrabajoId { get; set; }
    public OrdenTrabajo? OrdenTrabajo { get; set; }

    // Antigüedad en días completos mientras nadie lo atiende.
    public int DiasEsperando => Atendido ? 0 : (DateTime.Today - FechaAviso.Date).Days;

    // Lo mismo, en castellano: "hace 1 días" es feo además de incorrecto.
    public string Antiguedad => DiasEsperando switch
    {
        0 => "hoy",
        1 => "ayer",
        _ => $"hace {DiasEsperando} días"
    };

    // Lleva tres días o más sin atender.
    public bool EsUrgente => DiasEsperando >= 3;

    /// <summary>
    /// The typed plate is shown before the linked vehicle's plate, then "sin matrícula".
    /// </summary>
    public override string ToString() =>
        $"Aviso de {MatriculaTexto ?? Vehiculo?.Matricula ?? "sin matrícula"}: {Descripcion}";
}
