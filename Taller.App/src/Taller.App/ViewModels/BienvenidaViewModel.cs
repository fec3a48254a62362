/*
 * Edits the workshop's basic details on first start. The constructor copies the stored
 * configuration into the bound fields. Guardar validates those fields and writes them back through
 * ConfiguracionTallerService, while Omitir stores the configuration as it is. Both set Completado
 * for the view to react to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;

namespace Taller.App.ViewModels;

/// <summary>
/// Asistente del primer arranque: los datos básicos del taller. Guardar u omitir deja la
/// configuración guardada, así que no vuelve a salir.
/// </summary>
public partial class BienvenidaViewModel : ObservableObject
{
    private readonly ConfiguracionTallerService _service;

    [ObservableProperty] private string nombreTaller = string.Empty;
    [ObservableProperty] private string? nifCif;
    [ObservableProperty] private string? direccion;
    [ObservableProperty] private string? telefono;
    [ObservableProperty] private string? email;
    [ObservableProperty] private string mensaje = string.Empty;
    [ObservableProperty] private bool completado;

    public BienvenidaViewModel(ConfiguracionTallerService service)
    {
        _service = service;
        // Pre-fills the fields with what is already stored, so reopening the wizard shows earlier
        // values instead of blanks.
        var cfg = _service.Obtener();
        NombreTaller = cfg.NombreTaller;
        NifCif = cfg.NifCif;
        Direccion = cfg.Direccion;
        Telefono = cfg.Telefono;
        Email = cfg.Email;
    }

    [RelayCommand]
    private void Guardar()
    {
        if (string.IsNullOrWhiteSpace(NombreTaller))
        {
            Mensaje = "Escribe el nombre del taller (o pulsa «Ahora no»).";
            return;
        }
        // The NIF is optional: ValidadorNif only checks it when something other than blanks was
        // typed.
        if (!string.IsNullOrWhiteSpace(NifCif) && !Taller.Domain.ValidadorNif.EsValido(NifCif))
        {
            Mensaje = $"El NIF/CIF «{NifCif}» no es válido. Revísalo: va en todas tus facturas.";
            return;
        }

        // Starts from the stored configuration and changes only these five fields, so any other
        // settings it holds are written back unchanged.
        var cfg = _service.Obtener();
        cfg.NombreTaller = NombreTaller.Trim();
        cfg.NifCif = NifCif?.Trim();
        cfg.Direccion = Direccion;
        cfg.Telefono = Telefono;
        cfg.Email = Email;
        _service.Guardar(cfg);
        Completado = true;
    }

    [RelayCommand]
    private void Omitir()
    {
        // Writes the configuration back untouched; only the act of saving matters here.
        _service.Guardar(_service.Obtener());
        Completado = true;
    }
}
