/*
 * Drives the work-order screen: it loads vehicles, orders, pre-order notices, parts, templates and
 * mechanics into bindable collections, then copies the selected order into form fields and detail
 * lists. Most database work is handed to CargaDatos.EnColaAsync, whose failure callback writes
 * into Mensaje, the single status line that every command shares. Commands that change an order
 * end with RecargarOrdenSeleccionadaAsync, which reloads the list and reselects by id so that
 * OnOrdenSeleccionadaChanged refills everything from fresh data. OrdenIdEdicion is the shared
 * current-order key: zero means a new, unsaved order, and most commands refuse to act while it is
 * zero. State changes can notify the customer and update the tracking portal, and orders can be
 * turned into invoices.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

public partial class OrdenesTrabajoViewModel : ObservableObject
{
    /// <summary>
    /// Repositories and services come from the constructor and are readonly, so every command works
    /// against the same instances for the lifetime of the view model.
    /// </summary>
    private readonly OrdenTrabajoRepository _otRepo;
    private readonly VehiculoRepository _vehiculoRepo;
    private readonly OperarioRepository _operarioRepo;
    private readonly AvisoPreordenRepository _avisoRepo;
    private readonly ConfiguracionTallerService _configService;
    private readonly ArticuloRepository _articuloRepo;
    private readonly NotificacionService _notifService;
    private readonly FichaRecepcionVehiculoRepository _fichaRepo;
    private readonly ControlTiemposRepository _tiemposRepo;
    private readonly SessionService _session;
    private readonly LicenciaService _licencia;
    private readonly FacturaRepository _facturaRepo;
    private readonly VerifactuService _verifactu;
    private readonly WhatsAppService _whatsApp;
    private readonly SeguimientoHttpService _seguimiento;

    /// <summary>
    /// The activity service is optional. Every place that logs checks it for null first, so without
    /// it deletions, sends and notices still run, just unlogged.
    /// </summary>
    public OrdenesTrabajoViewModel(OrdenTrabajoRepository otRepo, VehiculoRepository vehiculoRepo, OperarioRepository operarioRepo, AvisoPreordenRepository avisoRepo, ConfiguracionTallerService configService, ArticuloRepository articuloRepo, NotificacionService notifService, FichaRecepcionVehiculoRepository fichaRepo, ControlTiemposRepository tiemposRepo, SessionService session, LicenciaService licencia, FacturaRepository facturaRepo, VerifactuService verifactu, WhatsAppService whatsApp, SeguimientoHttpService seguimiento, PlantillaOTRepository plantillaOTRepo, ActividadService? actividad = null)
    {
        _otRepo = otRepo;
        _vehiculoRepo = vehiculoRepo;
        _operarioRepo = operarioRepo;
        _avisoRepo = avisoRepo;
        _configService = configService;
        _articuloRepo = articuloRepo;
        _notifService = notifService;
        _fichaRepo = fichaRepo;
        _tiemposRepo = tiemposRepo;
        _session = session;
        _licencia = licencia;
        _facturaRepo = facturaRepo;
        _verifactu = verifactu;
        _whatsApp = whatsApp;
        _seguimiento = seguimiento;
        _plantillaOTRepo = plantillaOTRepo;
        _actividad = actividad;
        // The initial load starts here and its task is kept. SeleccionarOTIdAsync awaits it so an
        // outside request to open an order never runs before the lists have been filled.
        Cargando = CargaDatos.EnColaAsync(InicializarAsync, fallo => Mensaje = fallo);
    }

    public Task Cargando { get; }

    /// <summary>
    /// Version of the selected order as it was loaded. It is handed to ActualizarAsync on save, and
    /// the save path expects DbUpdateConcurrencyException when the stored order no longer matches
    /// it. It is refreshed every time an order is selected or reselected.
    /// </summary>
    private int _ordenVersionCargada;

    /// <summary>Abre la factura a la que te manda «ir a la factura» al convertir una OT.</summary>
    public Action<int>? NavegarAFacturaId { get; set; }

    // ---------- Plantillas de OT ----------

    private readonly PlantillaOTRepository _plantillaOTRepo;

    /// <summary>Plantillas de OT disponibles para cargar en la orden seleccionada.</summary>
    public ObservableCollection<PlantillaOT> PlantillasOT { get; } = new();

    [ObservableProperty]
    private PlantillaOT? plantillaOTSeleccionada;

    /// <summary>
    /// Name typed for saving the current lines as a template. It is cleared after a successful
    /// save.
    /// </summary>
    [ObservableProperty]
    private string nombrePlantillaOT = string.Empty;

    /// <summary>Activo cuando la lista se ha cortado en el límite visible: hay más órdenes que no se muestran y hay que afinar.</summary>
    [ObservableProperty]
    private bool listaTruncada;

    /// <summary>
    /// Rebuilt from scratch on every load, so object references change. Code that must keep the
    /// selection finds the order again by Id rather than holding on to the old instance.
    /// </summary>
    public ObservableCollection<OrdenTrabajo> OrdenesTrabajo { get; } = new();
    public ObservableCollection<Vehiculo> VehiculosDisponibles { get; } = new();
    /// <summary>
    /// Subset of VehiculosDisponibles for the chosen client filter. It is recomputed in memory by
    /// FiltrarVehiculos, without a database call.
    /// </summary>
    public ObservableCollection<Vehiculo> VehiculosFiltrados { get; } = new();
    public ObservableCollection<Cliente> ClientesFiltro { get; } = new();
    /// <summary>Catálogo de artículos (materiales) para añadir como línea de OT.</summary>
    public ObservableCollection<Articulo> ArticulosDisponibles { get; } = new();

    /// <summary>Operarios del taller con estado de selección y horas estimadas por fila.</summary>
    public ObservableCollection<OperarioCheckItem> OperariosSeleccionables { get; } = new();

    /// <summary>
    /// Filled in ascending Fecha order. RevertirEstadoAsync relies on that order to pick the most
    /// recent earlier state.
    /// </summary>
    public ObservableCollection<CambioEstadoOT> HistorialEstados { get; } = new();
    public ObservableCollection<ImagenOT> Imagenes { get; } = new();
    public ObservableCollection<AvisoPreorden> Avisos { get; } = new();
    /// <summary>
    /// Filled in ascending Orden. TotalLineas and TotalLineasConIva are computed from this
    /// collection, so they need a change notification whenever it is refilled.
    /// </summary>
    public ObservableCollection<LineaOT> LineasOT { get; } = new();
    public ObservableCollection<RegistroTiempo> RegistrosTiempoOT { get; } = new();
    public Array TiposLineaOT { get; } = Enum.GetValues(typeof(TipoLineaOT));
    public List<string> FiltrosEstado { get; } = new() { "Todos", "Pendiente", "EnCurso", "Finalizado", "Entregado" };

    /// <summary>
    /// Cancellation source of the search that is still waiting. Each keystroke replaces it.
    /// </summary>
    private CancellationTokenSource? _ctsBusqueda;

    /// <summary>
    /// Lanza la búsqueda con un pequeño retraso y cancelable, para no consultar la base de datos
    /// con cada letra escrita en el filtro.
    /// </summary>
    private async Task DebounceCargarAsync(CancellationToken token)
    {
        try
        {
            // Example: typing "1234" quickly cancels the first three delays, and only the search
            // for "1234" reaches the database, 300 ms after the last key. The token only covers
            // the delay: once the load has been queued, it runs to the end.
            await Task.Delay(300, token);
            await CargaDatos.EnColaAsync(CargarOrdenesAsync, fallo => Mensaje = fallo);
        }
        catch (OperationCanceledException)
        {
            // El usuario siguió escribiendo: esta búsqueda se descarta.
        }
    }

    [ObservableProperty]
    private string busqueda = string.Empty;

    partial void OnBusquedaChanged(string value)
    {
        // Cancelling the previous source makes its pending Task.Delay throw
        // OperationCanceledException. DebounceCargarAsync swallows that, so the older search never
        // runs.
        _ctsBusqueda?.Cancel();
        _ctsBusqueda = new CancellationTokenSource();
        _ = DebounceCargarAsync(_ctsBusqueda.Token);
    }

    [ObservableProperty]
    private string filtroEstadoSeleccionado = "Todos";

    /// <summary>
    /// Choosing a state from a fixed list is a single event, so it reloads straight away, with no
    /// debounce.
    /// </summary>
    partial void OnFiltroEstadoSeleccionadoChanged(string value)
        => _ = CargaDatos.EnColaAsync(CargarOrdenesAsync, fallo => Mensaje = fallo);

    public Array TiposTrabajoOT { get; } = Enum.GetValues(typeof(TipoTrabajoOT));

    [ObservableProperty]
    private OrdenTrabajo? ordenSeleccionada;

    /// <summary>
    /// Runs on every selection change, including the reselection that
    /// RecargarOrdenSeleccionadaAsync makes after a reload. It clears all detail collections first,
    /// so no data from the previous order is left over. It then copies the order's stored values
    /// into the form, overwriting any unsaved edits.
    /// </summary>
    partial void OnOrdenSeleccionadaChanged(OrdenTrabajo? value)
    {
        // The vehicle sheet is shown open only for a new order (nothing selected). Opening an
        // existing order folds it so the lines and times are visible.
        FichaDesplegada = value is null;
        HistorialEstados.Clear();
        Imagenes.Clear();
        OperariosSeleccionables.Clear();
        LineasOT.Clear();
        RegistrosTiempoOT.Clear();
        // These computed properties read the collections that were just cleared, so bindings must
        // be told to re-read them.
        OnPropertyChanged(nameof(MostrarTiemposOT));
        OnPropertyChanged(nameof(TotalHorasRegistradas));

        // Approval depends on the selected order, so the accept button's CanExecute must be
        // re-evaluated on every change.
        OnPropertyChanged(nameof(PuedeAceptar));
        AceptarOrdenCommand.NotifyCanExecuteChanged();

        if (value is not null)
        {
            OrdenIdEdicion = value.Id;
            // The vehicle is taken from VehiculosDisponibles by id, not from value.Vehiculo, so
            // the form holds an instance from the loaded list. If the vehicle is not in that list,
            // the field stays null.
            VehiculoFormulario = VehiculosDisponibles.FirstOrDefault(v => v.Id == value.VehiculoId);
            DescripcionFormulario = value.Descripcion;
            TipoTrabajoFormulario = value.TipoTrabajo;
            FechaEntregaEstimadaFormulario = value.FechaEntregaEstimada;
            NotasInternas = value.NotasInternas;
            KmEntradaFormulario = value.KmEntrada;
            EsGarantia = value.EsGarantia;
            CosteGarantia = value.CosteGarantia;
            EstadoActual = value.Estado;
            // The version is captured here, together with the form values it belongs to, for the
            // optimistic check in GuardarOrdenCoreAsync.
            _ordenVersionCargada = value.Version;

            foreach (var h in value.HistorialEstados.OrderBy(h => h.Fecha))
            {
                HistorialEstados.Add(h);
            }

            // Raised after the history is refilled, because PuedeRevertirEstado reads it. The
            // EstadoActual assignment above may not raise anything when the state is unchanged.
            OnPropertyChanged(nameof(PuedeRevertirEstado));

            foreach (var img in value.Imagenes)
            {
                Imagenes.Add(img);
            }

            foreach (var linea in value.Lineas.OrderBy(l => l.Orden))
            {
                LineasOT.Add(linea);
            }
            OnPropertyChanged(nameof(TotalLineas));
            OnPropertyChanged(nameof(TotalLineasConIva));

            // Operators, time records and the user's open time entry need database calls, so they
            // run queued after the synchronous copying. They run one after another, and a failure
            // in any of them is reported in Mensaje.
            _ = CargaDatos.EnColaAsync(async () =>
            {
                await CargarOperariosSeleccionablesAsync(value);
                await CargarTiemposOTAsync(value.Id);
                await RefrescarFichajeAsync();
            }, fallo => Mensaje = fallo);
        }
        else
        {
            // With no order selected, the form is reset and the operator list is shown unchecked,
            // ready for a new order.
            LimpiarFormularioOrden();
            _ = CargaDatos.EnColaAsync(async () =>
            {
                await CargarOperariosSeleccionablesAsync(null);
                await RefrescarFichajeAsync();
            }, fallo => Mensaje = fallo);
        }
    }

    /// <summary>
    /// Both time-tracking commands check OrdenIdEdicion in their CanExecute, so changing it must
    /// re-evaluate them.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(FicharEntradaCommand))]
    [NotifyCanExecuteChangedFor(nameof(FicharSalidaCommand))]
    [ObservableProperty]
    private int ordenIdEdicion;

    [ObservableProperty]
    private bool fichajeEnCurso;

    [ObservableProperty]
    private string fichajeEstado = string.Empty;

    private readonly ActividadService? _actividad;

    partial void OnOrdenIdEdicionChanged(int value)
        => AgregarLineaOTCommand.NotifyCanExecuteChanged();

    [ObservableProperty]
    private Cliente? clienteFiltroOT;

    /// <summary>
    /// Changing the client filter only refilters the vehicles already in memory. It may also clear
    /// the form's vehicle if that vehicle falls outside the filter.
    /// </summary>
    partial void OnClienteFiltroOTChanged(Cliente? value) => FiltrarVehiculos();

    [ObservableProperty]
    private Vehiculo? vehiculoFormulario;

    /// <summary>
    /// Both the info line and the header summary are built from the vehicle, so they must be raised
    /// again whenever it changes.
    /// </summary>
    partial void OnVehiculoFormularioChanged(Vehiculo? value)
    {
        OnPropertyChanged(nameof(VehiculoInfoText));
        OnPropertyChanged(nameof(MostrarInfoVehiculo));
        OnPropertyChanged(nameof(ResumenFicha));
    }

    [ObservableProperty]
    private string descripcionFormulario = string.Empty;

    /// <summary>
    /// La ficha (vehículo, averías, etc.) ocupa pantalla entera. Mientras se trabaja con
    /// la OT —presupuesto, líneas, tiempos— se pliega para que no tape los botones.
    /// </summary>
    [ObservableProperty]
    private bool fichaDesplegada;

    /// <summary>
    /// The header summary includes a shortened description, so it is refreshed live while the user
    /// types.
    /// </summary>
    partial void OnDescripcionFormularioChanged(string value)
        => OnPropertyChanged(nameof(ResumenFicha));

    [ObservableProperty]
    private DateTime? fechaEntregaEstimadaFormulario;

    [ObservableProperty]
    private string? notasInternas;

    [ObservableProperty]
    private bool esGarantia;

    [ObservableProperty]
    private decimal? costeGarantia;

    [ObservableProperty]
    private int? kmEntradaFormulario;

    [ObservableProperty]
    private TipoTrabajoOT tipoTrabajoFormulario = TipoTrabajoOT.Mecanica;

    [ObservableProperty]
    private EstadoOT estadoActual = EstadoOT.Pendiente;

    /// <summary>
    /// Reverting is possible only while the history holds a state other than the current one, so it
    /// depends on EstadoActual.
    /// </summary>
    partial void OnEstadoActualChanged(EstadoOT value) => OnPropertyChanged(nameof(PuedeRevertirEstado));

    [ObservableProperty]
    private string mensaje = string.Empty;

    [ObservableProperty]
    private TipoLineaOT lineaTipo = TipoLineaOT.Material;

    /// <summary>
    /// Example with a configured rate of 40: switching to labour with price 0 fills in 40.
    /// Switching back to material with 40 still in the field resets it to 0. Any other price the
    /// user typed is left alone in both directions.
    /// </summary>
    partial void OnLineaTipoChanged(TipoLineaOT value)
    {
        // Al cambiar a Mano de Obra, precargar la tarifa horaria del taller (si el campo aún está a cero).
        if (value == TipoLineaOT.ManoDeObra && LineaPrecio == 0)
        {
            // The configuration is read on each change, so a rate edited in the settings applies
            // without reloading this screen.
            LineaPrecio = _configService.Obtener().TarifaManoObra;
        }
        else if (value != TipoLineaOT.ManoDeObra && LineaPrecio == _configService.Obtener().TarifaManoObra)
        {
            LineaPrecio = 0m;
        }
    }

    [ObservableProperty]
    private string lineaDescripcion = string.Empty;

    [ObservableProperty]
    private decimal lineaCantidad = 1m;

    [ObservableProperty]
    private decimal lineaPrecio = 0m;

    [ObservableProperty]
    private Articulo? articuloLineaSeleccionado;

    partial void OnArticuloLineaSeleccionadoChanged(Articulo? value)
    {
        // Null is ignored so that clearing the selection after a line has been added does not
        // overwrite the description and price that were just reset.
        if (value is null) return;
        LineaDescripcion = value.Descripcion;
        LineaPrecio = value.PrecioVenta;
    }

    [ObservableProperty]
    private Vehiculo? vehiculoAviso;

    [ObservableProperty]
    private string? matriculaTextoAviso;

    [ObservableProperty]
    private string? clienteTextoAviso;

    [ObservableProperty]
    private string descripcionAviso = string.Empty;

    [ObservableProperty]
    private bool soloMisOrdenes;

    /// <summary>
    /// The "only my orders" filter applies as soon as it is toggled. It has an effect only when the
    /// session user is linked to a mechanic.
    /// </summary>
    partial void OnSoloMisOrdenesChanged(bool value)
        => _ = CargaDatos.EnColaAsync(CargarOrdenesAsync, fallo => Mensaje = fallo);

    /// <summary>
    /// Null when the logged-in user is not linked to a mechanic. Then the "my orders" filter is
    /// ignored and time-tracking stays hidden.
    /// </summary>
    private int? MiOperarioId => _session.UsuarioActual?.OperarioId;

    // Registrar trabajo en una OT y fichar solo lo hace el mecánico: un recepcionista
    // (mismo perfil para el dueño y su mujer, sin fichajes propios) solo consulta.
    public bool NoEsMecanico => !_session.EsMecanico;
    /// <summary>
    /// Time tracking needs both the mechanic role and a linked mechanic id, because time entries
    /// are stored against that id.
    /// </summary>
    public bool MuestraFichar => _session.EsMecanico && MiOperarioId is not null;

    public bool PuedeEliminar => _session.Puede(Permiso.EliminarDatos);
    public bool PuedeFacturar => _session.Puede(Permiso.Facturacion);

    /// <summary>
    /// Consulta si el operario tiene un fichaje abierto en la OT y actualiza el estado
    /// mostrado y los comandos de fichar.
    /// </summary>
    private async Task RefrescarFichajeAsync()
    {
        // An open time entry is looked up only for a saved order and a linked mechanic. Any other
        // case resets the display to "not running".
        if (MiOperarioId is int operarioId && OrdenIdEdicion != 0)
        {
            var abierto = await _tiemposRepo.ObtenerFichajeAbiertoAsync(OrdenIdEdicion, operarioId);
            FichajeEnCurso = abierto is not null;
            // The open record is assumed to carry a start time; the null-forgiving operator would
            // throw if it did not.
            FichajeEstado = abierto is null ? ""
                : $"⏱ Fichaje en curso desde las {abierto.HoraInicio!.Value:hh\\:mm}";
        }
        else
        {
            FichajeEnCurso = false;
            FichajeEstado = "";
        }
        // The CanExecute of both commands depends on FichajeEnCurso, which has just changed, and
        // the attributes on ordenIdEdicion do not cover that property.
        FicharEntradaCommand.NotifyCanExecuteChanged();
        FicharSalidaCommand.NotifyCanExecuteChanged();
    }

    private bool PuedeFicharEntrada() => MuestraFichar && OrdenIdEdicion != 0 && !FichajeEnCurso;
    private bool PuedeFicharSalida() => MuestraFichar && OrdenIdEdicion != 0 && FichajeEnCurso;

    [RelayCommand(CanExecute = nameof(PuedeFicharEntrada))]
    private async Task FicharEntradaAsync()
    {
        if (MiOperarioId is not int operarioId || OrdenIdEdicion == 0) return;
        // The repository returns a record even when it refuses to start a new entry. If that
        // record belongs to another order, the user already has an open entry there, so the method
        // warns and stops without refreshing anything.
        var registro = await _tiemposRepo.FicharEntradaAsync(OrdenIdEdicion, operarioId);
        if (registro.OrdenTrabajoId != OrdenIdEdicion)
        {
            Mensaje = $"⚠ Ya tienes un fichaje abierto en la OT #{registro.OrdenTrabajoId}. " +
                      "Ciérralo (⏹ Terminar) antes de empezar otro.";
            return;
        }
        Mensaje = $"▶ Fichaje iniciado a las {registro.HoraInicio!.Value:hh\\:mm}.";
        await RefrescarFichajeAsync();
        // The reload makes the new entry show up in the order's time records.
        await RecargarOrdenSeleccionadaAsync();
    }

    [RelayCommand(CanExecute = nameof(PuedeFicharSalida))]
    private async Task FicharSalidaAsync()
    {
        if (MiOperarioId is not int operarioId || OrdenIdEdicion == 0) return;
        // Closing the entry writes the worked hours. Both refreshes re-enable Start and make the
        // new hours visible in the order.
        await _tiemposRepo.FicharSalidaAsync(OrdenIdEdicion, operarioId);
        Mensaje = "⏹ Fichaje cerrado. Se han registrado tus horas.";
        await RefrescarFichajeAsync();
        await RecargarOrdenSeleccionadaAsync();
    }

    /// <summary>
    /// Vehicles are loaded first: OnOrdenSeleccionadaChanged looks vehicles up in
    /// VehiculosDisponibles, and ClientesFiltro is built from them. Operators are loaded last,
    /// unchecked, for the empty new-order form.
    /// </summary>
    private async Task InicializarAsync()
    {
        await CargarVehiculosAsync();
        await CargarOrdenesAsync();
        await CargarAvisosAsync();
        await CargarArticulosAsync();
        await CargarPlantillasOTAsync();
        await CargarOperariosSeleccionablesAsync(null);
    }

    private async Task CargarPlantillasOTAsync()
    {
        // The list is refilled at startup and after each template save or delete.
        var plantillas = await _plantillaOTRepo.ListarAsync();
        PlantillasOT.Clear();
        foreach (var p in plantillas)
            PlantillasOT.Add(p);
    }

    [RelayCommand]
    private async Task CargarDesdePlantillaOTAsync(object? param)
    {
        // Template lines are written straight to the database, so a saved order is required.
        // Without one the command does nothing and gives no message.
        if (param is not PlantillaOT plantilla || OrdenIdEdicion == 0) return;

        await CargaDatos.EnColaAsync(async () =>
        {
            foreach (var l in plantilla.Lineas.OrderBy(x => x.Orden))
            {
                // Lines are added one at a time. If one call fails, the lines added before it stay
                // on the order, and the failure text is shown with the template prefix.
                await _otRepo.AgregarLineaAsync(OrdenIdEdicion, new LineaOT
                {
                    Tipo = l.Tipo,
                    Descripcion = l.Descripcion,
                    Cantidad = l.Cantidad,
                    PrecioUnitario = l.PrecioUnitario,
                    Orden = LineasOT.Count
                });
            }

            Mensaje = $"Plantilla '{plantilla.Nombre}' cargada ({plantilla.Lineas.Count} líneas).";
            await RecargarOrdenSeleccionadaAsync();
            OnPropertyChanged(nameof(TotalLineas));
            OnPropertyChanged(nameof(TotalLineasConIva));
        }, fallo => Mensaje = $"No se pudieron añadir las líneas de la plantilla. {fallo}");
    }

    [RelayCommand]
    private async Task GuardarComoPlantillaOTAsync()
    {
        // Both checks run before any database call, so an empty name or an order without lines
        // never creates a template.
        if (string.IsNullOrWhiteSpace(NombrePlantillaOT))
        {
            Mensaje = "Escribe un nombre para la plantilla.";
            return;
        }
        if (LineasOT.Count == 0)
        {
            Mensaje = "Añade líneas a la OT antes de guardar como plantilla.";
            return;
        }

        // Positions are renumbered from the on-screen order. Example: lines stored with Orden 2, 5
        // and 9 are saved as 0, 1 and 2.
        var lineasPlantilla = LineasOT.Select((l, i) => new LineaPlantillaOT
        {
            Tipo = l.Tipo,
            Descripcion = l.Descripcion,
            Cantidad = l.Cantidad,
            PrecioUnitario = l.PrecioUnitario,
            Orden = i,
        }).ToList();

        await _plantillaOTRepo.CrearAsync(NombrePlantillaOT, lineasPlantilla);
        Mensaje = $"Plantilla '{NombrePlantillaOT}' guardada.";
        NombrePlantillaOT = string.Empty;
        await CargarPlantillasOTAsync();
    }

    [RelayCommand]
    private async Task EliminarPlantillaOTAsync(object? param)
    {
        // Deleting a template uses the same permission as deleting other data (EliminarDatos).
        if (!EsJefeORecepcionista) { Mensaje = "No tienes permiso para eliminar plantillas."; return; }

        if (param is not PlantillaOT plantilla) return;
        await _plantillaOTRepo.EliminarAsync(plantilla.Id);
        await CargarPlantillasOTAsync();
    }

    private async Task CargarArticulosAsync()
    {
        // The parts catalogue is loaded once at startup. Parts created later appear only after
        // this view model loads again.
        var lista = await _articuloRepo.BuscarAsync(null, null, false);
        ArticulosDisponibles.Clear();
        foreach (var a in lista)
        {
            ArticulosDisponibles.Add(a);
        }
    }

    private async Task CargarVehiculosAsync()
    {
        var lista = await _vehiculoRepo.ListarAsync();
        VehiculosDisponibles.Clear();
        foreach (var v in lista)
        {
            VehiculosDisponibles.Add(v);
        }

        ClientesFiltro.Clear();
        // The synthetic entry with Id 0 stands for "all clients". FiltrarVehiculos treats Id 0 the
        // same as no selection.
        ClientesFiltro.Add(new Cliente { Id = 0, Nombre = "(Todos los clientes)" });
        // Clients are gathered from the loaded vehicles, so a client without any vehicle never
        // appears. Duplicates are removed by Id, and the result is sorted by name.
        var clientes = lista
            .Where(v => v.Cliente is not null)
            .Select(v => v.Cliente!)
            .DistinctBy(c => c.Id)
            .OrderBy(c => c.Nombre);
        foreach (var c in clientes) ClientesFiltro.Add(c);
        FiltrarVehiculos();
    }

    private void FiltrarVehiculos()
    {
        VehiculosFiltrados.Clear();
        var todos = VehiculosDisponibles.ToList();
        var filtrados = ClienteFiltroOT is null || ClienteFiltroOT.Id == 0
            ? todos
            : todos.Where(v => v.ClienteId == ClienteFiltroOT.Id).ToList();
        foreach (var v in filtrados)
            VehiculosFiltrados.Add(v);

        // A form vehicle that is no longer in the filtered list is cleared, so the form never
        // points at a vehicle the list does not show.
        if (VehiculoFormulario is not null && !VehiculosFiltrados.Contains(VehiculoFormulario))
            VehiculoFormulario = null;
    }


    /// <summary>Tope de OTs en pantalla: vale igual para una taller de cinco que para una grande, y sigue permitiendo buscar/filtrar para acotar.</summary>
    private const int MaxOrdenes = 300;

    private async Task CargarOrdenesAsync()
    {
        var estado = FiltroEstadoSeleccionado == "Todos"
            ? (EstadoOT?)null
            : Enum.Parse<EstadoOT>(FiltroEstadoSeleccionado);
        // The mechanic filter applies only when the toggle is on and the user has a linked
        // mechanic id. Otherwise all mechanics' orders are listed.
        int? operarioIdFiltro = (SoloMisOrdenes && MiOperarioId is int miId) ? miId : null;
        // The free-text search and both filters are applied by the repository, capped at
        // MaxOrdenes rows.
        var lista = await _otRepo.BuscarAsync(Busqueda, estado, operarioIdFiltro, limite: MaxOrdenes);
        OrdenesTrabajo.Clear();
        foreach (var ot in lista)
        {
            OrdenesTrabajo.Add(ot);
        }

        // The flag turns on when the result reaches the cap. Example: exactly 300 matching orders
        // also shows it, because the query cannot tell 300 from more.
        ListaTruncada = lista.Count >= MaxOrdenes;
    }

    /// <summary>
    /// Tras gestionar operarios, recarga la lista de operarios seleccionables para reflejar
    /// cualquier cambio de activo/inactivo o alta/baja.
    /// </summary>
    public async Task RecargarDespuesDeGestionarOperariosAsync()
        => await CargarOperariosSeleccionablesAsync(OrdenSeleccionada);

    private async Task CargarAvisosAsync()
    {
        var lista = await _avisoRepo.ListarAsync(soloPendientes: true);
        Avisos.Clear();
        foreach (var a in lista)
        {
            Avisos.Add(a);
        }
    }

    private async Task CargarTiemposOTAsync(int ordenTrabajoId)
    {
        var lista = await _tiemposRepo.ObtenerPorOrdenAsync(ordenTrabajoId);
        RegistrosTiempoOT.Clear();
        foreach (var r in lista)
        {
            RegistrosTiempoOT.Add(r);
        }

        OnPropertyChanged(nameof(TotalHorasRegistradas));
        OnPropertyChanged(nameof(MostrarTiemposOT));
    }

    private async Task CargarOperariosSeleccionablesAsync(OrdenTrabajo? orden)
    {
        // Inactive mechanics are included, so a mechanic who is no longer active still shows as
        // assigned on older orders.
        var operarios = await _operarioRepo.ListarAsync(soloActivos: false);
        // Maps each assigned mechanic to their estimated hours. ToDictionary throws if the order
        // lists the same OperarioId twice. With no order, the map is empty and every row starts
        // unchecked.
        var horasPorOperario = orden?.Operarios
            .ToDictionary(o => o.OperarioId, o => o.HorasEstimadas)
            ?? new Dictionary<int, decimal>();

        OperariosSeleccionables.Clear();
        foreach (var op in operarios)
        {
            // A mechanic who is not assigned gets false and zero hours, because TryGetValue leaves
            // the out value at its default.
            var seleccionado = horasPorOperario.TryGetValue(op.Id, out var horas);
            // The callback is set in the object initializer, which runs after the constructor has
            // applied the initial checked state. Loading rows therefore does not trigger a save.
            OperariosSeleccionables.Add(new OperarioCheckItem(op, seleccionado, horas)
            {
                OnSeleccionadoCambiado = AlSeleccionarOperario,
            });
        }
    }

    private void AlSeleccionarOperario()
    {
        // Each check or uncheck saves the full current selection, not just the row that changed.
        _ = CargaDatos.EnColaAsync(
            PersistirOperariosAsync,
            fallo => Mensaje = $"No se pudo guardar la asignación de operarios. {fallo}");
    }

    private async Task PersistirOperariosAsync()
    {
        // For an unsaved order nothing is written here. The checked rows are saved when
        // GuardarOrdenCoreAsync first creates the order.
        if (OrdenIdEdicion == 0) return;

        await AsignarOperariosSeleccionadosAsync(OrdenIdEdicion);
    }

    [RelayCommand]
    private async Task BuscarAsync()
    {
        await CargarOrdenesAsync();
    }

    [RelayCommand]
    private void NuevaOrden()
    {
        // An expired subscription blocks starting new orders; existing ones can still be viewed.
        if (_licencia.SoloLectura)
        {
            Mensaje = "Suscripción caducada. Tus datos están a salvo; renueva para volver a crear documentos " +
                      "(mientras, puedes consultar y exportar).";
            return;
        }

        // Setting null clears the form through the change handler. The explicit call is still
        // needed when nothing was selected before, because then the setter raises no change.
        OrdenSeleccionada = null;
        LimpiarFormularioOrden();
    }

    [RelayCommand]
    private Task GuardarOrdenAsync() => CargaDatos.EnColaAsync(
        GuardarOrdenCoreAsync,
        fallo => Mensaje = fallo);

    private async Task GuardarOrdenCoreAsync()
    {
        // Only creating is blocked in read-only mode; saving changes to an existing order still
        // goes through.
        if (OrdenIdEdicion == 0 && _licencia.SoloLectura)
        {
            Mensaje = "Suscripción caducada. Tus datos están a salvo; renueva para volver a crear documentos " +
                      "(mientras, puedes consultar y exportar).";
            return;
        }

        // A vehicle is the one required field. AgregarLineaOTCoreAsync relies on this check to
        // stop it from creating an order without one.
        if (VehiculoFormulario is null)
        {
            Mensaje = "Selecciona un vehículo para la OT.";
            return;
        }

        if (OrdenIdEdicion == 0)
        {
            var nueva = new OrdenTrabajo
            {
                VehiculoId = VehiculoFormulario.Id,
                Descripcion = DescripcionFormulario,
                TipoTrabajo = TipoTrabajoFormulario,
                FechaEntregaEstimada = FechaEntregaEstimadaFormulario,
                NotasInternas = NotasInternas,
                KmEntrada = KmEntradaFormulario,
                EsGarantia = EsGarantia,
                CosteGarantia = CosteGarantia,
                Estado = EstadoOT.Pendiente
            };

            // The creating user is recorded by session user name, or the operating-system user
            // name when nobody is logged in.
            var creada = await _otRepo.CrearAsync(nueva, UsuarioSesion);
            // OrdenIdEdicion is set before operators are assigned and before the reload. The
            // reload finds the new order by this id, because OrdenSeleccionada is still null.
            OrdenIdEdicion = creada.Id;
            await AsignarOperariosSeleccionadosAsync(creada.Id);
            Mensaje = "Orden de trabajo creada correctamente.";
        }
        else
        {
            var existente = await _otRepo.ObtenerAsync(OrdenIdEdicion);
            // If the order has been deleted meanwhile, the save ends silently and the form keeps
            // its values.
            if (existente is null)
                return;

            existente.VehiculoId = VehiculoFormulario.Id;
            existente.Descripcion = DescripcionFormulario;
            existente.TipoTrabajo = TipoTrabajoFormulario;
            existente.FechaEntregaEstimada = FechaEntregaEstimadaFormulario;
            existente.NotasInternas = NotasInternas;
            existente.KmEntrada = KmEntradaFormulario;
            existente.EsGarantia = EsGarantia;
            existente.CosteGarantia = CosteGarantia;

            try
            {
                // The version captured at selection goes along with the update, so a change made
                // by someone else since then surfaces as the exception below.
                await _otRepo.ActualizarAsync(existente, _ordenVersionCargada);
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                Mensaje = "Otro usuario modificó esta orden mientras la editabas. " +
                          "Se han recargado sus datos; revisa y vuelve a guardar.";
                // Reselecting runs the change handler, which loads the newer version and
                // overwrites the form with stored values. The user's unsaved edits are discarded,
                // and the message asks them to redo them.
                await CargarOrdenesAsync();
                OrdenSeleccionada = OrdenesTrabajo.FirstOrDefault(o => o.Id == OrdenIdEdicion);
                return;
            }
            // Operators are saved only after the order update succeeds. The concurrency path
            // returns before this line.
            await AsignarOperariosSeleccionadosAsync(existente.Id);
            Mensaje = "Orden de trabajo actualizada correctamente.";
        }

        await RecargarOrdenSeleccionadaAsync();
    }

    private async Task AsignarOperariosSeleccionadosAsync(int ordenTrabajoId)
    {
        // Only checked rows are sent, each with the hours typed on its row.
        var asignaciones = OperariosSeleccionables
            .Where(o => o.Seleccionado)
            .Select(o => (o.Operario.Id, o.HorasEstimadas));

        await _otRepo.AsignarOperariosAsync(ordenTrabajoId, asignaciones);
    }

    /// <summary>
    /// Same permission as PuedeEliminar. It guards deleting orders, templates and notices.
    /// </summary>
    private bool EsJefeORecepcionista => _session.Puede(Permiso.EliminarDatos);

    [RelayCommand]
    private async Task EliminarOrdenAsync()
    {
        if (!EsJefeORecepcionista) { Mensaje = "No tienes permiso para eliminar órdenes de trabajo."; return; }

        if (OrdenIdEdicion == 0) return;
        // Confirmation is asked before queuing, so cancelling never touches the database.
        var resultado = System.Windows.MessageBox.Show("¿Eliminar esta orden de trabajo? Esta acción no se puede deshacer.",
            "Confirmar eliminación", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (resultado != System.Windows.MessageBoxResult.Yes) return;

        await CargaDatos.EnColaAsync(EliminarOrdenCoreAsync, fallo => Mensaje = fallo);
    }

    private async Task EliminarOrdenCoreAsync()
    {
        try
        {
            // The id is captured for the activity log before anything else can change
            // OrdenIdEdicion.
            var idBorrada = OrdenIdEdicion;
            await _otRepo.EliminarAsync(idBorrada);
            if (_actividad is not null)
                await _actividad.RegistrarAsync("Eliminó orden de trabajo", $"OT #{idBorrada}");
            Mensaje = "Orden de trabajo eliminada.";
        }
        catch (InvalidOperationException ex)
        {
            Mensaje = ex.Message;
            return;
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            Mensaje = "No se puede eliminar: la orden tiene registros asociados que lo impiden.";
            return;
        }

        // On success the list is reloaded and the selection cleared, which resets the form through
        // the change handler.
        await CargarOrdenesAsync();
        OrdenSeleccionada = null;
    }

    [RelayCommand]
    private Task CambiarEstadoAsync(EstadoOT nuevoEstado)
    {
        if (OrdenIdEdicion == 0)
        {
            Mensaje = "Selecciona primero una orden de trabajo.";
            return Task.CompletedTask;
        }

        // Confirmation is asked only when moving into Entregado from another state. Choosing
        // Entregado again on a delivered order goes through without asking.
        if (nuevoEstado == EstadoOT.Entregado && EstadoActual != EstadoOT.Entregado)
        {
            var confirmar = System.Windows.MessageBox.Show(
                "¿Marcar la OT como ENTREGADA? Significa que el vehículo ya se ha devuelto al cliente.",
                "Confirmar entrega",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            if (confirmar != System.Windows.MessageBoxResult.Yes)
                return Task.CompletedTask;
        }

        return CambiarEstadoYAvisarAsync(nuevoEstado);
    }

    private async Task CambiarEstadoYAvisarAsync(EstadoOT nuevoEstado)
    {
        // Stays false when the queued change fails, throws, or is refused, so customers are not
        // notified of a change that did not happen.
        bool cambiado = false;
        await CargaDatos.EnColaAsync(
            async () => { cambiado = await CambiarEstadoCoreAsync(nuevoEstado); },
            fallo => Mensaje = fallo);

        // Notifications run after the queued work has finished, and outside it.
        if (cambiado)
            await AvisarDelCambioDeEstadoAsync(nuevoEstado);
    }

    private async Task<bool> CambiarEstadoCoreAsync(EstadoOT nuevoEstado)
    {
        // The approval requirement from the configuration is passed on each change, so the
        // repository applies the current setting.
        var ok = await _otRepo.CambiarEstadoAsync(OrdenIdEdicion, nuevoEstado, UsuarioSesion, _configService.Obtener().RequiereAprobacionOT);
        // A false result means the repository refused the change. The reload shows the order's
        // real state again.
        if (!ok)
        {
            Mensaje = "Esta OT ya está facturada: no se puede devolver a un estado anterior. " +
                      "Si hay que rehacer el trabajo, anula la factura primero.";
            await RecargarOrdenSeleccionadaAsync();
            return false;
        }

        // EstadoActual is set before the reload, so later code sees the new state even if the
        // reselection does not find the order.
        EstadoActual = nuevoEstado;
        Mensaje = $"Estado actualizado a {nuevoEstado}.";
        await RecargarOrdenSeleccionadaAsync();
        return true;
    }

    private async Task AvisarDelCambioDeEstadoAsync(EstadoOT nuevoEstado)
    {
        // Customer notices go out only on Finalizado. The tracking-portal update below runs for
        // every state change.
        if (nuevoEstado == EstadoOT.Finalizado)
        {
            var config = _configService.Obtener();
            var cliente = OrdenSeleccionada?.Vehiculo?.Cliente;
            var matricula = OrdenSeleccionada?.Vehiculo?.Matricula ?? string.Empty;

            // Aviso de vehículo listo: por WhatsApp si el cliente tiene teléfono y la licencia del
            // taller incluye la función; si no, por email. Si WhatsApp falla, se indica en el
            // mensaje sin intentar el email.
            bool avisoPorWhatsApp = false;
            // WhatsApp is tried only when the setting is on, the licence includes the feature, and
            // the WhatsApp service is configured.
            if (config.WhatsAppNotificarAlFinalizar
                && _licencia.TieneFuncion("WhatsApp")
                && _whatsApp.EstaConfigurado())
            {
                // With no phone number, avisoPorWhatsApp stays false and the email path below gets
                // its turn.
                if (!string.IsNullOrWhiteSpace(cliente?.Telefono))
                {
                    // Set before sending: a failed WhatsApp send must not fall back to email, as
                    // the comment above states.
                    avisoPorWhatsApp = true;
                    var enviado = await _whatsApp.EnviarVehiculoListoAsync(cliente.Telefono, cliente.Nombre, matricula);
                    if (enviado && _actividad is not null)
                        await _actividad.RegistrarAsync("Avisó de vehículo listo por WhatsApp",
                            $"OT #{OrdenIdEdicion} · {matricula} → {cliente.Telefono}");
                    // The failure reason is appended to the existing "Estado actualizado…" message
                    // rather than replacing it.
                    if (!enviado)
                        Mensaje = $"{Mensaje} (No se pudo avisar al cliente por WhatsApp: " +
                                  $"{_whatsApp.UltimoMotivoDeFallo ?? "error desconocido"})";
                }
            }

            // Email is used only when no WhatsApp attempt was made, the email notice is enabled,
            // and email is configured.
            if (!avisoPorWhatsApp && config.NotificarClienteAlFinalizar && _notifService.EstaConfigurado())
            {
                if (!string.IsNullOrWhiteSpace(cliente?.Email))
                {
                    var enviado = await _notifService.EnviarVehiculoListoAsync(cliente.Email, cliente.Nombre, matricula);
                    if (enviado && _actividad is not null)
                        await _actividad.RegistrarAsync("Avisó de vehículo listo por email",
                            $"OT #{OrdenIdEdicion} · {matricula} → {cliente.Email}");
                    if (!enviado)
                        Mensaje = $"{Mensaje} (No se pudo avisar al cliente por email: {_notifService.UltimoMotivoDeFallo ?? "error desconocido"})";
                }
            }
        }

        // Portal de seguimiento: si esta OT ya tenía enlace, actualizamos su estado en el servidor
        // para que el cliente siempre vea el avance real (Recibido/En proceso/Terminado).
        if (!string.IsNullOrWhiteSpace(OrdenSeleccionada?.TokenSeguimiento)
            && !string.IsNullOrWhiteSpace(_licencia.Info.Clave))
        {
            // The portal gets the order label, client name, vehicle text, the state name and the
            // workshop name. The state is sent as the enum's name.
            var cfgTaller = _configService.Obtener();
            var vehiculo = OrdenSeleccionada.Vehiculo;
            var actualizado = await _seguimiento.ActualizarAsync(
                _licencia.Info.Clave, OrdenSeleccionada.TokenSeguimiento,
                $"OT #{OrdenSeleccionada.Id}", vehiculo?.Cliente?.Nombre,
                vehiculo is null ? null : $"{vehiculo.Marca} {vehiculo.Modelo} · {vehiculo.Matricula}",
                nuevoEstado.ToString(), cfgTaller.NombreTaller);
            // A null result means the server update failed. The message says the customer's link
            // will keep showing the old state.
            if (actualizado is null)
                Mensaje += " (El enlace de seguimiento del cliente no se ha podido actualizar: seguirá mostrando el estado anterior.)";
        }
    }

    /// <summary>
    /// Example: history Pendiente, EnCurso and current Finalizado → true. History that only holds
    /// the current state → false.
    /// </summary>
    public bool PuedeRevertirEstado => HistorialEstados.Any(h => h.Estado != EstadoActual);

    [RelayCommand]
    private async Task RevertirEstadoAsync()
    {
        if (OrdenIdEdicion == 0)
        {
            Mensaje = "Selecciona primero una orden de trabajo.";
            return;
        }
        // Takes the most recent entry, in date order, whose state differs from the current one.
        // Example: Pendiente → EnCurso → Finalizado, current Finalizado: the result is EnCurso.
        var anterior = HistorialEstados.LastOrDefault(h => h.Estado != EstadoActual);
        if (anterior is null)
        {
            Mensaje = "No hay un estado anterior al que volver.";
            return;
        }
        var resultado = System.Windows.MessageBox.Show(
            $"¿Revertir el estado de «{EstadoActual}» a «{anterior.Estado}»?",
            "Revertir estado", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (resultado != System.Windows.MessageBoxResult.Yes) return;

        // Goes through CambiarEstadoAsync, so the delivery confirmation and the customer and
        // portal notifications apply to reverts as well.
        await CambiarEstadoAsync(anterior.Estado);
    }

    [RelayCommand]
    private async Task ToggleEsperandoPiezaAsync()
    {
        var o = OrdenSeleccionada;
        if (o is null) { Mensaje = "Selecciona primero una orden de trabajo."; return; }
        // The same command toggles: if the order is already waiting for a part it is resumed,
        // otherwise it asks what part is missing.
        if (o.EsperandoPieza)
        {
            await _otRepo.QuitarEsperandoPiezaAsync(o.Id);
            Mensaje = "OT reanudada: ya no está esperando pieza.";
        }
        else
        {
            // InputBox returns an empty string on Cancel, so an empty or blank answer is treated
            // as cancelled and nothing is marked.
            var motivo = Microsoft.VisualBasic.Interaction.InputBox(
                "¿Qué pieza falta?", "Esperando pieza", "");
            if (string.IsNullOrWhiteSpace(motivo)) return;   // cancelado
            await _otRepo.MarcarEsperandoPiezaAsync(o.Id, motivo);
            Mensaje = "OT marcada como «esperando pieza».";
        }
        await RecargarOrdenSeleccionadaAsync();
    }

    // ----- Aprobación del jefe (la OT «en espera de aceptar») -----

    public bool PuedeAceptar => OrdenSeleccionada?.PendienteAprobacion == true && _session.Puede(Permiso.AceptarFacturas);

    /// <summary>
    /// CanExecute is re-evaluated in OnOrdenSeleccionadaChanged, since both conditions depend on
    /// the selected order.
    /// </summary>
    [RelayCommand(CanExecute = nameof(PuedeAceptar))]
    private async Task AceptarOrdenAsync()
    {
        var ot = OrdenSeleccionada;
        if (ot is null || !ot.PendienteAprobacion) return;
        if (!_session.Puede(Permiso.AceptarFacturas)) return;   // red de seguridad: aceptar es exclusivo del jefe

        // Three outcomes: Cancel does nothing, No accepts the order only, and Yes accepts it and
        // then tries to invoice it.
        var r = System.Windows.MessageBox.Show(
            "¿Facturar ahora esta OT?\n\nSí: aceptar y crear la factura.\nNo: aceptar y facturar luego.",
            "Aceptar OT", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
        if (r == System.Windows.MessageBoxResult.Cancel) return;

        // Acceptance is saved before any invoicing, so a missing tax id or a failed invoice still
        // leaves the order accepted.
        await _otRepo.AceptarOrdenAsync(ot.Id, UsuarioSesion);

        if (r == System.Windows.MessageBoxResult.Yes)
        {
            var nif = _configService.Obtener().NifCif;
            // Without the workshop's tax id no invoice is attempted. The order stays accepted and
            // the user is warned.
            if (string.IsNullOrWhiteSpace(nif))
            {
                System.Windows.MessageBox.Show(
                    "No puedes facturar: falta el NIF/CIF del taller en Configuración.",
                    "Falta el NIF/CIF", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            else
            {
                try
                {
                    // EsNueva false means the order already had an invoice. That invoice is
                    // reported and no fiscal registration is repeated.
                    var emision = await _facturaRepo.EmitirOrdenAsync(ot.Id, UsuarioSesion, nif);
                    if (emision.EsNueva)
                    {
                        // RD 1007/2023 art. 13: registrar el alta en Veri*Factu.
                        var intento = await _verifactu.RegistrarAsync(emision.Factura);
                        // Only a newly issued invoice is registered. The notice text depends on
                        // that registration attempt.
                        Mensaje = "OT aceptada y facturada (" + emision.Factura.Numero + ")."
                            + Taller.App.Services.AvisoRegistroFiscal.Texto(intento);
                    }
                    else
                        Mensaje = "OT aceptada. Ya estaba facturada ("
                            + emision.Factura.Numero + "): no se emite otra.";
                }
                catch (Exception ex) when (ex is InvalidOperationException or Microsoft.EntityFrameworkCore.DbUpdateException)
                {
                    // Si la factura no se puede emitir, la OT ya quedó aceptada arriba y se avisa al usuario.
                    System.Windows.MessageBox.Show($"La OT se aceptó, pero no se pudo facturar: {ex.Message}",
                        "No se pudo facturar", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
        }

        // Reloading clears PendienteAprobacion on screen and updates the accept button.
        await RecargarOrdenSeleccionadaAsync();
    }

    /// <summary>Envía al cliente el enlace de seguimiento de su vehículo, por WhatsApp si se puede
    /// y, si no, por email. La primera vez asigna un token a la OT y registra el enlace en el servidor.</summary>
    [RelayCommand]
    private async Task EnviarSeguimientoAsync()
    {
        // Guard clauses run in order: a selected order, at least one usable channel for this
        // client, then an activated licence key.
        if (OrdenIdEdicion == 0) { Mensaje = "Selecciona primero una orden de trabajo."; return; }

        var cliente = OrdenSeleccionada?.Vehiculo?.Cliente;
        // WhatsApp counts as usable only with the licence feature, a configured service and a
        // client phone number. Email needs a configured service and a client email.
        var tieneWhatsApp = _licencia.TieneFuncion("WhatsApp") && _whatsApp.EstaConfigurado()
                            && !string.IsNullOrWhiteSpace(cliente?.Telefono);
        var tieneEmail = _notifService.EstaConfigurado() && !string.IsNullOrWhiteSpace(cliente?.Email);
        if (!tieneWhatsApp && !tieneEmail)
        {
            Mensaje = "Configura WhatsApp (Twilio) o SMTP y asegúrate de que el cliente tiene teléfono o email.";
            return;
        }
        if (string.IsNullOrWhiteSpace(_licencia.Info.Clave))
        {
            Mensaje = "Activa la licencia antes de enviar el enlace de seguimiento.";
            return;
        }

        var cfg = _configService.Obtener();
        var vehiculo = OrdenSeleccionada!.Vehiculo;
        var matricula = vehiculo?.Matricula ?? "";
        // The first send assigns the order a tracking token. Later sends reuse it, so the
        // customer's link stays the same.
        var token = await _otRepo.ObtenerOAsignarTokenSeguimientoAsync(OrdenIdEdicion);
        // The server registration comes first, and no message goes out unless it returns a link.
        var url = await _seguimiento.ActualizarAsync(
            _licencia.Info.Clave, token,
            $"OT #{OrdenIdEdicion}", cliente?.Nombre,
            vehiculo is null ? null : $"{vehiculo.Marca} {vehiculo.Modelo} · {vehiculo.Matricula}",
            EstadoActual.ToString(), cfg.NombreTaller);
        if (url is null)
        {
            Mensaje = "No se pudo registrar el seguimiento (sin conexión con el servidor). Inténtalo de nuevo.";
            return;
        }

        // WhatsApp primero; si falla, email.
        bool ok = false;
        string canal = "";
        string? motivo = null;
        // WhatsApp is tried first when it is usable. Email is tried if WhatsApp was not usable or
        // its send failed.
        if (tieneWhatsApp)
        {
            ok = await _whatsApp.EnviarSeguimientoAsync(cliente!.Telefono!, cliente.Nombre, matricula, url);
            canal = "WhatsApp (" + cliente!.Telefono + ")";
            if (!ok) motivo = _whatsApp.UltimoMotivoDeFallo;
        }
        if (!ok && tieneEmail)
        {
            ok = await _notifService.EnviarSeguimientoAsync(cliente!.Email!, cliente.Nombre, matricula, url);
            canal = "email (" + cliente!.Email + ")";
            // An email failure reason replaces the WhatsApp one. The WhatsApp reason is kept only
            // if email gives none.
            if (!ok) motivo = _notifService.UltimoMotivoDeFallo ?? motivo;
        }

        if (ok && _actividad is not null)
            await _actividad.RegistrarAsync("Envió enlace de seguimiento", $"OT #{OrdenIdEdicion} → {canal}");

        // The reload brings the newly stored token into OrdenSeleccionada.
        // AvisarDelCambioDeEstadoAsync reads it there to keep the portal in step. The message is
        // set afterwards.
        await RecargarOrdenSeleccionadaAsync();
        Mensaje = ok ? $"Enlace de seguimiento enviado por {canal}."
            : (motivo ?? "No se pudo enviar el enlace (revisa la configuración de WhatsApp/email).");
    }

    [RelayCommand]
    private async Task AgregarImagenAsync()
    {
        if (OrdenIdEdicion == 0)
        {
            Mensaje = "Guarda la orden de trabajo antes de añadir imágenes.";
            return;
        }

        // Only common image extensions are offered. The chosen path is handed to the repository
        // and the order is reloaded to show the image.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.bmp",
            Title = "Seleccionar imagen para la OT"
        };

        if (dialog.ShowDialog() == true)
        {
            await _otRepo.AgregarImagenAsync(OrdenIdEdicion, dialog.FileName);
            await RecargarOrdenSeleccionadaAsync();
        }
    }

    [RelayCommand]
    private Task AgregarLineaOTAsync() => CargaDatos.EnColaAsync(
        AgregarLineaOTCoreAsync,
        fallo => Mensaje = fallo);

    private async Task AgregarLineaOTCoreAsync()
    {
        // With no order open, one is created from the form first.
        if (OrdenIdEdicion == 0)
        {
            // Sin OT abierta se crea una nueva a partir del vehículo ya seleccionado: así se puede
            // apuntar un presupuesto rápido sin guardar antes.
            await GuardarOrdenCoreAsync();
            // If the save was refused (no vehicle, read-only licence), OrdenIdEdicion is still
            // zero. The save has already explained why, so this method stops quietly.
            if (OrdenIdEdicion == 0) return;   // GuardarOrdenCoreAsync ya avisó del motivo (sin vehículo, solo lectura…)
        }

        if (string.IsNullOrWhiteSpace(LineaDescripcion))
        {
            Mensaje = "La descripción de la línea es obligatoria.";
            return;
        }

        if (LineaCantidad <= 0)
        {
            Mensaje = "La cantidad debe ser mayor que cero.";
            return;
        }

        // Low stock on a material line is only a warning. The line is still added, and the ⚠
        // prefix lets the check further down keep this message.
        if (LineaTipo == TipoLineaOT.Material && ArticuloLineaSeleccionado is not null
            && ArticuloLineaSeleccionado.StockActual < LineaCantidad)
        {
            Mensaje = $"⚠ Stock insuficiente: hay {ArticuloLineaSeleccionado.StockActual:0.##} unidades " +
                      $"de \"{ArticuloLineaSeleccionado.Descripcion}\" y se solicitan {LineaCantidad:0.##}. " +
                      "La línea se añadirá igualmente.";
        }

        var articulo = ArticuloLineaSeleccionado;
        var nuevaLinea = new LineaOT
        {
            Tipo = LineaTipo,
            Descripcion = LineaDescripcion,
            Cantidad = LineaCantidad,
            PrecioUnitario = LineaPrecio,
            ArticuloId = articulo?.Id,
        };

        // A false result means the repository refused the line; the message treats that as an
        // invoiced order.
        if (!await _otRepo.AgregarLineaAsync(OrdenIdEdicion, nuevaLinea, _session.UsuarioActual?.Id))
        {
            Mensaje = "Esta OT ya está facturada: no se le pueden añadir líneas. " +
                      "Abre una OT nueva para el trabajo adicional.";
            return;
        }

        // Inputs are reset for the next line. Clearing the part does not restore the description
        // or price, because its change handler ignores null.
        LineaDescripcion = string.Empty;
        LineaCantidad = 1m;
        LineaPrecio = 0m;
        ArticuloLineaSeleccionado = null;

        // Keeps the stock warning visible. Any other earlier message is replaced by the
        // confirmation.
        if (string.IsNullOrEmpty(Mensaje) || !Mensaje.StartsWith("⚠"))
            Mensaje = "Línea añadida.";

        await RecargarOrdenSeleccionadaAsync();
    }

    [RelayCommand]
    private async Task GenerarManoObraDesdeTiemposAsync()
    {
        if (OrdenIdEdicion == 0)
        {
            Mensaje = "Guarda la OT antes de generar la mano de obra.";
            return;
        }

        // The labour-from-time dialog gets its own view model bound to the current order id.
        // Dialog result true means lines were added, so the order is reloaded.
        var vm = new ManoObraDesdeTiemposViewModel(_otRepo, _tiemposRepo, OrdenIdEdicion);
        var ventana = new Taller.App.Views.ManoObraDesdeTiemposWindow(vm)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        if (ventana.ShowDialog() == true)
        {
            Mensaje = "Mano de obra añadida desde los tiempos.";
            await RecargarOrdenSeleccionadaAsync();
        }
    }

    [RelayCommand]
    private Task EliminarLineaOTAsync(object? parametro) => CargaDatos.EnColaAsync(
        () => EliminarLineaOTCoreAsync(parametro),
        fallo => Mensaje = fallo);

    private async Task EliminarLineaOTCoreAsync(object? parametro)
    {
        if (parametro is not LineaOT linea)
        {
            return;
        }

        // False means the repository refused to remove the line; the message treats that as an
        // invoiced order.
        if (!await _otRepo.EliminarLineaAsync(linea.Id, _session.UsuarioActual?.Id))
        {
            Mensaje = "Esta OT ya está facturada: no se le pueden quitar líneas.";
            return;
        }
        await RecargarOrdenSeleccionadaAsync();
    }

    [RelayCommand]
    private async Task ImprimirParteAsync()
    {
        if (OrdenIdEdicion == 0)
        {
            Mensaje = "Selecciona una orden de trabajo.";
            return;
        }

        var cfg = _configService.Obtener();
        // Workshop header data for the document comes from the current configuration.
        // GenerarNotaEntregaAsync builds it the same way.
        var datos = new DatosTaller
        {
            Nombre = cfg.NombreTaller,
            NifCif = cfg.NifCif,
            Direccion = cfg.Direccion,
            Telefono = cfg.Telefono,
            LogoPath = cfg.LogoPathODefecto
        };
        // The repository returns the generated PDF path. UseShellExecute opens it with the
        // system's default program for that file type.
        var rutaPdf = await _otRepo.GenerarParteAsync(OrdenIdEdicion, datos);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(rutaPdf) { UseShellExecute = true });
        Mensaje = "Parte generado.";
    }

    [RelayCommand]
    private async Task EliminarImagenAsync(object? parametro)
    {
        if (parametro is not ImagenOT imagen)
        {
            return;
        }

        await _otRepo.EliminarImagenAsync(imagen.Id);
        await RecargarOrdenSeleccionadaAsync();
    }

    [RelayCommand]
    private void NuevoAviso()
    {
        // Resets the notice form. GuardarAvisoAsync also calls it after saving.
        VehiculoAviso = null;
        MatriculaTextoAviso = null;
        ClienteTextoAviso = null;
        DescripcionAviso = string.Empty;
    }

    [RelayCommand]
    private async Task GuardarAvisoAsync()
    {
        if (string.IsNullOrWhiteSpace(DescripcionAviso))
        {
            Mensaje = "La descripción del aviso es obligatoria.";
            return;
        }

        // Only the description is required. The vehicle is optional, and free-text plate and
        // client cover callers whose vehicle is not registered yet.
        var aviso = new AvisoPreorden
        {
            VehiculoId = VehiculoAviso?.Id,
            MatriculaTexto = MatriculaTextoAviso,
            ClienteTexto = ClienteTextoAviso,
            Descripcion = DescripcionAviso
        };

        await _avisoRepo.CrearAsync(aviso);
        Mensaje = "Aviso registrado correctamente.";
        NuevoAviso();
        await CargarAvisosAsync();
    }

    [RelayCommand]
    private async Task EliminarAvisoAsync(object? parametro)
    {
        if (parametro is not AvisoPreorden aviso)
            return;
        // The notice argument is checked before the permission, so a missing argument never
        // produces a permission message.
        if (!EsJefeORecepcionista)
        {
            Mensaje = "No tienes permiso para eliminar avisos de preorden.";
            return;
        }

        // Red de seguridad: confirmar antes de borrar el registro de la llamada.
        var confirma = System.Windows.MessageBox.Show(
            $"¿Eliminar el aviso de {aviso.ClienteTexto ?? aviso.Vehiculo?.Cliente?.Nombre ?? "este cliente"}? Se pierde el registro de la llamada.",
            "Eliminar aviso", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        // The dialog defaults to No, so pressing Enter keeps the notice.
        if (confirma != System.Windows.MessageBoxResult.Yes) return;

        await _avisoRepo.EliminarAsync(aviso.Id);
        // Free text is preferred over the linked vehicle's data. A null part becomes an empty
        // string in the concatenation.
        if (_actividad is not null)
            await _actividad.RegistrarAsync("Eliminó aviso de preorden",
                (aviso.ClienteTexto ?? aviso.Vehiculo?.Cliente?.Nombre) + " · "
                + (aviso.MatriculaTexto ?? aviso.Vehiculo?.Matricula));
        Mensaje = "Aviso eliminado.";
        await CargarAvisosAsync();
    }

    [RelayCommand]
    private async Task ConvertirAvisoEnOTAsync(object? parametro)
    {
        if (parametro is not AvisoPreorden aviso)
            return;

        // A notice without a linked vehicle cannot become an order, because the new order is
        // created for that vehicle.
        if (aviso.VehiculoId is null)
        {
            Mensaje = "Este aviso no tiene un vehículo asociado; no se puede convertir en OT.";
            return;
        }

        var creada = await _avisoRepo.ConvertirEnOTAsync(aviso.Id, aviso.VehiculoId.Value, UsuarioSesion);
        // A null result leaves the screen unchanged and sets no message.
        if (creada is not null)
        {
            Mensaje = "Aviso convertido en orden de trabajo.";
            await CargarAvisosAsync();
            await CargarOrdenesAsync();
            // Selecting the new order loads it into the form, if it passes the current list
            // filters.
            OrdenSeleccionada = OrdenesTrabajo.FirstOrDefault(o => o.Id == creada.Id);
        }
    }

    private async Task RecargarOrdenSeleccionadaAsync()
    {
        // OrdenIdEdicion is the fallback when nothing is selected, as right after an order has
        // been created.
        var ordenId = OrdenSeleccionada?.Id ?? OrdenIdEdicion;
        await CargarOrdenesAsync();
        // If the order no longer matches the search or filters, the selection becomes null and the
        // handler clears the form.
        OrdenSeleccionada = OrdenesTrabajo.FirstOrDefault(o => o.Id == ordenId);
    }

    public string VehiculoInfoText
    {
        get
        {
            if (VehiculoFormulario is null) return string.Empty;
            // Example: a vehicle with no year and 120000 km gives "MarcaModelo · Año — · 120,000
            // km" (or "120.000", depending on the culture's grouping). The VIN is added only when
            // present.
            var info = $"{VehiculoFormulario.MarcaModelo}  ·  Año {VehiculoFormulario.Anio?.ToString() ?? "—"}" +
                       $"  ·  {VehiculoFormulario.Km:N0} km";
            if (!string.IsNullOrWhiteSpace(VehiculoFormulario.Bastidor))
                info += $"  ·  VIN: {VehiculoFormulario.Bastidor}";
            return info;
        }
    }

    public bool MostrarInfoVehiculo => VehiculoFormulario is not null;

    /// <summary>
    /// Resumen de lo editado, en vivo, para que se vea en la cabecera aunque la ficha esté
    /// plegada: si no, al añadir material cuesta saber si el vehículo o la descripción siguen bien.
    /// </summary>
    public string ResumenFicha
    {
        get
        {
            if (VehiculoFormulario is null)
                return "Ficha de la OT — sin vehiculo asignado";

            // Empty plate, model or description values are skipped, so no stray separators appear.
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(VehiculoFormulario.Matricula))
                partes.Add(VehiculoFormulario.Matricula);
            if (!string.IsNullOrWhiteSpace(VehiculoFormulario.MarcaModelo))
                partes.Add(VehiculoFormulario.MarcaModelo);
            if (!string.IsNullOrWhiteSpace(DescripcionFormulario))
            {
                // Line breaks become spaces to keep the header on one line. Example: a
                // 75-character description shows its first 60 characters followed by "...".
                var desc = DescripcionFormulario.Replace("\r", " ").Replace("\n", " ").Trim();
                partes.Add(desc.Length > 60 ? desc[..60] + "..." : desc);
            }
            return string.Join("  ·  ", partes);
        }
    }

    public decimal TotalLineas => LineasOT.Sum(l => l.Subtotal);

    /// <summary>
    /// Each line uses its own VAT rate, or 21 % when none is set. Example: a subtotal of 100 with
    /// no rate gives 121, and 100 at 10 % gives 110.
    /// </summary>
    public decimal TotalLineasConIva => LineasOT.Sum(l => l.Subtotal * (1m + (l.TipoIVALinea ?? IvaPorDefecto) / 100m));

    public decimal TotalHorasRegistradas => RegistrosTiempoOT.Sum(r => r.HorasCalculadas);

    public bool MostrarTiemposOT => RegistrosTiempoOT.Count > 0;

    /// <summary>
    /// Name recorded on creations, state changes and invoices. When nobody is logged in, the
    /// operating-system user name is used.
    /// </summary>
    private string UsuarioSesion => _session.UsuarioActual?.NombreUsuario ?? Environment.UserName;

    private const decimal IvaPorDefecto = 21m;

    /// <summary>
    /// Only form fields are reset here. The detail collections are cleared by
    /// OnOrdenSeleccionadaChanged. Setting OrdenIdEdicion to 0 marks the next save as a new order.
    /// </summary>
    private void LimpiarFormularioOrden()
    {
        OrdenIdEdicion = 0;
        VehiculoFormulario = null;
        DescripcionFormulario = string.Empty;
        FechaEntregaEstimadaFormulario = null;
        NotasInternas = null;
        KmEntradaFormulario = null;
        EsGarantia = false;
        CosteGarantia = null;
        EstadoActual = EstadoOT.Pendiente;
    }

    [RelayCommand]
    private async Task NotificarVehiculoListoAsync()
    {
        if (OrdenSeleccionada is null) { Mensaje = "Selecciona una OT."; return; }
        var email = OrdenSeleccionada.Vehiculo?.Cliente?.Email;
        if (string.IsNullOrWhiteSpace(email)) { Mensaje = "El cliente no tiene email registrado."; return; }

        // Manual email notice; unlike AvisarDelCambioDeEstadoAsync, it ignores the notification
        // settings and does not try WhatsApp.
        var ok = await _notifService.EnviarVehiculoListoAsync(
            email,
            OrdenSeleccionada.Vehiculo!.Cliente!.Nombre,
            OrdenSeleccionada.Vehiculo.Matricula);

        Mensaje = ok ? "Email de vehículo listo enviado." : (_notifService.UltimoMotivoDeFallo
            ?? "No se pudo enviar. Verifica la configuración SMTP.");
    }

    [RelayCommand]
    private async Task NotificarTrabajoIniciadoAsync()
    {
        if (OrdenSeleccionada is null) { Mensaje = "Selecciona una OT."; return; }
        var email = OrdenSeleccionada.Vehiculo?.Cliente?.Email;
        if (string.IsNullOrWhiteSpace(email)) { Mensaje = "El cliente no tiene email registrado."; return; }

        // Sends the order description along with the client name and plate.
        var ok = await _notifService.EnviarTrabajoIniciadoAsync(
            email,
            OrdenSeleccionada.Vehiculo!.Cliente!.Nombre,
            OrdenSeleccionada.Vehiculo.Matricula,
            OrdenSeleccionada.Descripcion);

        Mensaje = ok ? "Email de trabajo iniciado enviado." : (_notifService.UltimoMotivoDeFallo
            ?? "No se pudo enviar. Verifica la configuración SMTP.");
    }

    [RelayCommand]
    private async Task GenerarNotaEntregaAsync()
    {
        if (OrdenIdEdicion == 0) { Mensaje = "Selecciona primero una OT."; return; }

        var cfg = _configService.Obtener();
        var datos = new DatosTaller
        {
            Nombre = cfg.NombreTaller,
            NifCif = cfg.NifCif,
            Direccion = cfg.Direccion,
            Telefono = cfg.Telefono,
            LogoPath = cfg.LogoPathODefecto
        };

        var ruta = await _otRepo.GenerarNotaEntregaAsync(OrdenIdEdicion, datos);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true });
        Mensaje = "Nota de entrega generada.";
    }

    [RelayCommand]
    private void AbrirFichaRecepcion()
    {
        if (OrdenIdEdicion == 0) { Mensaje = "Guarda la OT antes de abrir la ficha de recepción."; return; }
        // The entry kilometres from the form are passed along, so the intake sheet can use the
        // value even before the order is saved again.
        var win = new Taller.App.Views.FichaRecepcionVehiculoWindow(
            OrdenIdEdicion, _fichaRepo, _configService, KmEntradaFormulario)
        { Owner = System.Windows.Application.Current.MainWindow };
        win.ShowDialog();
    }

    /// <summary>
    /// Convierte las líneas de la OT en una factura vinculada. El cliente sale del vehículo
    /// de la OT. Si la OT ya tenía factura, pide confirmación antes de emitir otra; al terminar
    /// navega a la factura.
    /// </summary>
    [RelayCommand]
    private Task FacturarOTAsync() => CargaDatos.EnColaAsync(
        FacturarOTCoreAsync,
        fallo => Mensaje = fallo);

    private async Task FacturarOTCoreAsync()
    {
        // Red de seguridad: comprobar el permiso aquí también.
        if (!_session.Puede(Permiso.Facturacion))
        {
            Mensaje = "No tienes permiso para facturar.";
            return;
        }

        // Invoicing needs both a saved order and a loaded selection, because the client, lines and
        // state are read from them.
        if (OrdenIdEdicion == 0 || OrdenSeleccionada is null)
        {
            Mensaje = "Selecciona primero una orden de trabajo.";
            return;
        }

        // The client comes from the order's vehicle. A vehicle without a client cannot be
        // invoiced.
        var clienteId = OrdenSeleccionada.Vehiculo?.ClienteId;
        if (clienteId is null)
        {
            Mensaje = "La OT no tiene cliente asociado. Asegúrate de que el vehículo tiene cliente.";
            return;
        }

        if (LineasOT.Count == 0)
        {
            Mensaje = "La OT no tiene líneas de trabajo. Añade materiales o mano de obra antes de facturar.";
            return;
        }

        // Orders waiting for the boss's approval are blocked outright, unlike unfinished ones,
        // which only need a confirmation.
        if (OrdenSeleccionada.PendienteAprobacion)
        {
            Mensaje = "Esta OT está pendiente del visto bueno del jefe: no se puede facturar hasta que la acepte.";
            return;
        }

        // Facturar una OT aún sin terminar es válido; se avisa y se confirma, pero no se bloquea.
        if (OrdenSeleccionada.Estado is EstadoOT.Pendiente or EstadoOT.EnCurso)
        {
            var seguir = System.Windows.MessageBox.Show(
                $"Esta OT está «{OrdenSeleccionada.Estado}» (aún sin terminar).\n\n¿Facturarla de todas formas?",
                "OT sin terminar", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            if (seguir != System.Windows.MessageBoxResult.Yes) return;
        }

        // Si ya tenía factura, avisar antes de emitir otra (normalmente no toca).
        bool duplicarAPosta = false;
        // If an invoice already exists, the user must explicitly confirm a second one. Declining
        // jumps to the existing invoice instead.
        var existente = await _facturaRepo.FacturaDeOrdenAsync(OrdenIdEdicion);
        if (existente is not null)
        {
            var respuesta = System.Windows.MessageBox.Show(
                $"Esta OT ya tiene la factura {existente.Numero}.\n\n" +
                "¿Crear OTRA factura de todas formas? (Normalmente no; para corregir una factura, usa una rectificativa.)",
                "La OT ya está facturada", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            if (respuesta != System.Windows.MessageBoxResult.Yes)
            {
                Mensaje = $"OT ya facturada ({existente.Numero}).";
                NavegarAFacturaId?.Invoke(existente.Id);
                return;
            }
            // The confirmed duplicate is passed to the repository, so it does not answer with the
            // existing invoice.
            duplicarAPosta = true;
        }

        // The workshop's tax id is required for every invoice, and this is checked only after the
        // duplicate prompt.
        var nifTaller = _configService.Obtener().NifCif ?? "";
        if (string.IsNullOrWhiteSpace(nifTaller))
        {
            Mensaje = "Configura el NIF/CIF del taller en Configuración antes de facturar (obligatorio para Veri*Factu).";
            return;
        }

        // Líneas de la OT copiadas en la factura, con su IVA por línea; sin descuento propio se
        // aplica el del cliente.
        var descuentoCli = OrdenSeleccionada.Vehiculo?.Cliente?.DescuentoPorcentaje ?? 0m;
        // A line's own discount wins, otherwise the client's discount applies. Example: the client
        // has 5 %; a line with no discount gets 5 %, a line with 0 keeps 0. Lines are numbered
        // 0..n-1 in display order.
        var lineas = LineasOT.Select((l, i) => new LineaFactura
        {
            Descripcion = l.Descripcion,
            Cantidad = l.Cantidad,
            PrecioUnitario = l.PrecioUnitario,
            DescuentoPorcentaje = l.DescuentoPorcentaje ?? descuentoCli,
            TipoIVALinea = l.TipoIVALinea,
            Orden = i,
        }).ToList();

        // Si todas las líneas con IVA propio comparten el mismo tipo, se pasa como resumen; si no, ninguno.
        var tiposIva = lineas.Select(l => l.TipoIVALinea).Where(t => t.HasValue)
            .Select(t => t!.Value).Distinct().ToList();
        // Example: line rates 21, 21 and none give a summary of 21. Rates 21 and 10 give no
        // summary.
        decimal? ivaResumen = tiposIva.Count == 1 ? tiposIva[0] : null;

        var emision = await _facturaRepo.EmitirDesdeOrdenesAsync(
            new[] { OrdenIdEdicion }, clienteId.Value, null, lineas,
            FormaPago.Tarjeta, null, 0m, UsuarioSesion, nifTaller, duplicarAPosta, ivaResumen);
        // The repository may still report an existing invoice. In that case no registration takes
        // place, and the user is taken to that invoice.
        if (!emision.EsNueva)
        {
            // Doble guardia: la OT ya estaba facturada.
            Mensaje = $"Esta OT ya estaba facturada ({emision.Factura.Numero}): no se emite otra.";
            NavegarAFacturaId?.Invoke(emision.Factura.Id);
            return;
        }
        // RD 1007/2023 art. 13: registrar el alta en Veri*Factu.
        var intento = await _verifactu.RegistrarAsync(emision.Factura);
        // The registration attempt's outcome is appended to the success message.
        Mensaje = "Factura " + emision.Factura.Numero + " creada correctamente."
            + Taller.App.Services.AvisoRegistroFiscal.Texto(intento);

        // Siempre a la factura: revisar, editar lo justo y emitir o enviar por email.
        NavegarAFacturaId?.Invoke(emision.Factura.Id);
    }

    /// <summary>
    /// Selecciona una OT concreta (p.ej. la recién creada desde Preórdenes) y carga su
    /// ficha para seguir trabajando en ella desde Órdenes de trabajo.
    /// </summary>
    public async Task SeleccionarOTIdAsync(int id)
    {
        // Waits for the initial load, so the list and lookups exist, then reloads so a freshly
        // created order is included before it is selected.
        await Cargando;
        await CargarOrdenesAsync();
        OrdenSeleccionada = OrdenesTrabajo.FirstOrDefault(o => o.Id == id);
    }
}
