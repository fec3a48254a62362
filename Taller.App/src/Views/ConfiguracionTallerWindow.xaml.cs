/*
 * Settings window over ConfiguracionTallerViewModel in which four secrets sit in password boxes,
 * which do not bind: the boxes are filled from the view model once the window loads and copied
 * back by Guardar_Click.
 */
using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class ConfiguracionTallerWindow : Window
{
    public ConfiguracionTallerWindow()
    {
        InitializeComponent();

        DataContext = App.CrearParaPantalla<ConfiguracionTallerViewModel>();

        Loaded += (_, _) =>
        {
            if (DataContext is not ConfiguracionTallerViewModel vm) return;
            // A null stored secret shows as an empty box.
            PwdSmtp.Password = vm.SmtpPassword ?? string.Empty;
            PwdCertificado.Password = vm.VerifactuCertificadoPassword ?? string.Empty;
            PwdTwilio.Password = vm.TwilioAuthToken ?? string.Empty;
            PwdDgt.Password = vm.DgtApiKey ?? string.Empty;
        };
    }

    private void PwdCertificado_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Only the certificate password is pushed on every change; the other three reach the view
        // model only when Guardar_Click runs.
        if (DataContext is ConfiguracionTallerViewModel vm)
            vm.VerifactuCertificadoPassword = PwdCertificado.Password;
    }

    private void Guardar_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ConfiguracionTallerViewModel vm) return;
        vm.SmtpPassword = PwdSmtp.Password;
        vm.VerifactuCertificadoPassword = PwdCertificado.Password;
        vm.TwilioAuthToken = PwdTwilio.Password;
        vm.DgtApiKey = PwdDgt.Password;
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();
}
