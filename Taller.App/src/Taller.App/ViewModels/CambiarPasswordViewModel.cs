/*
 * Validates a password change entirely in the view model. It reads the three PasswordBox values
 * from the command parameter and checks their length and match locally. It then loads the user to
 * verify the current password and to reject reusing it. Only after all that does it ask
 * UsuarioRepository to store the new password, and it sets Cambiada on success.
 */
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.Data;

namespace Taller.App.ViewModels;

/// <summary>
/// Cambio de contraseña: el obligado del primer acceso y el voluntario del menú. Las cajas llegan
/// como parámetro: [nueva, repetida, actual].
/// </summary>
public partial class CambiarPasswordViewModel : ObservableObject
{
    private readonly UsuarioRepository _usuarioRepo;
    private readonly int _usuarioId;

    /// <summary>Si hay que escribir la contraseña actual para cambiarla.</summary>
    public bool ContraActualObligatoria { get; }
    public string? NombreUsuario { get; }

    [ObservableProperty] private string mensaje = string.Empty;
    [ObservableProperty] private bool cambiada;

    public CambiarPasswordViewModel(UsuarioRepository usuarioRepo, int usuarioId, bool contraActualObligatoria, string? nombreUsuario)
    {
        _usuarioRepo = usuarioRepo;
        _usuarioId = usuarioId;
        ContraActualObligatoria = contraActualObligatoria;
        NombreUsuario = nombreUsuario;
    }

    [RelayCommand]
    private async Task GuardarAsync(object?[]? cajas)
    {
        // A missing array, a short array or an element that is not a PasswordBox yields an empty
        // string. So a view that passes only two boxes behaves as if the current password were
        // left blank.
        string Texto(int i) => cajas is not null && cajas.Length > i && cajas[i] is PasswordBox p ? p.Password : string.Empty;
        var nueva = Texto(0);
        var repetida = Texto(1);
        var actual = Texto(2);

        // The cheap local checks run first, before any database read.
        if (nueva.Length < 6)
        {
            Mensaje = "La contraseña nueva debe tener al menos 6 caracteres.";
            return;
        }
        if (nueva != repetida)
        {
            Mensaje = "Las dos contraseñas nuevas no coinciden.";
            return;
        }

        var usuario = await _usuarioRepo.ObtenerAsync(_usuarioId);
        if (usuario is null)
        {
            Mensaje = "No se encuentra el usuario.";
            return;
        }
        // La actual se comprueba si es obligatoria o si se ha escrito.
        if ((ContraActualObligatoria || actual.Length > 0) && !UsuarioRepository.CoincideConPassword(actual, usuario.PasswordHash))
        {
            Mensaje = "La contraseña actual no es correcta.";
            return;
        }
        // The new password is compared against the stored hash. For example, typing the same
        // current password in all three boxes passes the previous check and stops here.
        if (UsuarioRepository.CoincideConPassword(nueva, usuario.PasswordHash))
        {
            Mensaje = "La contraseña nueva debe ser distinta de la actual.";
            return;
        }

        // Mensaje is cleared before Cambiada is set, so no earlier error text remains once the
        // change is reported.
        await _usuarioRepo.CambiarPasswordAsync(_usuarioId, nueva);
        Mensaje = string.Empty;
        Cambiada = true;
    }
}
