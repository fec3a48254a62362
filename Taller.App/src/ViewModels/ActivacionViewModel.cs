/*
 * Drives the licence activation screen: it checks the typed key and email, asks LicenciaService to
 * activate them, and exposes the resulting licence data as display strings. Progress and results
 * go through Cargando and Mensaje, which the view can bind. A second command restores the latest
 * cloud backup through BackupService after a Yes/No confirmation. A third opens the purchase URL.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;

namespace Taller.App.ViewModels;

public partial class ActivacionViewModel : ObservableObject
{
    private readonly LicenciaService _licencia;
    private readonly BackupService _backup;

    [ObservableProperty] private string clave = string.Empty;
    [ObservableProperty] private string email = string.Empty;
    [ObservableProperty] private bool cargando;
    [ObservableProperty] private string mensaje = string.Empty;
    [ObservableProperty] private bool activada;

    public LicenciaInfo Info => _licencia.Info;
    /// <summary>
    /// These properties are computed on every read from the service's Info and raise no change
    /// notification of their own, which is why ActivarAsync raises it by hand after success;
    /// missing values show as a dash.
    /// </summary>
    public string PlanActual => _licencia.Info.Plan ?? "–";
    public string Titular => _licencia.Info.NombreTitular ?? _licencia.Info.Email ?? "–";
    public string Expiracion => _licencia.Info.FechaExpiracion?.ToString("dd/MM/yyyy") ?? "–";
    public string Estado => _licencia.Info.Estado.ToString();
    /// <summary>
    /// True for Activa or EnGracia; any other state counts as not activated.
    /// </summary>
    public bool YaActivada => _licencia.Info.Estado is EstadoLicencia.Activa or EstadoLicencia.EnGracia;

    public ActivacionViewModel(LicenciaService licencia, BackupService backup)
    {
        _licencia = licencia;
        _backup = backup;
        // Seeds Activada once from the current licence state, so an already active install starts
        // out as activated.
        Activada = YaActivada;
    }

    [RelayCommand]
    private async Task ActivarAsync()
    {
        // Both fields must be non-blank; whitespace-only input stops here without calling the
        // service.
        if (string.IsNullOrWhiteSpace(Clave) || string.IsNullOrWhiteSpace(Email))
        {
            Mensaje = "Introduce la clave de licencia y tu email.";
            return;
        }

        Cargando = true;
        Mensaje = "Conectando con el servidor de licencias...";

        // The service returns a success flag plus a user-facing message, and the message is shown
        // as-is whether or not activation succeeded.
        var (ok, msg) = await _licencia.ActivarAsync(Clave, Email);
        Mensaje = msg;
        Activada = ok;
        Cargando = false;

        if (ok)
        {
            // Refreshes the computed licence properties; without this, bound views would keep
            // showing the values from before activation.
            OnPropertyChanged(nameof(PlanActual));
            OnPropertyChanged(nameof(Titular));
            OnPropertyChanged(nameof(Expiracion));
            OnPropertyChanged(nameof(Estado));
            OnPropertyChanged(nameof(YaActivada));
        }
    }

    [RelayCommand]
    private void AbrirPaginaCompra()
    {
        // UseShellExecute makes the OS open the URL with its default handler instead of trying to
        // run it as an executable.
        Process.Start(new ProcessStartInfo(_licencia.UrlCompra) { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task RecuperarBackupAsync()
    {
        var confirmar = MessageBox.Show(
            "Esto sustituye los datos de este equipo por tu última copia de seguridad en la nube. " +
            "Se guarda una copia de lo que hay ahora por si acaso, pero revísalo con cuidado.\n\n" +
            "¿Continuar?",
            "Recuperar backup", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Only an explicit Yes proceeds to the download.
        if (confirmar != MessageBoxResult.Yes) return;

        Cargando = true;
        Mensaje = "Descargando tu última copia de seguridad...";
        var (ok, msg) = await _backup.RestaurarUltimoBackupAsync();
        Mensaje = msg;
        Cargando = false;

        // On failure the message stays only in Mensaje; success also gets a modal dialog.
        if (ok) MessageBox.Show(msg, "Backup recuperado", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
