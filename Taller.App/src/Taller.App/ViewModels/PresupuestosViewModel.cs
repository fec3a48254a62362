/*
 * Drives the quote screen once InicializarAsync has loaded clients, vehicles, articles and
 * templates. Selecting a quote copies it into the *Formulario fields and the Lineas collection.
 * Edits are totalled locally with Impuestos, and GuardarPresupuestoAsync rebuilds the quote from
 * the form and sends it to PresupuestoRepository. Several property-change handlers depend on each
 * other: choosing a client fills VehiculosCliente, and PresupuestoIdEdicion decides whether the
 * form counts as new. State changes, duplication, approval links and conversion to a work order
 * each call the repository and then reload the selection.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// Presupuestos: lista y búsqueda, alta y edición con líneas (a mano, de artículo o de plantilla),
/// estados, duplicar, caducar, borrar, PDF, envío al cliente para aprobarlo y paso a OT.
/// </summary>
public partial class PresupuestosViewModel : ObservableObject
{
    private readonly PresupuestoRepository _presupuestoRepo;
    private readonly PlantillaPresupuestoRepository _plantillaRepo;
    private readonly AprobacionTokenRepository _aprobacionRepo;
    private readonly ClienteRepository _clienteRepo;
    private readonly VehiculoRepository _vehiculoRepo;
    private readonly ArticuloRepository _articuloRepo;
    private readonly ConfiguracionTallerService _configService;
    private readonly SessionService _session;
    private readonly LicenciaService _licencia;
    private readonly NotificacionService _notificacion;
    private readonly WhatsAppService _whatsApp;
    /// <summary>
    /// Task of the first load. Public entry points await it, so their lookups in
    /// ClientesDisponibles and the vehicle list do not run against empty collections.
    /// </summary>
    private readonly Task _inicializacion;
    /// <summary>
    /// Every vehicle, loaded once; VehiculosCliente is filtered from this list whenever the client
    /// changes.
    /// </summary>
    private List<Vehiculo> _vehiculos = new();

    private const string AvisoSoloLectura = "Suscripción caducada. Tus datos están a salvo; renueva para volver a crear " +
                                            "documentos (mientras, puedes consultar y exportar).";

    public ObservableCollection<Presupuesto> Presupuestos { get; } = new();
    public ObservableCollection<Cliente> ClientesDisponibles { get; } = new();
    public ObservableCollection<Vehiculo> VehiculosCliente { get; } = new();
    public ObservableCollection<Articulo> ArticulosDisponibles { get; } = new();
    public ObservableCollection<PlantillaPresupuesto> Plantillas { get; } = new();
    public ObservableCollection<LineaPresupuesto> Lineas { get; } = new();
    public ObservableCollection<CambioEstadoPresupuesto> HistorialEstados { get; } = new();
    public List<string> FiltrosEstado { get; } = new[] { "Todos" }
        .Concat(Enum.GetValues<EstadoPresupuesto>().Select(e => EnumDesc(e))).ToList();
    public Array FormasPago { get; } = Enum.GetValues(typeof(FormaPago));
    public Array TiposLinea { get; } = Enum.GetValues(typeof(TipoLineaOT));

    [ObservableProperty] private string busqueda = string.Empty;
    [ObservableProperty] private string filtroEstadoSeleccionado = "Todos";
    [ObservableProperty] private bool listaTruncada;
    [ObservableProperty] private Presupuesto? presupuestoSeleccionado;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EsNuevo))] private int presupuestoIdEdicion;
    [ObservableProperty] private Cliente? clienteFormulario;
    [ObservableProperty] private Vehiculo? vehiculoFormulario;
    [ObservableProperty] private DateTime? fechaValidezFormulario = DateTime.Today.AddDays(15);
    [ObservableProperty] private FormaPago formaPagoFormulario;
    [ObservableProperty] private decimal porcentajeIVAFormulario = 21;
    [ObservableProperty] private string? observacionesFormulario;
    [ObservableProperty] private decimal subtotalCalculado;
    [ObservableProperty] private decimal totalIVACalculado;
    [ObservableProperty] private decimal totalCalculado;
    [ObservableProperty] private Articulo? articuloLineaSeleccionado;
    [ObservableProperty] private PlantillaPresupuesto? plantillaSeleccionada;
    [ObservableProperty] private string nombrePlantilla = string.Empty;
    [ObservableProperty] private string? mensaje;

    public bool EsNuevo => PresupuestoIdEdicion == 0;

    /// <summary>Editable mientras no esté aceptado, rechazado ni convertido en OT (lo mismo que exige el repositorio).</summary>
    public bool PuedeEditar => PresupuestoSeleccionado is null ||
        (PresupuestoSeleccionado.Estado is not (EstadoPresupuesto.Aceptado or EstadoPresupuesto.Rechazado)
         && PresupuestoSeleccionado.OrdenTrabajoId is null);

    /// <summary>El presupuesto ya tiene OT: se puede ir a ella.</summary>
    public bool TieneOT => PresupuestoSeleccionado?.OrdenTrabajoId is not null;

    /// <summary>Lo pone la pantalla contenedora: abre la OT indicada en Órdenes de trabajo.</summary>
    public Action<int>? NavegarAOTId { get; set; }

    /// <summary>
    /// Name recorded on creations and state changes; without a logged-in user the operating-system
    /// user name is used.
    /// </summary>
    private string UsuarioSesion => _session.UsuarioActual?.NombreUsuario ?? Environment.UserName;

    public PresupuestosViewModel(PresupuestoRepository presupuestoRepo, PlantillaPresupuestoRepository plantillaRepo,
        AprobacionTokenRepository aprobacionRepo, ClienteRepository clienteRepo, VehiculoRepository vehiculoRepo,
        ArticuloRepository articuloRepo, ConfiguracionTallerService configService, SessionService session,
        LicenciaService licencia, NotificacionService notificacion, WhatsAppService whatsApp)
    {
        _presupuestoRepo = presupuestoRepo;
        _plantillaRepo = plantillaRepo;
        _aprobacionRepo = aprobacionRepo;
        _clienteRepo = clienteRepo;
        _vehiculoRepo = vehiculoRepo;
        _articuloRepo = articuloRepo;
        _configService = configService;
        _session = session;
        _licencia = licencia;
        _notificacion = notificacion;
        _whatsApp = whatsApp;
        // Queued through CargaDatos and kept, so a failure goes to Mensaje and later calls can
        // still await completion.
        _inicializacion = CargaDatos.EnColaAsync(InicializarAsync, fallo => Mensaje = fallo);
    }

    private static string EnumDesc(Enum e)
        => e.GetType().GetField(e.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? e.ToString();

    private async Task InicializarAsync()
    {
        var clientes = await _clienteRepo.BuscarAsync(string.Empty);
        ClientesDisponibles.Clear();
        foreach (var c in clientes) ClientesDisponibles.Add(c);
        // Kept in a private list rather than bound, because the form only shows the selected
        // client's vehicles.
        _vehiculos = await _vehiculoRepo.ListarAsync();
        var articulos = await _articuloRepo.BuscarAsync(null);
        ArticulosDisponibles.Clear();
        foreach (var a in articulos) ArticulosDisponibles.Add(a);
        await CargarPlantillasAsync();
        // Templates and the quote list load last; CargarAsync reads the current search and filter
        // fields.
        await CargarAsync();
    }

    private async Task CargarPlantillasAsync()
    {
        var plantillas = await _plantillaRepo.ListarAsync();
        Plantillas.Clear();
        foreach (var p in plantillas) Plantillas.Add(p);
    }

    private async Task CargarAsync()
    {
        EstadoPresupuesto? estado = FiltroEstadoSeleccionado == "Todos"
            ? null
            : Enum.GetValues<EstadoPresupuesto>().Cast<EstadoPresupuesto?>().FirstOrDefault(e => EnumDesc(e!.Value) == FiltroEstadoSeleccionado);
        var lista = await _presupuestoRepo.BuscarAsync(Busqueda, estado);
        Presupuestos.Clear();
        foreach (var p in lista) Presupuestos.Add(p);
        // Reaching LimiteLista is taken as a sign that the repository cut the list short. A count
        // exactly equal to the limit sets the flag even when there were no more matches.
        ListaTruncada = lista.Count >= PresupuestoRepository.LimiteLista;
    }

    // La búsqueda espera 300 ms sin teclear antes de consultar.
    private CancellationTokenSource? _ctsBusqueda;

    partial void OnBusquedaChanged(string value)
    {
        // Each keystroke cancels the previous wait. Typing "abc" quickly starts three delays, and
        // only the last one reaches CargarAsync.
        _ctsBusqueda?.Cancel();
        _ctsBusqueda = new CancellationTokenSource();
        _ = DebounceCargarAsync(_ctsBusqueda.Token);
    }

    private async Task DebounceCargarAsync(CancellationToken token)
    {
        try
        {
            // A cancellation during the delay throws and is swallowed below. Once the delay ends,
            // the load is queued like any other.
            await Task.Delay(300, token);
            await CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
        }
        catch (OperationCanceledException) { /* sustituido por un cambio posterior */ }
    }

    partial void OnFiltroEstadoSeleccionadoChanged(string value)
        => _ = CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);

    [RelayCommand]
    private Task Buscar() => CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);

    public async Task SeleccionarPresupuestoIdAsync(int id)
    {
        // Waits for the first load so the id is looked up in a filled list. An id outside the
        // current search and filter leaves nothing selected.
        await _inicializacion;
        await RecargarSeleccionAsync(id);
    }

    /// <summary>Presupuesto nuevo para un cliente (y su vehículo), pedido desde Clientes.</summary>
    public async Task IniciarNuevoParaAsync(int clienteId, int? vehiculoId)
    {
        await _inicializacion;
        // Clears the form first. In read-only licence mode NuevoPresupuesto only shows the
        // warning, so nothing is filled in.
        NuevoPresupuesto();
        if (_licencia.SoloLectura) return;
        // The client must be set before the vehicle: its change handler fills VehiculosCliente,
        // which the vehicle lookup then searches.
        ClienteFormulario = ClientesDisponibles.FirstOrDefault(c => c.Id == clienteId);
        if (vehiculoId is not null)
            VehiculoFormulario = VehiculosCliente.FirstOrDefault(v => v.Id == vehiculoId);
    }

    private async Task RecargarSeleccionAsync(int id)
    {
        await CargarAsync();
        // An id not found in the reloaded list sets the selection to null, which clears the form.
        PresupuestoSeleccionado = Presupuestos.FirstOrDefault(p => p.Id == id);
    }

    [RelayCommand]
    private void NuevoPresupuesto()
    {
        if (_licencia.SoloLectura) { Mensaje = AvisoSoloLectura; return; }
        PresupuestoSeleccionado = null;
        LimpiarFormulario();
    }

    partial void OnPresupuestoSeleccionadoChanged(Presupuesto? value)
    {
        Lineas.Clear();
        HistorialEstados.Clear();
        if (value is null)
        {
            LimpiarFormulario();
        }
        else
        {
            // Set first, so EsNuevo is already false when assigning ClienteFormulario runs its
            // handler and the form is treated as an existing quote.
            PresupuestoIdEdicion = value.Id;
            ClienteFormulario = ClientesDisponibles.FirstOrDefault(c => c.Id == value.ClienteId);
            // Runs after the client is set, because only the client handler fills
            // VehiculosCliente.
            VehiculoFormulario = VehiculosCliente.FirstOrDefault(v => v.Id == value.VehiculoId);
            FechaValidezFormulario = value.FechaValidez;
            FormaPagoFormulario = value.FormaPago;
            // This assignment can recompute totals over a half-filled Lineas; the stored totals
            // assigned below replace that result.
            PorcentajeIVAFormulario = value.PorcentajeIVA;
            ObservacionesFormulario = value.Observaciones;
            foreach (var l in value.Lineas.OrderBy(l => l.Orden)) Lineas.Add(l);
            foreach (var h in value.HistorialEstados.OrderBy(h => h.Fecha)) HistorialEstados.Add(h);
            SubtotalCalculado = value.Subtotal;
            TotalIVACalculado = value.TotalIVA;
            TotalCalculado = value.Total;
        }
        // PuedeEditar and TieneOT are computed properties with no backing field, so the view is
        // notified of them by hand.
        OnPropertyChanged(nameof(PuedeEditar));
        OnPropertyChanged(nameof(TieneOT));
    }

    partial void OnClienteFormularioChanged(Cliente? value)
    {
        VehiculosCliente.Clear();
        if (value is null) return;
        // Only the chosen client's vehicles are offered; a null client leaves the list empty.
        foreach (var v in _vehiculos.Where(v => v.ClienteId == value.Id)) VehiculosCliente.Add(v);
        // En uno nuevo se toma la forma de pago del cliente.
        if (EsNuevo) FormaPagoFormulario = value.FormaPago;
    }

    /// <summary>
    /// Changing the VAT rate updates the totals immediately, without using the recalculate command.
    /// </summary>
    partial void OnPorcentajeIVAFormularioChanged(decimal value) => RecalcularTotales();

    private void LimpiarFormulario()
    {
        // Reset first so EsNuevo is true before the client and the other fields are cleared.
        PresupuestoIdEdicion = 0;
        ClienteFormulario = null;
        VehiculoFormulario = null;
        FechaValidezFormulario = DateTime.Today.AddDays(15);
        FormaPagoFormulario = default;
        PorcentajeIVAFormulario = 21;
        ObservacionesFormulario = null;
        Lineas.Clear();
        HistorialEstados.Clear();
        // Recalculates over an empty Lineas, so all three totals become zero.
        RecalcularTotales();
    }

    /// <summary>Añade el artículo elegido o, si no hay, una línea en blanco para escribirla.</summary>
    [RelayCommand]
    private void AgregarLinea()
    {
        // Each new line starts with the current client's discount, or 0 when no client is chosen.
        var descuento = ClienteFormulario?.DescuentoPorcentaje ?? 0m;
        var art = ArticuloLineaSeleccionado;
        // Orden is the current count: with three lines, the new one gets 3, one past the last
        // index.
        Lineas.Add(art is null
            ? new LineaPresupuesto { Tipo = TipoLineaOT.ManoDeObra, Cantidad = 1, DescuentoPorcentaje = descuento, Orden = Lineas.Count }
            : new LineaPresupuesto
            {
                Tipo = TipoLineaOT.Material, ArticuloId = art.Id, Descripcion = art.Descripcion, Cantidad = 1,
                PrecioUnitario = art.PrecioVenta, TipoIVALinea = art.TipoIVA, DescuentoPorcentaje = descuento,
                Orden = Lineas.Count
            });
        // Cleared so the next click adds a blank line unless another article is picked.
        ArticuloLineaSeleccionado = null;
        RecalcularTotales();
    }

    [RelayCommand]
    private void EliminarLinea(object? parametro)
    {
        if (parametro is not LineaPresupuesto linea) return;
        Lineas.Remove(linea);
        RecalcularTotales();
    }

    /// <summary>Los mismos cálculos que el repositorio al guardar (<see cref="Impuestos"/>).</summary>
    [RelayCommand]
    private void RecalcularTotales()
    {
        // Each line's Subtotal is rewritten first, because the sum below reads it.
        foreach (var l in Lineas) l.Subtotal = Impuestos.SubtotalLinea(l);
        SubtotalCalculado = Lineas.Sum(l => l.Subtotal);
        // The VAT total is the sum of the quotas returned by Impuestos.Desglosar, with
        // PorcentajeIVAFormulario passed as the quote's rate.
        TotalIVACalculado = Impuestos.Desglosar(Lineas, PorcentajeIVAFormulario).Sum(d => d.Cuota);
        TotalCalculado = SubtotalCalculado + TotalIVACalculado;
    }

    [RelayCommand]
    private async Task GuardarPresupuestoAsync()
    {
        if (ClienteFormulario is null) { Mensaje = "Selecciona un cliente."; return; }
        if (Lineas.Count == 0) { Mensaje = "Añade al menos una línea."; return; }
        // A single bad line blocks the whole save. A zero price is allowed; a negative one is not.
        if (Lineas.Any(l => string.IsNullOrWhiteSpace(l.Descripcion) || l.Cantidad <= 0 || l.PrecioUnitario < 0))
        { Mensaje = "Todas las líneas deben tener descripción, cantidad mayor que cero y precio no negativo."; return; }

        // Líneas nuevas, sin Id: el repositorio las reemplaza en bloque.
        var datos = new Presupuesto
        {
            ClienteId = ClienteFormulario.Id,
            VehiculoId = VehiculoFormulario?.Id,
            FechaValidez = FechaValidezFormulario,
            FormaPago = FormaPagoFormulario,
            PorcentajeIVA = PorcentajeIVAFormulario,
            Observaciones = ObservacionesFormulario,
            Estado = EstadoPresupuesto.Borrador,
            Lineas = Lineas.Select((l, i) => new LineaPresupuesto
            {
                Tipo = l.Tipo, ArticuloId = l.ArticuloId, Descripcion = l.Descripcion, Cantidad = l.Cantidad,
                PrecioUnitario = l.PrecioUnitario, DescuentoPorcentaje = l.DescuentoPorcentaje,
                TipoIVALinea = l.TipoIVALinea, Orden = i
            }).ToList()
        };

        try
        {
            if (EsNuevo)
            {
                // The read-only licence blocks only creation; edits to existing quotes still go
                // through.
                if (_licencia.SoloLectura) { Mensaje = AvisoSoloLectura; return; }
                var creado = await _presupuestoRepo.CrearAsync(datos, UsuarioSesion);
                Mensaje = $"Presupuesto {creado.Numero} creado.";
                await RecargarSeleccionAsync(creado.Id);
                return;
            }

            var id = PresupuestoIdEdicion;
            // Passes the Version read when the quote was loaded. A false result means the
            // repository refused the edit.
            if (!await _presupuestoRepo.ActualizarAsync(id, datos, PresupuestoSeleccionado?.Version))
            {
                Mensaje = "Este presupuesto ya no se puede modificar (aceptado, rechazado o convertido en OT).";
                return;
            }
            Mensaje = "Presupuesto guardado.";
            await RecargarSeleccionAsync(id);
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
        {
            Mensaje = "Otro usuario modificó este presupuesto mientras lo editabas. Se han recargado sus datos; " +
                      "revisa y vuelve a guardar.";
            // Reloading replaces the form with the stored data, discarding the unsaved edits.
            await RecargarSeleccionAsync(PresupuestoIdEdicion);
        }
        catch (InvalidOperationException ex)
        {
            Mensaje = ex.Message;
        }
    }

    [RelayCommand]
    private async Task CambiarEstadoAsync(EstadoPresupuesto nuevoEstado)
    {
        if (EsNuevo) { Mensaje = "Selecciona primero un presupuesto."; return; }
        var id = PresupuestoIdEdicion;
        // The id is read before the call so the reload targets the same quote.
        await _presupuestoRepo.CambiarEstadoAsync(id, nuevoEstado, UsuarioSesion);
        Mensaje = "Estado actualizado a " + EnumDesc(nuevoEstado) + ".";
        await RecargarSeleccionAsync(id);
    }

    [RelayCommand]
    private async Task DuplicarAsync()
    {
        if (EsNuevo) { Mensaje = "Selecciona primero un presupuesto."; return; }
        try
        {
            var copia = await _presupuestoRepo.DuplicarAsync(PresupuestoIdEdicion, UsuarioSesion);
            // A null copy means the source no longer exists. Other refusals arrive as
            // InvalidOperationException, whose message is shown.
            if (copia is null) { Mensaje = "No se encuentra el presupuesto."; return; }
            Mensaje = $"Duplicado como {copia.Numero}.";
            await RecargarSeleccionAsync(copia.Id);
        }
        catch (InvalidOperationException ex) { Mensaje = ex.Message; }
    }

    [RelayCommand]
    private async Task CaducarVencidosAsync()
    {
        // n is the number of quotes marked as expired, and it decides which message appears.
        var n = await _presupuestoRepo.CaducarVencidosAsync(UsuarioSesion);
        Mensaje = n == 0 ? "No hay presupuestos vencidos." : $"{n} presupuesto(s) vencido(s) marcados como caducados.";
        await CargarAsync();
    }

    [RelayCommand]
    private async Task EliminarAsync()
    {
        if (EsNuevo) { Mensaje = "Selecciona primero un presupuesto."; return; }
        if (MessageBox.Show("¿Eliminar este presupuesto? Esta acción no se puede deshacer.", "Confirmar eliminación",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // False means the repository kept the quote, for example one already accepted or linked to
        // a work order.
        if (!await _presupuestoRepo.EliminarAsync(PresupuestoIdEdicion))
        {
            Mensaje = "Solo se pueden eliminar presupuestos en borrador sin OT; los demás se conservan y se pueden rechazar.";
            return;
        }
        Mensaje = "Presupuesto eliminado.";
        // Clearing the selection also clears the form, through the selection handler.
        PresupuestoSeleccionado = null;
        await CargarAsync();
    }

    private DatosTaller DatosDelTaller()
    {
        var cfg = _configService.Obtener();
        // Workshop details for the PDF are read from the configuration on each call, so changed
        // settings apply to the next document.
        return new DatosTaller { Nombre = cfg.NombreTaller, NifCif = cfg.NifCif, Direccion = cfg.Direccion, Telefono = cfg.Telefono, Email = cfg.Email, LogoPath = cfg.LogoPathODefecto };
    }

    [RelayCommand]
    private async Task GenerarPdfAsync()
    {
        if (EsNuevo) { Mensaje = "Selecciona primero un presupuesto."; return; }
        var ruta = await _presupuestoRepo.GenerarPdfAsync(PresupuestoIdEdicion, DatosDelTaller());
        Mensaje = "PDF generado: " + Path.GetFileName(ruta);
        // UseShellExecute opens the file with the viewer associated with its type.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true }); }
        catch { /* el PDF está guardado; solo falla abrir el visor */ }
    }

    /// <summary>
    /// Envía al cliente (email y/o WhatsApp) los enlaces para aceptar o rechazar el presupuesto. Los
    /// atiende AprobacionHttpService en la IP pública y el puerto de la configuración.
    /// </summary>
    [RelayCommand]
    private async Task EnviarParaAprobacionAsync()
    {
        var p = PresupuestoSeleccionado;
        if (EsNuevo || p is null) { Mensaje = "Guarda y selecciona primero un presupuesto."; return; }
        // Checked on the loaded copy: a quote already linked to a work order is refused even if it
        // is still marked as a draft.
        if (p.Estado != EstadoPresupuesto.Borrador || p.OrdenTrabajoId is not null)
        { Mensaje = "Solo se envían para aprobar los presupuestos en borrador."; return; }

        var cfg = _configService.Obtener();
        if (string.IsNullOrWhiteSpace(cfg.IpPublicaAprobacion))
        { Mensaje = "Configura la IP pública y el puerto de aprobación en Configuración del taller."; return; }

        var email = p.Cliente?.Email;
        var telefono = p.Cliente?.Telefono;
        // Each channel needs both the client's contact detail and the configured service. Either
        // channel alone is enough to continue.
        var porEmail = !string.IsNullOrWhiteSpace(email) && _notificacion.EstaConfigurado();
        var porWhatsApp = !string.IsNullOrWhiteSpace(telefono) && _whatsApp.EstaConfigurado();
        if (!porEmail && !porWhatsApp)
        {
            Mensaje = "No hay cómo enviarlo: el cliente necesita email (con el correo configurado) o teléfono (con WhatsApp configurado).";
            return;
        }

        // The token is created before any send, so it exists even when both channels then fail.
        var token = await _aprobacionRepo.CrearAsync(p.Id);
        // Both links share the /aprobacion/{token} path on the configured address and port, ending
        // in /aceptar or /rechazar.
        var baseUrl = $"http://{cfg.IpPublicaAprobacion.Trim()}:{cfg.PuertoAprobacion}/aprobacion/{token.Token}";
        var urlAceptar = baseUrl + "/aceptar";
        var urlRechazar = baseUrl + "/rechazar";
        var nombre = p.Cliente?.Nombre ?? string.Empty;

        var enviados = new List<string>();
        var fallos = new List<string>();
        if (porEmail)
        {
            if (await _notificacion.EnviarPresupuestoParaAprobarAsync(email!, nombre, p.Numero, p.Total, p.FechaValidez, urlAceptar, urlRechazar))
                enviados.Add("email a " + email);
            else
                fallos.Add(_notificacion.UltimoMotivoDeFallo ?? "No se pudo enviar el email.");
        }
        if (porWhatsApp)
        {
            if (await _whatsApp.EnviarPresupuestoAsync(telefono!, nombre, p.Numero, p.Total, urlAceptar, urlRechazar))
                enviados.Add("WhatsApp a " + telefono);
            else
                fallos.Add(_whatsApp.UltimoMotivoDeFallo ?? "No se pudo enviar el WhatsApp.");
        }

        // Successes and failures are reported together. If only the email worked, the text names
        // the email and then gives the WhatsApp failure reason.
        Mensaje = (enviados.Count > 0 ? "Enviado para aprobar por " + string.Join(" y ", enviados) + ". " : "")
                  + string.Join(" ", fallos);
    }

    [RelayCommand]
    private async Task ConvertirEnOTAsync()
    {
        if (EsNuevo) { Mensaje = "Selecciona primero un presupuesto."; return; }
        // A quote that already has a work order just opens it instead of creating another.
        if (TieneOT) { AbrirOT(); return; }
        if (MessageBox.Show("¿Crear una orden de trabajo con este presupuesto? Quedará aceptado y vinculado a ella.",
                "Convertir en OT", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            var id = PresupuestoIdEdicion;
            var ot = await _presupuestoRepo.ConvertirEnOTAsync(id, UsuarioSesion);
            Mensaje = $"Creada la OT #{ot.Id}.";
            // Reloaded before navigating, so this screen shows the quote as linked when the user
            // returns.
            await RecargarSeleccionAsync(id);
            NavegarAOTId?.Invoke(ot.Id);
        }
        catch (InvalidOperationException ex) { Mensaje = ex.Message; }
    }

    [RelayCommand]
    private void AbrirOT()
    {
        // The pattern match skips navigation when there is no selection or no linked work order.
        if (PresupuestoSeleccionado?.OrdenTrabajoId is int otId) NavegarAOTId?.Invoke(otId);
    }

    [RelayCommand]
    private void CargarDesdePlantilla(object? param)
    {
        // A template passed as the command parameter wins over the combo selection; with neither,
        // nothing happens.
        if ((param as PlantillaPresupuesto ?? PlantillaSeleccionada) is not { } plantilla) return;
        if (!PuedeEditar) { Mensaje = "Este presupuesto ya no se puede modificar."; return; }
        var descuento = ClienteFormulario?.DescuentoPorcentaje ?? 0m;
        // Template lines are appended after the current ones, in their stored order. A template
        // discount above zero is kept; otherwise the client's discount applies. For example, 0 in
        // the template with a 10 % client discount gives 10.
        foreach (var l in plantilla.Lineas.OrderBy(x => x.Orden))
            Lineas.Add(new LineaPresupuesto
            {
                Descripcion = l.Descripcion, Cantidad = l.Cantidad, PrecioUnitario = l.PrecioUnitario,
                DescuentoPorcentaje = l.DescuentoPorcentaje > 0 ? l.DescuentoPorcentaje : descuento, Orden = Lineas.Count
            });
        RecalcularTotales();
        Mensaje = $"Plantilla '{plantilla.Nombre}' cargada ({plantilla.Lineas.Count} líneas). Guarda el presupuesto para conservarlas.";
    }

    [RelayCommand]
    private async Task GuardarComoPlantillaAsync()
    {
        if (string.IsNullOrWhiteSpace(NombrePlantilla)) { Mensaje = "Escribe un nombre para la plantilla."; return; }
        if (Lineas.Count == 0) { Mensaje = "Añade líneas antes de guardar como plantilla."; return; }
        // Only description, quantity, price, discount and position go into the template; the
        // lines' type, article and VAT rate are not stored.
        var lineas = Lineas.Select((l, i) => new LineaPlantillaPresupuesto
        {
            Descripcion = l.Descripcion, Cantidad = l.Cantidad, PrecioUnitario = l.PrecioUnitario,
            DescuentoPorcentaje = l.DescuentoPorcentaje, Orden = i
        }).ToList();
        await _plantillaRepo.CrearAsync(NombrePlantilla.Trim(), lineas);
        Mensaje = $"Plantilla '{NombrePlantilla.Trim()}' guardada.";
        // The name field is cleared after use, and the template list is reloaded so it includes
        // the new entry.
        NombrePlantilla = string.Empty;
        await CargarPlantillasAsync();
    }

    [RelayCommand]
    private async Task EliminarPlantillaAsync(object? param)
    {
        if ((param as PlantillaPresupuesto ?? PlantillaSeleccionada) is not { } plantilla) return;
        if (MessageBox.Show($"¿Eliminar la plantilla '{plantilla.Nombre}'?", "Eliminar plantilla",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The list is reloaded from the repository rather than having the item removed locally.
        await _plantillaRepo.EliminarAsync(plantilla.Id);
        await CargarPlantillasAsync();
    }
}
