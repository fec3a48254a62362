/*
 * Dialog for setting a recovery PIN. The save button copies both PasswordBox values into the view
 * model and runs its save command. The window closes with success once the view model reports
 * Guardado as true.
 */
using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class PinRecuperacionWindow : Window
{
    private readonly PinRecuperacionViewModel _vm;

    public PinRecuperacionWindow(PinRecuperacionViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Only a change to Guardado that leaves it true closes the dialog, so a failed save keeps
        // the window open.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PinRecuperacionViewModel.Guardado) && _vm.Guardado)
            {
                DialogResult = true;
                Close();
            }
        };
    }

    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        // The PasswordBox values are copied by hand just before the command runs, so the view
        // model checks the current input.
        _vm.Pin = PwdPin.Password;
        _vm.PinRepetido = PwdPinRepetido.Password;
        await _vm.GuardarCommand.ExecuteAsync(null);
    }
}
