using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;

namespace Taller.App.ViewModels;

// Ventana de INICIO DE SESIÓN. La contraseña llega en el PasswordBox (no admite binding).
public partial class LoginViewModel : ObservableObject
{
    private readonly UsuarioRepository _usuarioRepo;
    private readonly SessionService _session;

    [ObservableProperty] private string nombreUsuario = string.Empty;
    [ObservableProperty] private string mensaje = string.Empty;

    /// <summary>Acceso correcto: la ventana se cierra con DialogResult = true.</summary>
    public event EventHandler? LoginExitoso;

    public LoginViewModel(UsuarioRepository usuarioRepo, SessionService session)
    {
        _usuarioRepo = usuarioRepo;
        _session = session;
    }

    [RelayCommand]
    private async Task LoginAsync(System.Windows.Controls.PasswordBox? passwordBox)
    {
        var nombre = NombreUsuario.Trim();
        var password = passwordBox?.Password ?? string.Empty;
        // An empty name (after trimming) or an empty password is rejected before any lookup.
        if (nombre.Length == 0 || password.Length == 0)
        {
            Mensaje = "Escribe el usuario y la contraseña.";
            return;
        }

        var usuario = await _usuarioRepo.AutenticarAsync(nombre, password);
        if (usuario is null)
        {
            // El repositorio no dice por qué: si la cuenta está bloqueada se explica cuánto falta.
            var cuenta = (await _usuarioRepo.ListarAsync(incluirInactivos: false)).FirstOrDefault(u =>
                string.Equals(u.NombreUsuario, nombre, StringComparison.OrdinalIgnoreCase));
            // The lookup only covers active users and ignores case. An unknown or inactive name
            // gives 0 minutes and the same generic message as a wrong password.
            var minutos = cuenta is null ? 0 : UsuarioRepository.MinutosBloqueoRestantes(cuenta);
            Mensaje = minutos > 0
                ? $"Cuenta bloqueada por demasiados intentos fallidos. Vuelve a intentarlo en {minutos} min."
                : "Usuario o contraseña incorrectos.";
            return;
        }

        Mensaje = string.Empty;
        // The session starts before LoginExitoso is raised, so whatever handles the closing window
        // already has the user.
        _session.IniciarSesion(usuario);
        LoginExitoso?.Invoke(this, EventArgs.Empty);
    }
}
