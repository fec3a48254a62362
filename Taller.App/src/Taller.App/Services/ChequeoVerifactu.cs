namespace Taller.App.Services;

/// <summary>
/// Resultado de un chequeo de configuración Verifactu.
/// </summary>
/// <param name="Nombre">Nombre del chequeo.</param>
/// <param name="Estado">"ok", "error" o "aviso".</param>
/// <param name="Detalle">Mensaje descriptivo.</param>
public record ChequeoVerifactu(string Nombre, string Estado, string Detalle)
{
    /// <summary>
    /// Matching is case-sensitive; "aviso", null or any unknown value gets the warning sign.
    /// </summary>
    public string Icono => Estado switch
    {
        "ok" => "✓",
        "error" => "✗",
        _ => "⚠"
    };

    /// <summary>
    /// Uses the same fallback as Icono, so colour and icon always agree.
    /// </summary>
    public string Color => Estado switch
    {
        "ok" => "#16A34A",
        "error" => "#C0392B",
        _ => "#E67E22"
    };
}
