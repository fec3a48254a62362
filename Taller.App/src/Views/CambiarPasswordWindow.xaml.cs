/*
 * Dialog for changing a password: Guardar_Click runs the view model's save command with the three
 * password boxes, then closes with DialogResult true only when the view model reports Cambiada.
 */
using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class CambiarPasswordWindow : Window
{
    private readonly CambiarPasswordViewModel _vm;

    public CambiarPasswordWindow(CambiarPasswordViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    // PasswordBox no soporta binding: se pasan al VM por parámetro de comando.
    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        await _vm.GuardarCommand.ExecuteAsync(new object?[] { Pwd1, Pwd2, PwdActual });
        if (_vm.Cambiada)
        {
            DialogResult = true;
            Close();
        }
    }
}
