/*
 * Lists recent work orders, budgets and invoices, plus the vehicles, so the user can pick one and
 * turn it into a PDF. InicializarAsync is queued from the constructor through CargaDatos and fills
 * the four collections. Each Generar command checks its own selection, asks the matching
 * repository for the file, reports the returned path in Mensaje and opens it with AbrirArchivo.
 * Workshop details are rebuilt from configuration every time a PDF is generated.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

public partial class DocumentosViewModel : ObservableObject
{
    private readonly OrdenTrabajoRepository     _otRepo;
    private readonly PresupuestoRepository      _presupuestoRepo;
    private readonly FacturaRepository          _facturaRepo;
    private readonly VehiculoRepository         _vehiculoRepo;
    private readonly ConfiguracionTallerService _configService;

    [ObservableProperty] private OrdenTrabajo  ordenSeleccionada;
    [ObservableProperty] private Presupuesto   presupuestoSeleccionado;
    [ObservableProperty] private Factura       facturaSeleccionada;
    [ObservableProperty] private Vehiculo      vehiculoSeleccionado;
    [ObservableProperty] private string        mensaje;

    /// <summary>Límite de cada una de las listas de documentos: los más recientes.</summary>
    private const int RecientesPorTipo = 100;

    /// <summary>Aviso para el usuario sobre lo que se lista, no sobre un fallo.</summary>
    [ObservableProperty] private string avisoLista;

    public ObservableCollection<OrdenTrabajo>  Ordenes      { get; } = new();
    public ObservableCollection<Presupuesto>   Presupuestos { get; } = new();
    public ObservableCollection<Factura>       Facturas     { get; } = new();
    public ObservableCollection<Vehiculo>      Vehiculos    { get; } = new();

    public DocumentosViewModel(
        OrdenTrabajoRepository otRepo,
        PresupuestoRepository presupuestoRepo,
        FacturaRepository facturaRepo,
        VehiculoRepository vehiculoRepo,
        ConfiguracionTallerService configService)
    {
        _otRepo          = otRepo;
        _presupuestoRepo = presupuestoRepo;
        _facturaRepo     = facturaRepo;
        _vehiculoRepo    = vehiculoRepo;
        _configService   = configService;

        CargaDatos.EnColaAsync(InicializarAsync, fallo => Mensaje = fallo);
    }

    /// <summary>
    /// Copies the current configuration into a fresh DatosTaller on each call, so edits to the
    /// workshop settings show up in the next PDF without reloading this screen; the logo comes from
    /// LogoPathODefecto.
    /// </summary>
    private DatosTaller ObtenerDatosTaller()
    {
        var cfg = _configService.Obtener();
        return new DatosTaller
        {
            Nombre = cfg.NombreTaller,
            NifCif = cfg.NifCif,
            Direccion = cfg.Direccion,
            Telefono = cfg.Telefono,
            Email = cfg.Email,
            LogoPath = cfg.LogoPathODefecto
        };
    }

    private async Task InicializarAsync()
    {
        // Each search passes null for the leading arguments and RecientesPorTipo as the last one,
        // which per that constant's summary keeps each list to the 100 most recent.
        var ots = await _otRepo.BuscarAsync(null, null, null, RecientesPorTipo);
        // Clearing after the await keeps the previous contents visible until the new results have
        // arrived.
        Ordenes.Clear();
        foreach (var x in ots) Ordenes.Add(x);

        var ps = await _presupuestoRepo.BuscarAsync(null, null, RecientesPorTipo);
        Presupuestos.Clear();
        foreach (var x in ps) Presupuestos.Add(x);

        var fs = await _facturaRepo.BuscarAsync(null, null, RecientesPorTipo);
        Facturas.Clear();
        foreach (var x in fs) Facturas.Add(x);

        // Unlike the three searches above, the vehicle list is requested with no count argument.
        var vs = await _vehiculoRepo.ListarAsync();
        Vehiculos.Clear();
        foreach (var x in vs) Vehiculos.Add(x);

        AvisoLista = $"Se listan los {RecientesPorTipo} documentos más recientes de cada tipo. " +
                     "Para uno más antiguo, genera el PDF desde su propia pantalla.";
    }

    /// <summary>Abre el PDF generado con lo que tenga asociado Windows para ese formato.</summary>
    private void AbrirArchivo(string ruta)
    {
        try
        {
            // UseShellExecute set to true makes Windows open the path with its associated program;
            // without it the PDF path would be started as if it were an executable.
            Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            // Appending rather than assigning keeps the success message set just before the call,
            // so the user still learns where the file was written.
            Mensaje += " (No se ha podido abrir el visor de PDF; el fichero está en " + ruta + ".)";
        }
    }

    [RelayCommand]
    private async Task GenerarOTAsync()
    {
        // Without a selection the command only sets a prompt and returns, so nothing is generated.
        if (OrdenSeleccionada == null) { Mensaje = "Selecciona una orden de trabajo."; return; }
        // Only InvalidOperationException and IOException are caught and turned into a message; any
        // other exception leaves the command unhandled. The same filter is repeated in the three
        // commands below.
        try
        {
            var ruta = await _otRepo.GenerarPdfAsync(OrdenSeleccionada.Id, ObtenerDatosTaller());
            Mensaje = $"PDF de OT generado en {ruta}.";
            AbrirArchivo(ruta);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            Mensaje = "No se ha podido generar el PDF: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task GenerarPresupuestoAsync()
    {
        if (PresupuestoSeleccionado == null) { Mensaje = "Selecciona un presupuesto."; return; }
        try
        {
            var ruta = await _presupuestoRepo.GenerarPdfAsync(PresupuestoSeleccionado.Id, ObtenerDatosTaller());
            Mensaje = $"PDF de presupuesto generado en {ruta}.";
            AbrirArchivo(ruta);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            Mensaje = "No se ha podido generar el PDF: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task GenerarAlbaranAsync()
    {
        if (FacturaSeleccionada == null) { Mensaje = "Selecciona una factura."; return; }
        try
        {
            // The albarán is built from the selected invoice's Id, through the invoice repository.
            var ruta = await _facturaRepo.GenerarAlbaranPdfAsync(FacturaSeleccionada.Id, ObtenerDatosTaller());
            Mensaje = $"Albarán generado en {ruta}.";
            AbrirArchivo(ruta);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            Mensaje = "No se ha podido generar el albarán: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task GenerarEtiquetaAsync()
    {
        if (VehiculoSeleccionado == null) { Mensaje = "Selecciona un vehículo."; return; }
        try
        {
            // Only the vehicle's Id goes to the repository; no workshop data is passed for the
            // label.
            var ruta = await _vehiculoRepo.GenerarEtiquetaPdfAsync(VehiculoSeleccionado.Id);
            Mensaje = $"Etiqueta generada en {ruta}.";
            AbrirArchivo(ruta);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            Mensaje = "No se ha podido generar la etiqueta: " + ex.Message;
        }
    }
}
