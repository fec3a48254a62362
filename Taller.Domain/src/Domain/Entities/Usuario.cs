namespace Taller.Domain;

public class Usuario : ITieneVersion
{
    public int Id { get; set; }
    public string NombreUsuario { get; set; } = string.Empty;

    // Se guarda el hash, no la contraseña en plano.
    public string PasswordHash { get; set; } = string.Empty;

    public string NombreCompleto { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to Mecanico, the narrowest named role. The role only applies while Permisos is null
    /// or blank; "-" or any list overrides it.
    /// </summary>
    public RolUsuario Rol { get; set; } = RolUsuario.Mecanico;

    /// <summary>
    /// Conjunto de lo que esta cuenta puede hacer, separado por comas; <c>null</c> deja que mande el
    /// <see cref="Rol"/>.
    /// </summary>
    public string? Permisos { get; set; }

    public bool Activo { get; set; } = true;

    /// <summary>Operario de la plantilla vinculado, o <c>null</c> si no tiene.</summary>
    public int? OperarioId { get; set; }
    public Operario? Operario { get; set; }

    public int Version { get; set; } // etag optimista

    /// <summary>Intentos fallidos de inicio de sesión.</summary>
    public int IntentosFallidos { get; set; }

    /// <summary>
    /// Fecha límite del bloqueo temporal por intentos fallidos.
    /// </summary>
    public DateTime? BloqueadoHasta { get; set; }

    /// <summary>
    /// Hash del PIN de recuperación, mismo patrón que <see cref="PasswordHash"/>.
    /// </summary>
    public string? PinRecuperacionHash { get; set; }

    /// <summary>Obliga a cambiar la contraseña en el siguiente inicio de sesión (p.ej. tras crear la cuenta por primera vez).</summary>
    public bool DebeCambiarPassword { get; set; }
}
