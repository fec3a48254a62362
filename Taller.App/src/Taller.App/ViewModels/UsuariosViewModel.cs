/*
 * Backs a user-administration screen. It loads every user, inactive ones included, plus recent
 * activity records into bindable collections, and copies the selected user into form fields. Its
 * commands create, edit, deactivate, toggle or re-role users. Each successful change is written
 * through the repository, sets a status message and then calls CargarAsync, which rebuilds both
 * lists rather than patching them. Id checks against the session's current user block
 * self-demotion and self-deactivation, and granting the Jefe role first needs a Yes in a modal
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

public partial class UsuariosViewModel : ObservableObject
{
    private readonly UsuarioRepository _repo;
    private readonly SessionService _session;
    private readonly ActividadService _actividad;

    public ObservableCollection<Usuario> Usuarios { get; } = new();
    public ObservableCollection<RegistroActividad> Actividad { get; } = new();
    /// <summary>
    /// Lists every RolUsuario value in declaration order, as choices for the form.
    /// </summary>
    public List<RolUsuario> Roles { get; } = Enum.GetValues<RolUsuario>().ToList();

    /// <summary>
    /// Setting this triggers OnUsuarioSeleccionadoChanged, which fills the form fields; setting it
    /// to null leaves them untouched.
    /// </summary>
    [ObservableProperty] private Usuario? usuarioSeleccionado;

    // Campos del formulario
    [ObservableProperty] private string nombreUsuarioFormulario = string.Empty;
    [ObservableProperty] private string nombreCompletoFormulario = string.Empty;
    [ObservableProperty] private RolUsuario rolFormulario = RolUsuario.Mecanico;
    [ObservableProperty] private string passwordFormulario = string.Empty;
    [ObservableProperty] private string mensaje = string.Empty;

    public UsuariosViewModel(UsuarioRepository repo, SessionService session, ActividadService actividad)
    {
        _repo = repo;
        _session = session;
        _actividad = actividad;
    }

    public async Task InicializarAsync() => await CargarAsync();

    /// <summary>
    /// Clears and refills both collections in full. Commands that need the selection afterwards
    /// re-find it by id rather than keeping the old reference.
    /// </summary>
    private async Task CargarAsync()
    {
        // También las inactivas, para poder volver a activarlas.
        var lista = await _repo.ListarAsync(incluirInactivos: true);
        Usuarios.Clear();
        foreach (var u in lista) Usuarios.Add(u);

        // Passing 200 caps how many activity records are requested.
        var recientes = await _actividad.ObtenerRecientesAsync(200);
        Actividad.Clear();
        foreach (var r in recientes) Actividad.Add(r);
    }

    [RelayCommand]
    private void NuevoUsuario()
    {
        // GuardarUsuarioAsync treats a null selection as "create". The change handler returns
        // early on null, so the fields must be reset explicitly here.
        UsuarioSeleccionado = null;
        NombreUsuarioFormulario = string.Empty;
        NombreCompletoFormulario = string.Empty;
        RolFormulario = RolUsuario.Mecanico;
        PasswordFormulario = string.Empty;
        Mensaje = string.Empty;
    }

    [RelayCommand]
    private async Task GuardarUsuarioAsync()
    {
        // This check runs before branching, so both create and edit need a non-blank user name.
        if (string.IsNullOrWhiteSpace(NombreUsuarioFormulario))
        {
            Mensaje = "El nombre de usuario es obligatorio.";
            return;
        }

        if (UsuarioSeleccionado == null)
        {
            // Nuevo usuario
            if (string.IsNullOrWhiteSpace(PasswordFormulario))
            {
                Mensaje = "Introduce una contraseña para el nuevo usuario.";
                return;
            }

            // New accounts start active and flagged to change their password. The password goes to
            // CrearAsync separately rather than on the entity.
            var nuevo = new Usuario
            {
                NombreUsuario = NombreUsuarioFormulario.Trim(),
                NombreCompleto = NombreCompletoFormulario.Trim(),
                Rol = RolFormulario,
                Activo = true,
                DebeCambiarPassword = true,
            };
            await _repo.CrearAsync(nuevo, PasswordFormulario);
            // Creation writes an activity entry; the edit branch below does not.
            await _actividad.RegistrarAsync("Creó usuario", $"{nuevo.NombreUsuario} ({nuevo.Rol})");
            Mensaje = "Usuario creado correctamente.";
        }
        else
        {
            // Editar existente
            if (RolFormulario != UsuarioSeleccionado.Rol)
            {
                if (UsuarioSeleccionado.Id == _session.UsuarioActual?.Id)
                {
                    Mensaje = "No puedes cambiar tu propio rol — pide a otro jefe que lo haga.";
                    return;
                }

                // Because of short-circuiting, the dialog appears only when promoting to Jefe. Any
                // answer but Yes returns before a field is changed.
                if (RolFormulario == RolUsuario.Jefe && System.Windows.MessageBox.Show(
                        $"¿Dar acceso de Jefe a '{UsuarioSeleccionado.NombreCompleto}'?\n\n" +
                        "El rol Jefe tiene acceso completo a toda la aplicación, incluyendo facturas, " +
                        "informes, configuración y gestión de usuarios.",
                        "Confirmar elevación de privilegios",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // These values go onto the selected instance itself, so the object shown in Usuarios
            // changes in memory before ActualizarAsync finishes.
            UsuarioSeleccionado.NombreUsuario = NombreUsuarioFormulario.Trim();
            UsuarioSeleccionado.NombreCompleto = NombreCompletoFormulario.Trim();
            UsuarioSeleccionado.Rol = RolFormulario;
            await _repo.ActualizarAsync(UsuarioSeleccionado);

            // Si se proporcionó nueva contraseña, la cambiamos
            if (!string.IsNullOrWhiteSpace(PasswordFormulario))
            {
                await _repo.CambiarPasswordAsync(UsuarioSeleccionado.Id, PasswordFormulario);
            }

            Mensaje = "Usuario actualizado correctamente.";
        }

        // Validation failures return early, so the reload only runs after a save.
        await CargarAsync();
    }

    [RelayCommand]
    private async Task EliminarUsuarioAsync()
    {
        if (UsuarioSeleccionado == null) return;
        if (UsuarioSeleccionado.Id == _session.UsuarioActual?.Id)
        {
            Mensaje = "No puedes eliminar tu propia cuenta.";
            return;
        }
        // Logged as "Desactivó usuario". NuevoUsuario then clears the selection and form before
        // the lists reload.
        await _repo.EliminarAsync(UsuarioSeleccionado.Id);
        await _actividad.RegistrarAsync("Desactivó usuario", UsuarioSeleccionado.NombreUsuario);
        Mensaje = "Usuario desactivado.";
        NuevoUsuario();
        await CargarAsync();
    }

    [RelayCommand]
    private async Task CambiarRolAsync(object? param)
    {
        // The parameter arrives untyped; null or any non-RolUsuario value is ignored without a
        // message.
        if (param is not RolUsuario nuevoRol) return;

        if (UsuarioSeleccionado == null)
        {
            Mensaje = "Selecciona primero un usuario.";
            return;
        }

        if (UsuarioSeleccionado.Id == _session.UsuarioActual?.Id)
        {
            Mensaje = "No puedes cambiar tu propio rol — pide a otro jefe que lo haga.";
            return;
        }

        // Confirmación si se concede acceso de Jefe (privilegio amplio)
        if (nuevoRol == RolUsuario.Jefe)
        {
            var resultado = System.Windows.MessageBox.Show(
                $"¿Dar acceso de Jefe a '{UsuarioSeleccionado.NombreCompleto}'?\n\n" +
                "El rol Jefe tiene acceso completo a toda la aplicación, incluyendo facturas, " +
                "informes, configuración y gestión de usuarios.",
                "Confirmar elevación de privilegios",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            if (resultado != System.Windows.MessageBoxResult.Yes) return;
        }

        UsuarioSeleccionado.Rol = nuevoRol;
        // Keeps the form's role in step with the value being saved.
        RolFormulario = nuevoRol;
        await _repo.ActualizarAsync(UsuarioSeleccionado);
        // The id is captured now because CargarAsync replaces the collection contents.
        var id = UsuarioSeleccionado.Id;
        Mensaje = $"Rol de '{UsuarioSeleccionado.NombreCompleto}' cambiado a {nuevoRol}.";
        await CargarAsync();

        // Restaurar selección en la lista para que el usuario vea el cambio aplicado
        UsuarioSeleccionado = Usuarios.FirstOrDefault(u => u.Id == id);
    }

    [RelayCommand]
    private async Task ToggleActivoAsync()
    {
        if (UsuarioSeleccionado == null) return;
        if (UsuarioSeleccionado.Id == _session.UsuarioActual?.Id)
        {
            Mensaje = "No puedes desactivar tu propia cuenta.";
            return;
        }
        // The flag is flipped before saving, and the message reads the new value. For example, an
        // active user becomes inactive and the message is "Usuario desactivado."
        UsuarioSeleccionado.Activo = !UsuarioSeleccionado.Activo;
        await _repo.ActualizarAsync(UsuarioSeleccionado);
        Mensaje = UsuarioSeleccionado.Activo ? "Usuario activado." : "Usuario desactivado.";
        await CargarAsync();
    }

    /// <summary>
    /// Generated hook that runs after UsuarioSeleccionado changes. Null returns early so clearing
    /// the selection never wipes the form, and the password is blanked so it is not applied to the
    /// newly selected user.
    /// </summary>
    partial void OnUsuarioSeleccionadoChanged(Usuario? value)
    {
        if (value == null) return;
        NombreUsuarioFormulario = value.NombreUsuario;
        NombreCompletoFormulario = value.NombreCompleto;
        RolFormulario = value.Rol;
        PasswordFormulario = string.Empty;
        Mensaje = string.Empty;
    }
}
