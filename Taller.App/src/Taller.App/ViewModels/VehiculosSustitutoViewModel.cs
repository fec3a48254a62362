/*
 * Loads the replacement-vehicle fleet, the vehicles available to lend, active and closed loans,
 * and clients into observable collections for the view to bind to. Each command runs its work
 * through CargaDatos.EnColaAsync, and any failure text lands in Mensaje. Once a repository call
 * has been made, every command reloads all lists, whether the call succeeded or was rejected.
 * Selecting a vehicle copies it into the form fields and records its Version, and saving an edit
 * sends that version so a change made meanwhile by another station is detected. Choosing a client
 * for a loan reloads that client's open work orders.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// Parque de vehículos de sustitución y su préstamo.
/// El registro guarda los kilómetros y el estado de salida y de retorno de cada préstamo.
/// </summary>
public partial class VehiculosSustitutoViewModel : ObservableObject
{
    private readonly VehiculoSustitutoRepository _repo;
    private readonly ClienteRepository _clienteRepo;
    /// <summary>
    /// Optional: when it is null, changing the loan client leaves OrdenesDelCliente empty.
    /// </summary>
    private readonly OrdenTrabajoRepository? _otRepo;
    private readonly SessionService _session;
    /// <summary>
    /// Optional: when it is null, deletions are not written to the activity log.
    /// </summary>
    private readonly ActividadService? _actividad;

    public VehiculosSustitutoViewModel(
        VehiculoSustitutoRepository repo, ClienteRepository clienteRepo, SessionService session,
        ActividadService? actividad = null, OrdenTrabajoRepository? otRepo = null)
    {
        _repo = repo;
        _clienteRepo = clienteRepo;
        _otRepo = otRepo;
        _session = session;
        _actividad = actividad;
        // Queues the first load instead of awaiting it in the constructor, so a failed load shows
        // up in Mensaje rather than throwing.
        CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    }

    public bool PuedeEliminar => _session.Puede(Permiso.EliminarDatos);
    /// <summary>
    /// Falls back to the operating-system user name when no session user is set, so loans and
    /// returns always record someone.
    /// </summary>
    private string UsuarioSesion => _session.UsuarioActual?.NombreUsuario ?? Environment.UserName;

    public ObservableCollection<VehiculoSustituto> Vehiculos { get; } = [];
    public ObservableCollection<VehiculoSustituto> VehiculosDisponibles { get; } = [];
    public ObservableCollection<PrestamoVehiculo> PrestamosActivos { get; } = [];
    public ObservableCollection<PrestamoVehiculo> PrestamosCerrados { get; } = [];
    public ObservableCollection<Cliente> Clientes { get; } = [];
    public ObservableCollection<OrdenTrabajo> OrdenesDelCliente { get; } = [];

    [RelayCommand]
    private Task Actualizar() => CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);

    /// <summary>
    /// Each collection is cleared and refilled from its own query, one after another, so the lists
    /// are not one consistent snapshot. Closed loans are capped at 200 and clients at 300, with a
    /// null search filter.
    /// </summary>
    private async Task CargarAsync()
    {
        var vehiculos = await _repo.ListarAsync();
        Vehiculos.Clear();
        foreach (var v in vehiculos) Vehiculos.Add(v);

        var disponibles = await _repo.ListarDisponiblesAsync();
        VehiculosDisponibles.Clear();
        foreach (var v in disponibles) VehiculosDisponibles.Add(v);

        var activos = await _repo.ListarPrestamosActivosAsync();
        PrestamosActivos.Clear();
        foreach (var p in activos) PrestamosActivos.Add(p);

        // Counted from the same active list just loaded, so the badge matches PrestamosActivos.
        PrestamosRetrasados = activos.Count(p => p.EstaRetrasado);

        var cerrados = await _repo.ListarPrestamosCerradosAsync(200);
        PrestamosCerrados.Clear();
        foreach (var p in cerrados) PrestamosCerrados.Add(p);

        var clientes = await _clienteRepo.BuscarAsync(null, 300);
        Clientes.Clear();
        foreach (var c in clientes) Clientes.Add(c);
    }

    [RelayCommand]
    private void NuevoVehiculo()
    {
        // Setting null runs OnVehiculoSeleccionadoChanged, but the generated setter raises no
        // change when the value is already null. The explicit LimpiarForm below still clears the
        // form in that case.
        VehiculoSeleccionado = null;
        LimpiarForm();
    }

    private void LimpiarForm()
    {
        VehiculoId = 0;
        MatriculaForm = string.Empty;
        MarcaForm = string.Empty;
        ModeloForm = string.Empty;
        KmForm = 0;
        ObservacionesForm = null;
        SeguroForm = null;
        VencimientoSeguroForm = null;
        // Version 0 goes with VehiculoId 0, which GuardarVehiculoAsync treats as a new vehicle.
        _versionCargada = 0;
    }

    [RelayCommand]
    private Task GuardarVehiculo() => CargaDatos.EnColaAsync(GuardarVehiculoAsync, fallo => Mensaje = fallo);

    private async Task GuardarVehiculoAsync()
    {
        if (string.IsNullOrWhiteSpace(MatriculaForm))
        {
            Mensaje = "La matrícula es obligatoria.";
            return;
        }

        // The plate is normalized before the duplicate check, so the comparison and the stored
        // value use the same form.
        var matricula = Matriculas.Normalizar(MatriculaForm);
        // When editing, the vehicle's own id is passed so it does not count as its own duplicate.
        // A new vehicle passes null.
        if (await _repo.ExisteMatriculaAsync(matricula, VehiculoId != 0 ? VehiculoId : null))
        {
            Mensaje = $"Ya hay un vehículo de sustitución con la matrícula {matricula}.";
            return;
        }

        var v = new VehiculoSustituto
        {
            Id = VehiculoId,
            Matricula = matricula,
            Marca = MarcaForm,
            Modelo = ModeloForm,
            Km = KmForm,
            Observaciones = ObservacionesForm,
            Seguro = SeguroForm,
            VencimientoSeguro = VencimientoSeguroForm
        };

        // Id 0 creates a vehicle. Any other id updates it, guarded by _versionCargada, and a false
        // result means the stored version no longer matches.
        if (VehiculoId == 0)
        {
            await _repo.CrearAsync(v);
            Mensaje = "Vehículo creado.";
        }
        else if (await _repo.ActualizarAsync(v, _versionCargada))
        {
            Mensaje = "Vehículo actualizado.";
        }
        else
        {
            Mensaje = "Otro puesto ha cambiado este vehículo mientras lo editabas. Se han recargado los datos: revisa y vuelve a guardar.";
        }
        // Reloads in all three cases. _versionCargada changes only when a vehicle is selected or
        // the form is cleared, so picking up the other station's version requires reselecting the
        // vehicle.
        await CargarAsync();
    }

    [RelayCommand]
    private Task EliminarVehiculo() => CargaDatos.EnColaAsync(EliminarVehiculoAsync, fallo => Mensaje = fallo);

    private async Task EliminarVehiculoAsync()
    {
        // An unsaved form has nothing to delete.
        if (VehiculoId == 0) return;
        if (!PuedeEliminar)
        {
            Mensaje = "No tienes permiso para eliminar vehículos de sustitución.";
            return;
        }
        if (MessageBox.Show("¿Eliminar este vehículo de sustitución?", "Confirmar",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The plate is read before deleting because VehiculoId is reset afterwards by
        // NuevoVehiculo.
        var matricula = MatriculaForm; // el id se pierde al eliminar: la auditoría lo necesita
        // Si tiene préstamos la base lo impide y no queda en ningún estado raro: el repo lo avisa.
        try { await _repo.EliminarAsync(VehiculoId); }
        catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
        {
            // The concurrency catch must come before the general one, because
            // DbUpdateConcurrencyException derives from DbUpdateException and would otherwise be
            // swallowed there.
            Mensaje = "Otro puesto acaba de modificar este vehículo. No se ha borrado nada: refresca la lista y comprueba antes de repetir.";
            return;
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            Mensaje = "No se puede eliminar: este vehículo tiene préstamos registrados. Su historial justifica kilómetros y daños, así que se conserva.";
            return;
        }
        // The audit entry is written only after the delete has succeeded.
        if (_actividad is not null)
            await _actividad.RegistrarAsync("Eliminó vehículo de sustitución", matricula, null);
        Mensaje = "Vehículo eliminado.";
        // Clears the selection and form before reloading, so no deleted vehicle stays loaded in
        // the form.
        NuevoVehiculo();
        await CargarAsync();
    }

    [RelayCommand]
    private Task RegistrarPrestamo() => CargaDatos.EnColaAsync(RegistrarPrestamoAsync, fallo => Mensaje = fallo);

    private async Task RegistrarPrestamoAsync()
    {
        if (VehiculoPrestar is null || ClientePrestar is null)
        {
            Mensaje = "Selecciona vehículo y cliente para el préstamo.";
            return;
        }

        // PrestadoPor always comes from the session user and is not editable. The work order is
        // optional and stays null when none is chosen.
        var prestamo = new PrestamoVehiculo
        {
            VehiculoSustitutoId = VehiculoPrestar.Id,
            ClienteId = ClientePrestar.Id,
            FechaSalida = FechaSalidaForm,
            FechaRetornoPrevista = FechaRetornoPrevistaForm,
            KmSalida = KmSalidaForm,
            PrestadoPor = UsuarioSesion,
            EstadoSalida = EstadoSalidaForm,
            OrdenTrabajoId = OrdenPrestamoForm?.Id
        };

        // Un seguro caducado no impide prestarlo -a veces es lo único que hay-, pero hay que
        // dejarlo constancia: si pasa algo con el coche, responde el taller.
        if (VehiculoPrestar.SeguroCaducado
            && MessageBox.Show($"El seguro de {VehiculoPrestar.Matricula} venció el {VehiculoPrestar.VencimientoSeguro:dd/MM/yyyy}.\n\n"
                + "Si le pasa algo con el cliente al volante, responde el taller. ¿Prestarlo igualmente?",
                "Seguro caducado", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
               != MessageBoxResult.Yes)
            return;

        // The repository decides whether the car is already lent and whether the starting
        // kilometres are plausible, and reports the outcome as a ResultadoPrestamo.
        var resultado = await _repo.PrestarAsync(prestamo);
        if (resultado == ResultadoPrestamo.Registrado)
        {
            Mensaje = "Préstamo registrado.";
            // Setting the client to null also runs OnClientePrestarChanged, which empties the
            // order list. FechaSalidaForm and FechaRetornoPrevistaForm are not reset and carry
            // over to the next loan.
            VehiculoPrestar = null;
            ClientePrestar = null;
            KmSalidaForm = 0;
            EstadoSalidaForm = null;
            OrdenPrestamoForm = null;
            await CargarAsync();
            return;
        }
        // Any result other than the two named ones, including a missing vehicle, shows the
        // not-found message.
        Mensaje = resultado switch
        {
            ResultadoPrestamo.YaEstaPrestado => "Ese coche ya está prestado a otro cliente. Refresca la lista: se entregaría el mismo vehículo dos veces.",
            ResultadoPrestamo.KmSalidaIncoherente => "Los kilómetros de salida no pueden ser menores que los que tiene el coche.",
            _ => "No se encuentra ese vehículo: puede que otro puesto lo haya eliminado."
        };
        // Reloads after a rejection so the available list reflects what other stations have done.
        await CargarAsync();
    }

    [RelayCommand]
    private Task Devolver() => CargaDatos.EnColaAsync(DevolverAsync, fallo => Mensaje = fallo);

    private async Task DevolverAsync()
    {
        if (PrestamoDevolver == null)
        {
            Mensaje = "Selecciona el préstamo a devolver.";
            return;
        }

        // The repository returns null on success, or the message to show.
        var error = await _repo.DevolverAsync(PrestamoDevolver.Id, KmRetornoForm, UsuarioSesion, EstadoRetornoForm);
        if (error != null)
        {
            Mensaje = error;
            return;
        }
        Mensaje = "Devolución registrada.";
        // PrestamoDevolver's change handler ignores null, so the kilometres are reset here
        // explicitly.
        PrestamoDevolver = null;
        KmRetornoForm = 0;
        EstadoRetornoForm = null;
        await CargarAsync();
    }

    // Formulario y vehículo seleccionado
    [ObservableProperty] private VehiculoSustituto? _vehiculoSeleccionado;

    /// <summary>
    /// La versión de la que se partía cuando se abrió el coche. Guardar sin ella ponía a cero
    /// las comprobaciones y una edición pisaba, sin aviso, la escrita por otro puesto entre medias.
    /// </summary>
    private int _versionCargada;

    /// <summary>
    /// Copies every field of the chosen vehicle into the form and keeps its Version for the guarded
    /// update. A null selection clears the form.
    /// </summary>
    partial void OnVehiculoSeleccionadoChanged(VehiculoSustituto? value)
    {
        if (value == null)
        {
            LimpiarForm();
            return;
        }
        VehiculoId = value.Id;
        MatriculaForm = value.Matricula;
        MarcaForm = value.Marca;
        ModeloForm = value.Modelo;
        KmForm = value.Km;
        ObservacionesForm = value.Observaciones;
        SeguroForm = value.Seguro;
        VencimientoSeguroForm = value.VencimientoSeguro;
        _versionCargada = value.Version;
    }
    [ObservableProperty] private int vehiculoId;
    [ObservableProperty] private string matriculaForm = string.Empty;
    [ObservableProperty] private string marcaForm = string.Empty;
    [ObservableProperty] private string modeloForm = string.Empty;
    [ObservableProperty] private int kmForm;
    [ObservableProperty] private string? observacionesForm;
    [ObservableProperty] private string? seguroForm;
    [ObservableProperty] private DateTime? vencimientoSeguroForm;
    /// <summary>
    /// Single message line shared by validations, results and queued failures.
    /// </summary>
    [ObservableProperty] private string? mensaje;

    // Préstamo
    [ObservableProperty] private VehiculoSustituto? _vehiculoPrestar;
    [ObservableProperty] private Cliente? _clientePrestar;

    /// <summary>
    /// Cambiar de cliente recarga SIEMPRE sus OTs y limpia la elección de la anterior, para que
    /// no quede seleccionada la OT de otro cliente.
    /// </summary>
    partial void OnClientePrestarChanged(Cliente? value)
    {
        // Cleared before the null check, so deselecting a client also empties the orders and the
        // chosen order.
        OrdenPrestamoForm = null;
        OrdenesDelCliente.Clear();
        if (value == null || _otRepo == null) return;
        CargaDatos.EnColaAsync(async () =>
        {
            // The search is by name, so results are filtered again by the vehicle's client id. For
            // example, two clients with the same name each see only their own orders. Orders with
            // no vehicle, or already invoiced or delivered, are dropped.
            var ordenes = await _otRepo.BuscarAsync(value.Nombre, null);
            // Cleared again inside the queued work, so when two client changes queue two loads,
            // the later one replaces the earlier results instead of adding to them.
            OrdenesDelCliente.Clear();
            foreach (var o in ordenes.Where(o =>
                         o.Vehiculo?.ClienteId == value.Id
                         && o.Estado != EstadoOT.Facturado && o.Estado != EstadoOT.Entregado))
                OrdenesDelCliente.Add(o);
        }, fallo => Mensaje = fallo);
    }

    /// <summary>
    /// Defaults to the date when the view model was created.
    /// </summary>
    [ObservableProperty] private DateTime fechaSalidaForm = DateTime.Today;
    [ObservableProperty] private DateTime? fechaRetornoPrevistaForm;
    [ObservableProperty] private int kmSalidaForm;
    [ObservableProperty] private string? estadoSalidaForm;
    /// <summary>
    /// La reparación a la que se imputa el préstamo (opcional).
    /// </summary>
    [ObservableProperty] private OrdenTrabajo? _ordenPrestamoForm;

    // Devolución
    [ObservableProperty] private PrestamoVehiculo? _prestamoDevolver;

    /// <summary>El kilometraje de retorno arranca en el de salida: casi todos vuelven sin rodar.</summary>
    partial void OnPrestamoDevolverChanged(PrestamoVehiculo? value)
    {
        // A null selection leaves KmRetornoForm unchanged. DevolverAsync resets it after a
        // successful return.
        if (value != null) KmRetornoForm = value.KmSalida;
    }
    [ObservableProperty] private int kmRetornoForm;
    [ObservableProperty] private string? estadoRetornoForm;
    /// <summary>
    /// Recomputed on every CargarAsync from EstaRetrasado on the active loans.
    /// </summary>
    [ObservableProperty] private int prestamosRetrasados;
}
