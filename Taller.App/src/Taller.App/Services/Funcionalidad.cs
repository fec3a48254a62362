namespace Taller.App.Services;

/// <summary>
/// Los nombres de las funcionalidades de la suscripción.
/// </summary>
public static class Funcionalidad
{
    /// <summary>
    /// Constant values are compiled into callers, so changing one needs those rebuilt.
    /// </summary>
    public const string Verifactu = "Verifactu";
    public const string Sepa = "Sepa";
    public const string WhatsApp = "WhatsApp";
}
