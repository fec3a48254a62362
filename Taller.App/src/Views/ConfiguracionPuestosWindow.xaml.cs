/*
 * Dialog for choosing local or network mode, keeping two radio buttons in step with the view
 * model's EsModoRed and handing the password box text to it before testing or saving.
 */
using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class ConfiguracionPuestosWindow : Window
{
    private readonly ConfiguracionPuestosViewModel _vm;

    public ConfiguracionPuestosWindow(ConfiguracionPuestosViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        RbRed.IsChecked = vm.EsModoRed;
        RbLocal.IsChecked = !vm.EsModoRed;
    }

    private void ModoLocal_Checked(object sender, RoutedEventArgs e) =>
        _vm.EsModoRed = false;

    private void ModoRed_Checked(object sender, RoutedEventArgs e) =>
        _vm.EsModoRed = true;

    private async void Probar_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Ocupado) return;
        // PasswordBox does not bind, so its text is copied into the view model before each
        // command; clicks while Ocupado are ignored.
        _vm.Password = Pwd.Password;
        await _vm.ProbarCommand.ExecuteAsync(null);
    }

    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Ocupado) return;
        _vm.Password = Pwd.Password;
        await _vm.GuardarYPrepararCommand.ExecuteAsync(null);
    }
}
