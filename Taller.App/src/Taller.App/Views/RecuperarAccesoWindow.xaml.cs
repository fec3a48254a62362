/*
 * Dialog that resets the password: the click copies the PIN into the view model, runs the recovery
 * command and, on success, confirms and closes with DialogResult true.
 */
using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

/// <summary>Restablece la contraseña con el PIN de emergencia.</summary>
public partial class RecuperarAccesoWindow : Window
{
    private readonly RecuperarAccesoViewModel _vm;

    public RecuperarAccesoWindow(RecuperarAccesoViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private async void Recuperar_Click(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password does not support data binding, so it is copied by hand before the
        // command runs.
        _vm.Pin = PwdPin.Password;
        await _vm.RecuperarCommand.ExecuteAsync(Pwd);
        // If Recuperado stays false, the window stays open so the user can try again.
        if (_vm.Recuperado)
        {
            MessageBox.Show("Contraseña restablecida. Ya puedes iniciar sesión con la nueva.",
                "Acceso recuperado", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
    }
}
