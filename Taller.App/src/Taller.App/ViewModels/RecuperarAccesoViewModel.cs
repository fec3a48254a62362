using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;

namespace Taller.App.ViewModels;

// Lógica de MVVM (CommunityToolkit.Mvvm). Ventana de RECUPERACIÓN DE ACCESO.
//
// Permite restablecer una contraseña olvidada demostrando que se conoce la clave de la licencia activada
// en este equipo. Las cuentas con mando exigen además su PIN de recuperación, que comprueba el repositorio.
public partial class RecuperarAccesoViewModel : ObservableObject
{
    private readonly UsuarioRepository _usuarioRepo;
    private readonly LicenciaService _licencia;

    [ObservableProperty] private string claveLicencia = string.Empty;
    [ObservableProperty] private string nombreUsuario = string.Empty;
    [ObservableProperty] private string pin = string.Empty;
    [ObservableProperty] private string mensaje = string.Empty;
    [ObservableProperty] private bool recuperado;

    public RecuperarAccesoViewModel(UsuarioRepository usuarioRepo, LicenciaService licencia)
    {
        _usuarioRepo = usuarioRepo;
        _licencia = licencia;
    }

    [RelayCommand]
    private async Task RecuperarAsync(System.Windows.Controls.PasswordBox? passwordBox)
    {
        // A null PasswordBox becomes an empty string, which the length check further down rejects.
        var nueva = passwordBox?.Password ?? string.Empty;

        // 1) ¿Es el dueño de ESTA máquina? La clave introducida debe coincidir con la de la licencia
        //    activada AQUÍ.
        var esperada = _licencia.Info.Clave;
        // Without an activated license there is nothing to compare against, so recovery stops
        // before the user name is checked.
        if (string.IsNullOrWhiteSpace(esperada))
        {
            Mensaje = "No hay ninguna licencia activada en este equipo, así que no se puede verificar la " +
                      "identidad. Contacta con soporte.";
            return;
        }
        // The comparison trims both sides and ignores case, so pasting with stray spaces or
        // different case still matches.
        if (!string.Equals(ClaveLicencia.Trim(), esperada.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            Mensaje = "La clave de licencia no coincide con la de este equipo.";
            return;
        }
        if (string.IsNullOrWhiteSpace(NombreUsuario))
        {
            Mensaje = "Indica el nombre del usuario cuyo acceso quieres recuperar.";
            return;
        }
        // The length is checked here, before the repository is called; the value itself is not
        // trimmed.
        if (nueva.Length < 6)
        {
            Mensaje = "La contraseña nueva debe tener al menos 6 caracteres.";
            return;
        }

        // 2) El repositorio decide si la cuenta existe y si hace falta el PIN de recuperación.
        var resultado = await _usuarioRepo.ResetearPasswordAsync(NombreUsuario.Trim(), nueva, Pin.Trim());
        Mensaje = MensajeDe(resultado, NombreUsuario.Trim());
        if (resultado != ResultadoReset.Ok) return;

        // On success the message is cleared and Recuperado is raised.
        Mensaje = string.Empty;
        Recuperado = true;   // la vista cierra la ventana y devuelve el control a la pantalla de login.
    }

    /// <summary>Convierte el resultado en el texto que ve el operario.</summary>
    internal static string MensajeDe(ResultadoReset resultado, string usuario) => resultado switch
    {
        ResultadoReset.Ok                   => string.Empty,
        ResultadoReset.UsuarioNoEncontrado             => $"No existe un usuario activo llamado '{usuario}'.",
        ResultadoReset.PinIncorrecto        => "El PIN de recuperación no es correcto.",
        ResultadoReset.Bloqueado   => "Demasiados intentos seguidos: esta cuenta queda bloqueada unos " +
                                               "minutos. Espera y vuelve a intentarlo; el intento ha quedado " +
                                               "registrado.",
        ResultadoReset.NecesitaPin         => $"'{usuario}' es una cuenta con mando sobre el taller, así que la " +
                                               "clave de licencia no basta: hace falta su PIN de recuperación. Si " +
                                               "esa cuenta todavía no tiene PIN, solo puede desbloquearla soporte " +
                                               "hablando con el titular de la licencia.",
        _                                   => "No se pudo recuperar el acceso.",
    };
}
