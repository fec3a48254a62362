/*
 * Shows one vehicle's card and manages its maintenance history. CargarAsync queues
 * InicializarAsync through CargaDatos and sends any failure text to Mensaje. InicializarAsync
 * loads the vehicle, its work orders and the total billed, then fills both lists from two
 * repositories. The form properties feed GuardarMantenimientoAsync, which saves a record, clears
 * the form and reloads the list. Deleting checks the session permission, asks for confirmation,
 * deletes, optionally logs the action and reloads, so both commands need Vehiculo to be loaded
 * first.
 */
using System;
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

/// <summary>
/// Vista 360º del vehículo: datos, historial de visitas propio y registros de
/// mantenimiento con su orden de trabajo justificante. Incluye alta y baja del
/// historial de mantenimiento.
/// </summary>
public partial class HistorialVehiculoViewModel : ObservableObject
{
    private readonly VehiculoRepository _vehiculoRepo;
    private readonly MantenimientoRepository _mantenimientoRepo;
    private readonly SessionService _session;
    /// <summary>
    /// Optional; when null, deletions are simply not logged.
    /// </summary>
    private readonly ActividadService? _actividad;

    [ObservableProperty] private Vehiculo? vehiculo;
    [ObservableProperty] private decimal totalFacturado;
    [ObservableProperty] private bool garantiaVencida;
    [ObservableProperty] private string? mensaje;

    // Formulario de un registro de mantenimiento nuevo
    [ObservableProperty] private TipoMantenimiento tipoMantenimientoForm;
    /// <summary>
    /// Starts at today and is set back to today after each save.
    /// </summary>
    [ObservableProperty] private DateTime fechaMantenimientoForm = DateTime.Today;
    [ObservableProperty] private int? kmMantenimientoForm;
    [ObservableProperty] private int? proximaRevisionKmForm;
    [ObservableProperty] private string? descripcionMantenimientoForm;
    /// <summary>
    /// Work order that backs the record; only its Id is stored, and null means none.
    /// </summary>
    [ObservableProperty] private OrdenTrabajo? ordenMantenimientoForm;

    /// <summary>
    /// Every value of the enum, for the type selector.
    /// </summary>
    public System.Array TiposMantenimiento { get; } = Enum.GetValues(typeof(TipoMantenimiento));

    public ObservableCollection<OrdenTrabajo> Historial { get; } = new();
    public ObservableCollection<RegistroMantenimiento> RegistrosMantenimiento { get; } = new();

    public HistorialVehiculoViewModel(VehiculoRepository vehiculoRepo,
                                      MantenimientoRepository mantenimientoRepo,
                                      SessionService session,
                                      ActividadService? actividad = null)
    {
        _vehiculoRepo = vehiculoRepo;
        _mantenimientoRepo = mantenimientoRepo;
        _session = session;
        _actividad = actividad;
    }

    // La carga se encola: si se abre otra ficha mientras carga la anterior,
    // no se pisan sus datos.
    public Task CargarAsync(int vehiculoId)
        => CargaDatos.EnColaAsync(() => InicializarAsync(vehiculoId),
            fallo => Mensaje = fallo);

    public async Task InicializarAsync(int vehiculoId)
    {
        // One call returns the vehicle and its billed total; a null vehicle means it was not
        // found.
        var (v, total) = await _vehiculoRepo.ObtenerConHistorialAsync(vehiculoId);
        if (v is null)
        {
            Mensaje = "No se encuentra este vehículo: puede que otro puesto lo haya eliminado.";
            // Returning here leaves the earlier vehicle, lists and totals as they were.
            return;
        }
        Vehiculo = v;
        TotalFacturado = total;
        // Expired only when the date is strictly before today: a warranty ending today is still
        // valid, and no date counts as not expired.
        GarantiaVencida = v.GarantiaHasta.HasValue && v.GarantiaHasta.Value < DateTime.Today;
        // Shows a dash when there is no warranty date.
        GarantiaTexto = v.GarantiaHasta?.ToString("dd/MM/yyyy") ?? "—";

        Historial.Clear();
        // Newest orders first, sorted by creation date.
        foreach (var ot in v.OrdenesTrabajo.OrderByDescending(o => o.FechaCreacion))
            Historial.Add(ot);

        await CargarMantenimientoAsync();
    }

    [ObservableProperty] private string garantiaTexto = string.Empty;

    private async Task CargarMantenimientoAsync()
    {
        if (Vehiculo is null) return;
        // The list is reloaded from the repository, so it shows what was actually stored.
        var registros = await _mantenimientoRepo.ObtenerPorVehiculoAsync(Vehiculo.Id);
        RegistrosMantenimiento.Clear();
        foreach (var r in registros) RegistrosMantenimiento.Add(r);
    }

    [RelayCommand]
    private async Task GuardarMantenimientoAsync()
    {
        // Without a loaded vehicle, the command does nothing.
        if (Vehiculo is null) return;
        var registro = new RegistroMantenimiento
        {
            VehiculoId = Vehiculo.Id,
            Tipo = TipoMantenimientoForm,
            Fecha = FechaMantenimientoForm,
            KmVehiculo = KmMantenimientoForm,
            ProximaRevisionKm = ProximaRevisionKmForm,
            OrdenTrabajoId = OrdenMantenimientoForm?.Id,
            Descripcion = DescripcionMantenimientoForm,
        };
        await _mantenimientoRepo.CrearAsync(registro);
        Mensaje = "Registro de mantenimiento guardado.";

        // Limpiar el formulario para el siguiente registro
        DescripcionMantenimientoForm = null;
        KmMantenimientoForm = null;
        ProximaRevisionKmForm = null;
        OrdenMantenimientoForm = null;
        FechaMantenimientoForm = DateTime.Today;

        await CargarMantenimientoAsync();
    }

    /// <summary>
    /// Read from the session each time it is accessed.
    /// </summary>
    public bool PuedeEliminar => _session.Puede(Permiso.EliminarDatos);

    [RelayCommand]
    private async Task EliminarMantenimientoAsync(object? param)
    {
        // The permission is checked before the parameter, so a user without the right gets the
        // message even when no record is passed.
        if (!PuedeEliminar)
        {
            Mensaje = "No tienes permiso para borrar el historial de mantenimiento.";
            return;
        }
        // Anything other than a maintenance record is ignored without a message.
        if (param is not RegistroMantenimiento r) return;
        // The default button is No, so only an explicit Yes goes on to delete.
        if (MessageBox.Show($"¿Borrar el mantenimiento del {r.Fecha:dd/MM/yyyy} ({r.Descripcion})? " +
                "Este historial justifica garantías y reclamaciones, y no se puede recuperar.",
                "Borrar mantenimiento", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            != MessageBoxResult.Yes)
            return;

        await _mantenimientoRepo.EliminarAsync(r.Id);
        // Logged only after the delete succeeds; if Vehiculo is null, the plate part of the text
        // is left empty.
        if (_actividad is not null)
            await _actividad.RegistrarAsync("Eliminó registro de mantenimiento",
                $"{Vehiculo?.Matricula} · {r.Fecha:dd/MM/yyyy} · {r.Descripcion}");
        Mensaje = "Registro de mantenimiento borrado.";
        await CargarMantenimientoAsync();
    }
}
