using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

/// <summary>
/// Sesión de usuario: quién es, qué permisos tiene, y si su sesión ha
/// caducado por inactividad.
/// </summary>
public class SessionService
{
    public Usuario? UsuarioActual { get; private set; }
    public bool EsJefe => UsuarioActual?.Rol == RolUsuario.Jefe;
    public bool EsMecanico => UsuarioActual?.Rol == RolUsuario.Mecanico;
    public bool EsRecepcionista => UsuarioActual?.Rol == RolUsuario.Recepcionista;

    /// <summary>Comprueba un permiso concreto del usuario actual.</summary>
    public bool Puede(Permiso permiso)
        => UsuarioActual is not null && Permisos.Tiene(UsuarioActual, permiso);

    /// <summary>
    /// Resets the inactivity clock so a fresh login never starts out already expired.
    /// </summary>
    public void IniciarSesion(Usuario usuario) { UsuarioActual = usuario; UltimaActividad = DateTime.Now; }
    /// <summary>
    /// UltimaActividad is left as is. That is harmless, because SesionCaducada requires a user.
    /// </summary>
    public void CerrarSesion() => UsuarioActual = null;

    public int MinutosInactividad { get; set; } = 30;
    public DateTime UltimaActividad { get; private set; } = DateTime.Now;
    public void RegistrarActividad() => UltimaActividad = DateTime.Now;
    /// <summary>
    /// Zero or less disables expiry. With 30, the session expires once 30 minutes pass without a
    /// call to RegistrarActividad.
    /// </summary>
    public bool SesionCaducada => UsuarioActual != null && MinutosInactividad > 0 && (DateTime.Now - UltimaActividad).TotalMinutes >= MinutosInactividad;

    /// <summary>
    /// Recarga los permisos e identificación del usuario de sesión desde la base
    /// de datos. <see cref="UsuarioActual"/> es una foto tomada al iniciar sesión:
    /// sin esto, un cambio de permisos no se vería hasta que el usuario cerrara y
    /// volviera a entrar. Si el usuario ya no existe o se ha desactivado, cierra
    /// la sesión.
    /// </summary>
    public async Task RefrescarPermisosAsync(UsuarioRepository repo)
    {
        if (UsuarioActual is null) return;
        var u = await repo.ObtenerAsync(UsuarioActual.Id);
        if (u is null || !u.Activo) { CerrarSesion(); return; }
        UsuarioActual = u;
    }
}
