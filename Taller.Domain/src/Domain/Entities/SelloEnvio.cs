namespace Taller.Domain;

/// <summary>
/// La huella de un envío a la AEAT, con su fecha.
/// </summary>
public class SelloEnvio
{
    public int Id { get; set; }
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Holds the hash. Fecha has no default and must be set by the caller.
    /// </summary>
    public string Clave { get; set; } = string.Empty;
}
