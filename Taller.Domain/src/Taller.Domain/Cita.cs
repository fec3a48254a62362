/*
 * An appointment starting at FechaHoraInicio and lasting DuracionMinutos, optionally tied to a
 * client, vehicle and operario; online requests carry the requester's own details instead.
 */
namespace Taller.Domain;

public class Cita : ITieneVersion
{
    public int Id { get; set; }
    public int Version { get; set; }

    public int? ClienteId { get; set; }
    public Cliente? Cliente { get; set; }

    public int? VehiculoId { get; set; }
    public Vehiculo? Vehiculo { get; set; }

    public int? OperarioId { get; set; }
    public Operario? Operario { get; set; }

    public DateTime FechaHoraInicio { get; set; }
    /// <summary>
    /// New appointments last 60 minutes unless the caller sets another duration.
    /// </summary>
    public int DuracionMinutos { get; set; } = 60;
    public EstadoCita Estado { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public string? Observaciones { get; set; }

    // Una cita pedida por internet guarda los datos del solicitante tal
    // como llegaron, aunque no haya cliente ni vehículo dados de alta.
    public bool EsSolicitudOnline { get; set; }
    public string? SolicitanteNombre { get; set; }
    public string? SolicitanteTelefono { get; set; }
    public string? SolicitanteEmail { get; set; }
    public string? SolicitanteMatricula { get; set; }
    public string? SolicitanteMarcaModelo { get; set; }

    public int? SolicitudOnlineId { get; set; }

    /// <summary>
    /// The label uses the linked client's name, falls back to the requester's name, then to "sin
    /// cliente".
    /// </summary>
    public override string ToString() =>
        $"{FechaHoraInicio:dd/MM/yyyy HH:mm} · {Cliente?.Nombre ?? SolicitanteNombre ?? "sin cliente"} · {Descripcion}";
}
