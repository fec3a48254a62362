namespace Taller.App.Services;

/// <summary>
/// Estado de la licencia de la suscripción del programa.
/// </summary>
public enum EstadoLicencia
{
    /// <summary>
    /// As the first member it is the default value (0).
    /// </summary>
    NoActivada,

    Activa,

    EnGracia,

    Caducada,

    Suspendida,

    EquipoNoAutorizado
}
