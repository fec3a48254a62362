namespace Taller.Domain;

public class AprobacionToken
{
    public int Id { get; set; }
    public int PresupuestoId { get; set; }
    public Presupuesto? Presupuesto { get; set; }

    /// <summary>
    /// Each new token gets a fresh GUID written as 32 hex characters with no dashes.
    /// </summary>
    public string Token { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Local clock time, not UTC. FechaExpiracion has no default, so whoever creates the token must
    /// set it.
    /// </summary>
    public DateTime FechaCreacion { get; set; } = DateTime.Now;
    public DateTime FechaExpiracion { get; set; }

    public EstadoAprobacion Estado { get; set; }
    // Fecha y la dirección IP en que el cliente respondió al presupuesto:
    // el clic en el enlace no es una firma electrónica, hay que
    // conservar lo que lo demuestra, que es el momento y el equipo.
    public DateTime? FechaRespuesta { get; set; }
    public string? IpRespuesta { get; set; }
}
