namespace Taller.Domain;

/// <summary>
/// Una línea del registro de actividad del taller: quién ha tocado algo, cuándo y qué.
/// </summary>
public class RegistroActividad
{
    public int Id { get; set; }
    /// <summary>
    /// Local time by default.
    /// </summary>
    public DateTime Fecha { get; set; } = DateTime.Now;

    /// <summary>Nombre de quien ha hecho la operación.</summary>
    public string Usuario { get; set; } = "";

    /// <summary>
    /// Siempre «alta», «modificacion» o «baja», en minúsculas y sin acentos, para que filtrar por
    /// una no dependa de cómo se escriba.
    /// </summary>
    public string Accion { get; set; } = "";

    /// <summary>
    /// Free text. Filters rely on Accion, which has a fixed set of values.
    /// </summary>
    public string? Detalle { get; set; }

    public override string ToString() => $"{Fecha:dd/MM/yyyy HH:mm} · {Usuario} · {Accion}";
}
