/*
 * Login dialog bound to a LoginViewModel. It closes with a true DialogResult when the view model
 * raises LoginExitoso, and pressing Enter in an input runs the login command.
 */
using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class LoginWindow : Window
{
    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // A true DialogResult tells the caller of ShowDialog that the login succeeded.
        viewModel.LoginExitoso += (_, _) => { DialogResult = true; Close(); };
        Loaded += (_, _) => TxtUsuario.Focus();
    }

    private void Recuperar_Click(object sender, RoutedEventArgs e)
    {
        new RecuperarAccesoWindow(App.CrearParaPantalla<RecuperarAccesoViewModel>()) { Owner = this }.ShowDialog();
    }

    // Enter en los campos dispara el acceso.
    private void Input_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The PasswordBox itself is passed as the command parameter, so the view model reads the
        // password from that control.
        if (e.Key == System.Windows.Input.Key.Enter && DataContext is LoginViewModel vm)
            vm.LoginCommand.Execute(PwdPassword);
    }

    private void Entrar_Click(object sender, RoutedEventArgs e) { }
}
