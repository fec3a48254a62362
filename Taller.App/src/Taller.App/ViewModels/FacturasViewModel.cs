/*
 * Backs the invoicing screen. It lists invoices filtered by search text and state, and builds
 * either a full invoice or a simplified ticket from finished or delivered work orders or from
 * hand-entered lines. It emits that document through FacturaRepository and registers it with
 * VerifactuService, then handles state changes, payments, rectifying invoices, annulment of a
 * Veri*Factu record, exports and sending by email or WhatsApp. FacturaIdEdicion is the shared
 * switch: 0 marks an unsaved draft, and any other value means a stored invoice whose lines and
 * totals were copied in by OnFacturaSeleccionadaChanged, which the emission commands refuse to
 * alter. Selecting an invoice, clearing the form and choosing a client cascade through the
 * generated property-change hooks, so the order of assignments matters. After each write the list
 * is reloaded and the affected invoice is reselected by id, with status text going to Mensaje.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

public partial class FacturasViewModel : ObservableObject
{
    private readonly FacturaRepository _facturaRepo;
    private readonly OrdenTrabajoRepository _otRepo;
    private readonly ClienteRepository _clienteRepo;
    private readonly ConfiguracionTallerService _configService;
    private readonly SessionService _session;
    private readonly LicenciaService _licencia;
    private readonly VerifactuService _verifactu;
    private readonly WhatsAppService _whatsApp;
    private readonly MediaRelayService _mediaRelay;
    private readonly ExcelExportService _excel;
    /// <summary>
    /// Optional dependency: when it is null, the email and WhatsApp senders skip the activity log
    /// and still send.
    /// </summary>
    private readonly ActividadService? _actividad;

    /// <summary>
    /// The six most recent years, newest first: in year Y this yields Y, Y-1, … Y-5, so the default
    /// AnoExport below is the first entry.
    /// </summary>
    public int[] AnosExport { get; } = Enumerable.Range(DateTime.Today.Year - 5, 6).Reverse().ToArray();
    public string[] TrimestresExport { get; } = { "Todo el año", "1T", "2T", "3T", "4T" };
    [ObservableProperty] private int anoExport = DateTime.Today.Year;
    [ObservableProperty] private string trimestreExport = "Todo el año";

    /// <summary>Trimestre elegido para la exportación, o null si es todo el año.</summary>
    private int? TrimestreElegido => TrimestreExport is "1T" or "2T" or "3T" or "4T"
        ? int.Parse(TrimestreExport.Substring(0, 1)) : null;

    /// <summary>
    /// The on-screen list, which is rebuilt in place by CargarAsync so bindings keep the same
    /// collection instance.
    /// </summary>
    public ObservableCollection<Factura> Facturas { get; } = new();
    public ObservableCollection<Cliente> ClientesDisponibles { get; } = new();
    /// <summary>
    /// Work orders that can be invoiced, each wrapped in a check item whose Seleccionado flag
    /// drives CargarLineasDesdeOrdenes and the consistency check in GuardarFacturaAsync.
    /// </summary>
    public ObservableCollection<OrdenTrabajoCheckItem> OrdenesDisponibles { get; } = new();
    /// <summary>
    /// Holds either the lines of the draft being built or, after a selection, the selected
    /// invoice's own LineaFactura objects.
    /// </summary>
    public ObservableCollection<LineaFactura> Lineas { get; } = new();
    public ObservableCollection<CambioEstadoFactura> HistorialEstados { get; } = new();
    public List<string> FiltrosEstado { get; } = new[] { "Todos" }
        .Concat(Enum.GetValues<EstadoFactura>().Select(e => EnumDesc(e))).ToList();
    public Array FormasPago { get; } = Enum.GetValues(typeof(FormaPago));
    /// <summary>
    /// Only these three media are offered for registering a payment, while FormasPago lists every
    /// FormaPago value for the invoice itself.
    /// </summary>
    public FormaPago[] MediosDeCobro { get; } = { FormaPago.Contado, FormaPago.Tarjeta, FormaPago.Transferencia };

    [ObservableProperty] private string busqueda = string.Empty;

    /// <summary>
    /// Reads the DescriptionAttribute of the enum member through reflection and falls back to the
    /// member name when there is none.
    /// </summary>
    private static string EnumDesc(Enum e)
    {
        var fi = e.GetType().GetField(e.ToString());
        var attr = fi?.GetCustomAttribute<DescriptionAttribute>();
        return attr?.Description ?? e.ToString();
    }
    [ObservableProperty] private string filtroEstadoSeleccionado = "Todos";
    [ObservableProperty] private Factura? facturaSeleccionada;
    /// <summary>
    /// 0 means a new, unsaved document, and any other value is the id of the stored invoice shown
    /// in the form.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EsFacturaNueva))] private int facturaIdEdicion;
    [ObservableProperty] private Cliente? clienteFormulario;
    [ObservableProperty] private string? destinatarioFormulario;
    [ObservableProperty] private FormaPago formaPagoFormulario = FormaPago.Contado;
    [ObservableProperty] private DateTime? fechaVencimientoFormulario;
    /// <summary>
    /// 21 is also the value LimpiarFormulario restores, and it is handed to Impuestos.Desglosar
    /// together with the lines.
    /// </summary>
    [ObservableProperty] private decimal porcentajeIVAFormulario = 21;
    [ObservableProperty] private decimal porcentajeIRPFFormulario;
    /// <summary>
    /// These four totals are either computed by RecalcularTotales for a draft or copied as stored
    /// from the selected invoice.
    /// </summary>
    [ObservableProperty] private decimal subtotalCalculado;
    [ObservableProperty] private decimal totalIVACalculado;
    [ObservableProperty] private decimal totalIRPFCalculado;
    [ObservableProperty] private decimal totalCalculado;
    [ObservableProperty] private decimal importeCobro;
    /// <summary>Modo de emisión: true = ticket/factura simplificada (sin destinatario); false = factura completa con cliente.</summary>
    [ObservableProperty] private bool modoSimplificado;
    /// <summary>Se muestra el selector de cliente solo en factura completa (en tickets no hay destinatario).</summary>
    public bool MostrarClienteSelector => !ModoSimplificado;
    /// <summary>
    /// Raised when the repository returned as many rows as FacturaRepository.LimiteLista, meaning
    /// more matches may exist beyond the shown list.
    /// </summary>
    [ObservableProperty] private bool listaTruncada;
    /// <summary>
    /// Single status line overwritten by every command, including failures reported by the queued
    /// loads.
    /// </summary>
    [ObservableProperty] private string? mensaje;
    /// <summary>Medio en el que se realiza el cobro al registrarlo.</summary>
    [ObservableProperty] private FormaPago medioDeCobro;

    /// <summary>
    /// Ids of the work orders whose lines were last loaded, kept sorted ascending; an empty list
    /// means the lines were not loaded from work orders since the form was last cleared.
    /// </summary>
    private List<int> _ordenesCargadasEnLineas = new();

    public bool EsFacturaNueva => FacturaIdEdicion == 0;

    /// <summary>Usuario de la sesión activa, o el del sistema si no hay sesión.</summary>
    private string UsuarioSesion => _session.UsuarioActual?.NombreUsuario ?? Environment.UserName;

    /// <summary>
    /// La búsqueda espera 300 ms sin cambios antes de recargar: así no se lanza una consulta
    /// por cada tecla. La recarga pasa por CargaDatos.EnColaAsync para que no se solapen consultas.
    /// </summary>
    partial void OnBusquedaChanged(string value)
    {
        // Cancelling the previous token aborts its pending 300 ms wait, so a burst of keystrokes
        // ends in one reload for the last value only.
        _ctsBusqueda?.Cancel();
        _ctsBusqueda = new System.Threading.CancellationTokenSource();
        // Fire-and-forget: the keystroke handler returns at once, and cancellation is absorbed
        // inside DebounceCargarAsync.
        _ = DebounceCargarAsync(_ctsBusqueda.Token);
    }

    /// <summary>
    /// Shared between successive keystrokes so that each new one can cancel the wait started by the
    /// one before.
    /// </summary>
    private System.Threading.CancellationTokenSource? _ctsBusqueda;

    private async Task DebounceCargarAsync(System.Threading.CancellationToken token)
    {
        try
        {
            // Task.Delay throws OperationCanceledException when the token is cancelled during the
            // wait, which skips the reload.
            await Task.Delay(300, token);
            await CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
        }
        catch (OperationCanceledException) { /* sustituido por un cambio posterior */ }
    }

    /// <summary>
    /// Dependencies are injected; only ActividadService may be omitted.
    /// </summary>
    public FacturasViewModel(FacturaRepository facturaRepo, OrdenTrabajoRepository otRepo,
        ClienteRepository clienteRepo, ConfiguracionTallerService configService,
        SessionService session, LicenciaService licencia, VerifactuService verifactu,
        WhatsAppService whatsApp, MediaRelayService mediaRelay, ExcelExportService excel,
        ActividadService? actividad = null)
    {
        _facturaRepo = facturaRepo;
        _otRepo = otRepo;
        _clienteRepo = clienteRepo;
        _configService = configService;
        _session = session;
        _licencia = licencia;
        _verifactu = verifactu;
        _whatsApp = whatsApp;
        _mediaRelay = mediaRelay;
        _excel = excel;
        _actividad = actividad;
        // The first load is queued rather than awaited, because a constructor cannot await; any
        // failure text is shown through Mensaje.
        _ = CargaDatos.EnColaAsync(InicializarAsync, fallo => Mensaje = fallo);
    }

    /// <summary>
    /// Clients are loaded before anything else because OnFacturaSeleccionadaChanged and
    /// CargarLineasDesdeOrdenes look the client up in ClientesDisponibles and leave it null when it
    /// is not there.
    /// </summary>
    private async Task InicializarAsync()
    {
        // Límite explícito: un taller con muchos clientes debe ver su lista completa al facturar.
        var clientes = await _clienteRepo.BuscarAsync(null, int.MaxValue);
        ClientesDisponibles.Clear();
        foreach (var c in clientes) ClientesDisponibles.Add(c);
        await CargarOrdenesDisponiblesAsync();
        await CargarAsync();
    }

    private async Task CargarOrdenesDisponiblesAsync()
    {
        // Límite explícito: todas las OTs facturables deben aparecer.
        var finalizadas = await _otRepo.BuscarAsync(null, EstadoOT.Finalizado, null, int.MaxValue);
        var entregadas = await _otRepo.BuscarAsync(null, EstadoOT.Entregado, null, int.MaxValue);
        // Rebuilding the list creates new check items, so ticks placed on the previous items are
        // discarded.
        OrdenesDisponibles.Clear();
        // Las OT pendientes de aprobación no se facturan hasta que acepte el cliente.
        foreach (var ot in finalizadas.Concat(entregadas).Where(o => !o.PendienteAprobacion)
                     .OrderByDescending(o => o.FechaCreacion))
            OrdenesDisponibles.Add(new OrdenTrabajoCheckItem(ot));
    }

    private async Task CargarAsync()
    {
        EstadoFactura? estado = FiltroEstadoSeleccionado == "Todos"
            ? null : Enum.GetValues<EstadoFactura>().FirstOrDefault(e => EnumDesc(e) == FiltroEstadoSeleccionado);
        // No limit is passed here, so the repository's default applies, which is what LimiteLista
        // on the next lines refers to.
        var lista = await _facturaRepo.BuscarAsync(Busqueda, estado);
        Facturas.Clear();
        foreach (var f in lista) Facturas.Add(f);
        ListaTruncada = lista.Count >= FacturaRepository.LimiteLista;
    }

    /// <summary>True cuando la factura seleccionada se envió a la AEAT y aún no está anulada: solo entonces tiene sentido "anular un registro enviado por error".</summary>
    public bool PuedeAnularRegistroVerifactu =>
        FacturaSeleccionada is { } f && f.EstadoEnvioAEAT is (EstadoEnvioAEAT.Enviado or EstadoEnvioAEAT.AceptadoConErrores) && f.Estado != EstadoFactura.Anulada;

    /// <summary>
    /// Runs the load immediately, without the debounce or the queue used for typed search text.
    /// </summary>
    [RelayCommand]
    private async Task BuscarAsync() => await CargarAsync();

    [RelayCommand]
    private async Task NuevaFacturaAsync()
    {
        // Con la suscripción caducada solo se puede consultar y exportar.
        if (_licencia.SoloLectura) { Mensaje = "Suscripción caducada. Tus datos están a salvo; renueva para volver a crear documentos (mientras, puedes consultar y exportar)."; return; }
        // Clearing the selection fires OnFacturaSeleccionadaChanged only if something was
        // selected, so LimpiarFormulario is also called explicitly to reset the form either way.
        FacturaSeleccionada = null;
        ModoSimplificado = false;
        LimpiarFormulario();
        // The work-order list is refreshed so the new draft offers the current invoiceable orders.
        await CargarOrdenesDisponiblesAsync();
    }

    /// <summary>
    /// Nuevo ticket / factura simplificada: prepara el formulario en modo simplificado para emitir el ticket directamente.
    /// </summary>
    [RelayCommand]
    private void NuevoTicket()
    {
        if (_licencia.SoloLectura) { Mensaje = "Suscripción caducada. Tus datos están a salvo; renueva para volver a crear documentos (mientras, puedes consultar y exportar)."; return; }
        // Unlike NuevaFacturaAsync, the work-order list is not reloaded, because the simplified
        // path in GuardarFacturaAsync never uses work orders.
        FacturaSeleccionada = null;
        ModoSimplificado = true;
        LimpiarFormulario();
    }

    [RelayCommand]
    private void CargarLineasDesdeOrdenes()
    {
        // Facturar sobre una factura ya emitida machacaría su hash y rompería su registro
        // Veri*Factu y la cascada de huellas de todas las posteriores
        if (FacturaIdEdicion != 0) { Mensaje = "Una factura ya emitida no se puede modificar; crea una nueva."; return; }
        // The existing lines are cleared before the selection is checked, so hand-added lines are
        // replaced and an empty selection leaves no lines.
        Lineas.Clear();
        var seleccionadas = OrdenesDisponibles.Where(o => o.Seleccionado).ToList();
        if (seleccionadas.Count == 0) { Mensaje = "Selecciona al menos una orden de trabajo."; return; }
        // Se recuerdan las OTs cargadas para comprobar al emitir que la selección no ha cambiado.
        _ordenesCargadasEnLineas = seleccionadas.Select(o => o.OrdenTrabajo.Id).OrderBy(id => id).ToList();

        // Client and recipient come only from the first ticked order's vehicle.
        var primerVehiculo = seleccionadas.FirstOrDefault()?.OrdenTrabajo.Vehiculo;
        // The pattern only checks that ClienteId is set; the client is filled in only if none was
        // chosen, and it stays null if that id is not in ClientesDisponibles. Assigning it
        // triggers OnClienteFormularioChanged, which sets due date and IRPF for this draft.
        if (primerVehiculo?.ClienteId is int cid && ClienteFormulario is null)
            ClienteFormulario = ClientesDisponibles.FirstOrDefault(c => c.Id == primerVehiculo.ClienteId);
        // El destinatario (aseguradora) lo arrastra el vehículo
        if (primerVehiculo?.Seguro is string seguro && string.IsNullOrWhiteSpace(DestinatarioFormulario))
            DestinatarioFormulario = seguro;

        // Takes the warranty date of the first ticked order whose vehicle warranty runs to today
        // or later; when none qualifies, the result is default(DateTime) and no warning is shown.
        var garantiaVigente = seleccionadas
            .Where(o => o.OrdenTrabajo.Vehiculo?.GarantiaHasta is { } g && g >= DateTime.Today)
            .Select(o => o.OrdenTrabajo.Vehiculo!.GarantiaHasta!.Value).FirstOrDefault();
        if (garantiaVigente != default)
            Mensaje = $"⚠ El vehículo tiene garantía vigente hasta {garantiaVigente:dd/MM/yyyy}. Comprueba si el trabajo está cubierto.";

        // Descuento preferente del cliente: se aplica a las líneas que no traen el suyo
        var descuentoCliente = ClienteFormulario?.DescuentoPorcentaje ?? 0m;

        // Conserva el orden de las líneas de cada OT
        var orden = 0;
        // The counter runs across all ticked orders: if the first has three lines and the second
        // has two, Orden goes 0, 1, 2, then 3, 4.
        foreach (var item in seleccionadas)
        {
            // A null line discount takes the client's discount, but an explicit 0 stays 0: with a
            // client at 10, a null discount becomes 10 while 0 remains 0.
            if (item.OrdenTrabajo.Lineas.Count > 0)
            {
                foreach (var l in item.OrdenTrabajo.Lineas.OrderBy(l => l.Orden))
                    Lineas.Add(new LineaFactura
                    {
                        Descripcion = l.Descripcion,
                        Cantidad = l.Cantidad,
                        PrecioUnitario = l.PrecioUnitario,
                        DescuentoPorcentaje = l.DescuentoPorcentaje ?? descuentoCliente,
                        TipoIVALinea = l.TipoIVALinea,   // cada pieza lleva su IVA al facturar
                        Orden = orden++,
                    });
            }
            else
            {
                // An order without lines contributes one placeholder line at price 0, which passes
                // validation (only negative prices are rejected) and is meant to be priced by
                // hand.
                Lineas.Add(new LineaFactura
                {
                    Descripcion = $"OT #{item.OrdenTrabajo.Id} - {item.OrdenTrabajo.Descripcion}",
                    Cantidad = 1,
                    PrecioUnitario = 0m,
                    DescuentoPorcentaje = descuentoCliente,
                    Orden = orden++,
                });
            }
        }

        // Totals are computed once, after all lines exist.
        RecalcularTotales();
    }

    /// <summary>
    /// The new line is appended at the end of the order sequence, and totals are not recalculated
    /// until the next recalculation.
    /// </summary>
    [RelayCommand]
    private void AgregarLinea() => Lineas.Add(new LineaFactura { Descripcion = string.Empty, Cantidad = 1, Orden = Lineas.Count });

    [RelayCommand]
    private void EliminarLinea(object? parametro)
    {
        // The command parameter arrives untyped from the view, and anything other than a line is
        // ignored.
        if (parametro is not LineaFactura linea) return;
        Lineas.Remove(linea);
        RecalcularTotales();
    }

    /// <summary>
    /// Totals change only when this runs: after loading lines from orders, removing a line,
    /// choosing a client on a draft, or invoking the command from the view.
    /// </summary>
    [RelayCommand]
    private void RecalcularTotales()
    {
        // Motor único de impuestos (Domain/Impuestos): cada línea con su PROPIO tipo de IVA,
        // sobre su base NETA (cantidad × precio − descuento). La cuota total es la suma del IVA
        // redondeado de cada tipo. El total es lo que se cobra.
        foreach (var l in Lineas) l.Subtotal = Impuestos.SubtotalLinea(l);
        SubtotalCalculado = Lineas.Sum(l => l.Subtotal);
        TotalIVACalculado = Impuestos.Desglosar(Lineas, PorcentajeIVAFormulario).Sum(d => d.Cuota);
        // IRPF applies to the whole net subtotal, not per line: a subtotal of 200.00 at 15 %
        // withholds 30.00, so the total is 200.00 plus the IVA minus 30.00.
        TotalIRPFCalculado = Impuestos.Redondear(SubtotalCalculado * PorcentajeIRPFFormulario / 100m);
        TotalCalculado = SubtotalCalculado + TotalIVACalculado - TotalIRPFCalculado;
    }

    [RelayCommand]
    private async Task GuardarFacturaAsync()
    {
        // A stored invoice is never re-saved; only a draft (id 0) can be emitted.
        if (FacturaIdEdicion != 0) { Mensaje = "Una factura ya emitida no se puede modificar; crea una nueva."; return; }
        if (Lineas.Count == 0) { Mensaje = "Añade al menos una línea."; return; }
        // Línea a cero o negativa: en una factura corrompe la cascada y la cuadratura contable.
        if (Lineas.Any(l => l.Cantidad <= 0 || l.PrecioUnitario < 0))
        { Mensaje = "Todas las líneas deben tener cantidad mayor que cero y precio no negativo."; return; }

        // El NIF del emisor (el del taller) es obligatorio para la huella Veri*Factu.
        var nifEmisor = _configService.Obtener().NifCif ?? "";
        if (string.IsNullOrWhiteSpace(nifEmisor))
        { Mensaje = "Configura el NIF/CIF del taller en Configuración antes de facturar (es obligatorio para Veri*Factu; sin él la huella no es válida)."; return; }

        // The ticket path needs no client and ignores the ticked work orders; it passes a copy of
        // the lines, creates the ticket, registers it and shows the registration notice appended
        // to the message.
        if (ModoSimplificado)
        {
            var ticket = await _facturaRepo.CrearSimplificadaAsync(DestinatarioFormulario, Lineas.ToList(),
                PorcentajeIVAFormulario, PorcentajeIRPFFormulario, FormaPagoFormulario, UsuarioSesion,
                nifEmisor);
            var resultadoTicket = await _verifactu.RegistrarAsync(ticket);
            Mensaje = "Ticket " + ticket.Numero + " creado correctamente." + AvisoRegistroFiscal.Texto(resultadoTicket);
            // Continuar tras emitir: vuelve a la factura completa para la siguiente operación
            ModoSimplificado = false;
            // The reload uses the current search and state filters; if they hide the new document,
            // the selection ends up null and the form is cleared.
            await RecargarSeleccionAsync(ticket.Id);
            return;
        }

        if (ClienteFormulario is null) { Mensaje = "Selecciona un cliente."; return; }

        // Si se cambian las OTs marcadas después de cargar las líneas, se exige «Cargar líneas» otra vez
        // para que la factura refleje exactamente la selección.
        var seleccionadas = OrdenesDisponibles.Where(o => o.Seleccionado).Select(o => o.OrdenTrabajo.Id).OrderBy(id => id).ToList();
        if (_ordenesCargadasEnLineas.Count > 0 && !seleccionadas.SequenceEqual(_ordenesCargadasEnLineas))
        { Mensaje = "Has cambiado las OTs marcadas después de cargar las líneas. Pulsa «Cargar líneas» otra vez para que la factura refleje exactamente las OTs seleccionadas."; return; }

        // When the lines were typed by hand rather than loaded, the currently ticked orders are
        // sent, which may be none.
        var idsAEmitir = _ordenesCargadasEnLineas.Count > 0 ? _ordenesCargadasEnLineas : seleccionadas;

        var emision = await _facturaRepo.EmitirDesdeOrdenesAsync(
            idsAEmitir,
            ClienteFormulario.Id,
            DestinatarioFormulario,
            Lineas.ToList(),
            FormaPagoFormulario,
            FechaVencimientoFormulario,
            PorcentajeIRPFFormulario,
            UsuarioSesion,
            nifEmisor,
            porcentajeIVA: PorcentajeIVAFormulario);

        // A result that is not new carries the existing invoice holding the blocking order; the
        // lists are refreshed and that invoice is shown instead.
        if (!emision.EsNueva)
        {
            // Alguna OT ya estaba facturada: no se emite ninguna factura nueva.
            Mensaje = $"La OT #{emision.OrdenBloqueante} ya está facturada ({emision.Factura!.Numero}): " +
                      $"no se ha emitido ninguna factura nueva. Quita esa OT de la selección para facturar el resto.";
            await CargarOrdenesDisponiblesAsync();
            await RecargarSeleccionAsync(emision.Factura.Id);
            return;
        }
        // Registro Veri*Factu: huella encadenada + envío a Hacienda.
        var resultado = await _verifactu.RegistrarAsync(emision.Factura!);
        Mensaje = "Factura " + emision.Factura!.Numero + " creada correctamente." + AvisoRegistroFiscal.Texto(resultado);
        // The order list is reloaded from the repository after emission so it matches the new
        // state.
        await CargarOrdenesDisponiblesAsync();
        await RecargarSeleccionAsync(emision.Factura.Id);
    }

    [RelayCommand]
    private async Task CambiarEstadoAsync(EstadoFactura nuevoEstado)
    {
        if (FacturaIdEdicion == 0) { Mensaje = "Selecciona primero una factura."; return; }
        // The permission is needed only for annulment; any other state change is allowed to every
        // user.
        if (nuevoEstado == EstadoFactura.Anulada && !_session.Puede(Permiso.AnularFacturas)) { Mensaje = "No tienes permiso para anular facturas."; return; }

        // Una factura con registro Veri*Factu no se corrige anulándola: lo correcto de cara fiscal suele ser
        // emitir una rectificativa. Se avisa explícitamente antes de anularla.
        if (nuevoEstado == EstadoFactura.Anulada && FacturaSeleccionada is { EsHistorica: false, HashActual: not null, TipoFactura: not TipoFactura.Simplificada } registrada
            && System.Windows.MessageBox.Show(
                "Esta factura ya tiene registro Veri*Factu. Anularla NO la corrige de cara a Hacienda: lo correcto suele ser emitir una " +
                "FACTURA RECTIFICATIVA.\n\n¿Anular de todas formas?", "Anular una factura registrada",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;
        // The change is attributed to the session user, and the invoice is then reselected so its
        // updated state and history are shown.
        await _facturaRepo.CambiarEstadoAsync(FacturaIdEdicion, nuevoEstado, UsuarioSesion);
        Mensaje = "Estado actualizado a " + EnumDesc(nuevoEstado) + ".";
        await RecargarSeleccionAsync(FacturaIdEdicion);
    }

    [RelayCommand]
    private async Task RegistrarCobroAsync()
    {
        if (FacturaIdEdicion == 0) { Mensaje = "Selecciona primero una factura."; return; }
        // Zero and negative amounts are stopped here before reaching the repository.
        if (ImporteCobro <= 0) { Mensaje = "Indica un importe de cobro válido."; return; }
        var resultado = await _facturaRepo.RegistrarCobroAsync(FacturaIdEdicion, DateTime.Now, ImporteCobro, UsuarioSesion, MedioDeCobro);
        // Only a registered payment clears the amount and reloads; every other outcome keeps the
        // form as it was.
        switch (resultado)
        {
            case ResultadoCobro.Registrado:
                Mensaje = "Cobro registrado correctamente.";
                ImporteCobro = 0;
                await RecargarSeleccionAsync(FacturaIdEdicion);
                break;
            case ResultadoCobro.FacturaAnulada:
                Mensaje = "No se puede registrar el cobro: la factura está anulada.";
                break;
            case ResultadoCobro.YaEstabaSaldada:
                Mensaje = "Esta factura ya está cobrada por completo.";
                break;
            case ResultadoCobro.FacturaNoEncontrada:
                Mensaje = "No se encuentra la factura.";
                break;
            // Any result not listed above is reported as an invalid amount.
            default:
                Mensaje = "Indica un importe de cobro válido.";
                break;
        }
    }

    [RelayCommand]
    private async Task ExportarFacturaEAsync()
    {
        if (FacturaIdEdicion == 0) { Mensaje = "Selecciona primero una factura."; return; }
        var cfg = _configService.Obtener();
        // The workshop NIF/CIF is required before the FacturaE file is built.
        if (string.IsNullOrWhiteSpace(cfg.NifCif)) { Mensaje = "Configura el NIF/CIF del taller en Configuración antes de generar FacturaE."; return; }
        var datos = new DatosTaller { Nombre = cfg.NombreTaller, NifCif = cfg.NifCif, Direccion = cfg.Direccion, Telefono = cfg.Telefono, Email = cfg.Email };
        var ruta = await _facturaRepo.ExportarFacturaEAsync(FacturaIdEdicion, datos);
        Mensaje = "FacturaE generada: " + Path.GetFileName(ruta);
        // Opens the folder containing the generated file through the shell, not the file itself.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.GetDirectoryName(ruta)!) { UseShellExecute = true });
    }

    /// <summary>Exporta el libro de facturas en Excel con formato, filtrando por el año/trimestre elegidos.</summary>
    [RelayCommand]
    private async Task ExportarLibroExcelAsync()
    {
        // Each of the three ledger exports needs ExportarContable and filters by AnoExport plus
        // TrimestreElegido, where null means the whole year.
        if (!_session.Puede(Permiso.ExportarContable)) { Mensaje = "No tienes permiso para exportar para la gestoría."; return; }
        AbrirArchivo(await _facturaRepo.ExportarLibroFacturasExcelAsync(AnoExport, TrimestreElegido, _excel), "Libro de facturas (Excel)");
    }

    /// <summary>Exporta los asientos contables para la gestoría, del año/trimestre elegido.</summary>
    [RelayCommand]
    private async Task ExportarAsientosAsync()
    {
        if (!_session.Puede(Permiso.ExportarContable)) { Mensaje = "No tienes permiso para exportar para la gestoría."; return; }
        var cfg = _configService.Obtener();
        // The accounting account codes come from the workshop configuration on every export, so
        // configuration changes apply without reopening the screen.
        var cuentas = new CuentasContables(cfg.CuentaClientes, cfg.CuentaVentas, cfg.CuentaIvaRepercutido, cfg.CuentaRetencionesIRPF);
        AbrirArchivo(await _facturaRepo.ExportarAsientosContablesAsync(AnoExport, TrimestreElegido, cuentas), "Asientos para la gestoría");
    }

    [RelayCommand]
    private async Task ExportarLibroCsvAsync()
    {
        if (!_session.Puede(Permiso.ExportarContable)) { Mensaje = "No tienes permiso para exportar para la gestoría."; return; }
        AbrirArchivo(await _facturaRepo.ExportarLibroContabilidadAsync(AnoExport, TrimestreElegido), "Libro de IVA (CSV)");
    }

    /// <summary>
    /// The message is set before the launch attempt, so the user learns where the file is even when
    /// no program opens it.
    /// </summary>
    private void AbrirArchivo(string ruta, string que)
    {
        Mensaje = que + " generado: " + Path.GetFileName(ruta);
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true }); }
        catch { /* el archivo está guardado; solo falla abrir la aplicación */ }
    }

    [RelayCommand]
    private async Task ExportarCsvAsync()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV (separado por punto y coma)|*.csv",
            FileName = $"Facturas_{DateTime.Today:yyyy-MM-dd}.csv"
        };
        // Cancelling the dialog exports nothing.
        if (dlg.ShowDialog() != true) return;
        // Respeta los filtros (búsqueda + estado) pidiendo un límite alto al repositorio.
        EstadoFactura? estado = FiltroEstadoSeleccionado == "Todos"
            ? null : Enum.GetValues<EstadoFactura>().Cast<EstadoFactura?>().FirstOrDefault(e => EnumDesc(e!.Value) == FiltroEstadoSeleccionado);
        // int.MaxValue lifts the list limit, so the file holds every match, not just the rows
        // shown on screen.
        var todasFacturas = await _facturaRepo.BuscarAsync(Busqueda, estado, int.MaxValue);
        var sb = new System.Text.StringBuilder();
        // Semicolons separate columns, so amounts formatted with the current culture's decimal
        // comma do not split fields; state and payment form are written as enum member names, not
        // descriptions.
        sb.AppendLine("Número;Fecha;Cliente;NIF/CIF;Base Imponible;IVA %;Cuota IVA;Total;Estado;Forma de pago");
        foreach (var f in todasFacturas)
            sb.AppendLine(string.Join(";", new[] {
                Csv(f.Numero), f.FechaEmision.ToString("dd/MM/yyyy"), Csv(f.Cliente?.Nombre ?? ""), Csv(f.Cliente?.NifCif ?? ""),
                f.Subtotal.ToString("0.00"), f.PorcentajeIVA.ToString("0.##"),
                f.TotalIVA.ToString("0.00"), f.Total.ToString("0.00"), f.Estado.ToString(), f.FormaPago.ToString() }));
        // Encoding.UTF8 writes a byte-order mark at the start of the file.
        await System.IO.File.WriteAllTextAsync(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
        Mensaje = $"Exportadas {todasFacturas.Count} facturas a {Path.GetFileName(dlg.FileName)}";
    }

    /// <summary>
    /// A value containing a semicolon or a quote is wrapped in quotes with inner quotes doubled:
    /// A;B becomes "A;B" and say "x" becomes "say ""x""".
    /// </summary>
    private static string Csv(string valor) =>
        (valor.Contains(';') || valor.Contains('"')) ? "\"" + valor.Replace("\"", "\"\"") + "\"" : valor;

    [RelayCommand]
    private async Task EmitirRectificativaAsync()
    {
        // Emitting a rectifying invoice uses the same permission as annulling invoices.
        if (!_session.Puede(Permiso.AnularFacturas)) { Mensaje = "No tienes permiso para emitir facturas rectificativas."; return; }
        if (FacturaIdEdicion == 0) { Mensaje = "Selecciona primero una factura."; return; }
        if (FacturaSeleccionada?.TipoFactura == TipoFactura.Rectificativa)
        { Mensaje = "No se puede rectificar una factura que ya es rectificativa."; return; }
        // El NIF del emisor va en la huella de la rectificativa: exigirlo igual que al emitir
        var nifEmisor = _configService.Obtener().NifCif;
        if (string.IsNullOrWhiteSpace(nifEmisor))
        { Mensaje = "Configura el NIF/CIF del taller en Configuración antes de emitir la rectificativa: sin él la huella no es válida."; return; }
        if (System.Windows.MessageBox.Show("¿Emitir una factura rectificativa (abono) de " + FacturaSeleccionada?.Numero + "? Es un documento fiscal con número y huella propios y no se puede deshacer.",
            "Emitir rectificativa", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Only InvalidOperationException is turned into a message; the repository's rejection text
        // is shown as is.
        try
        {
            var rectificativa = await _facturaRepo.EmitirRectificativaAsync(FacturaIdEdicion, UsuarioSesion, nifEmisor);
            // Registro Veri*Factu obligatorio de la rectificativa (encadenada con su huella)
            var resultado = await _verifactu.RegistrarAsync(rectificativa);
            Mensaje = "Factura rectificativa " + rectificativa.Numero + " creada correctamente." + AvisoRegistroFiscal.Texto(resultado);
            // The list is reloaded and the new rectifying invoice is selected when the current
            // filters include it.
            await CargarAsync();
            FacturaSeleccionada = Facturas.FirstOrDefault(f => f.Id == rectificativa.Id);
        }
        catch (InvalidOperationException ex) { Mensaje = ex.Message; }
    }

    /// <summary>Anula el registro Veri*Factu de la factura si se envió a la AEAT por error. NO es corrección comercial (para eso, rectificativa); sí deja la factura anulada.</summary>
    [RelayCommand]
    private async Task AnularRegistroVerifactuAsync()
    {
        if (!_session.Puede(Permiso.AnularFacturas)) { Mensaje = "No tienes permiso para anular registros."; return; }
        if (FacturaIdEdicion == 0) { Mensaje = "Selecciona primero una factura."; return; }
        // Only records with state Enviado or AceptadoConErrores can be annulled here.
        if (FacturaSeleccionada?.EstadoEnvioAEAT is not (EstadoEnvioAEAT.Enviado or EstadoEnvioAEAT.AceptadoConErrores))
        { Mensaje = "Solo se puede anular el registro de una factura cuyo registro se ENVIÓ a la AEAT."; return; }

        if (MessageBox.Show(
                "Vas a ENVIAR A HACIENDA UN REGISTRO DE ANULACIÓN Veri*Factu de esta factura.\n\n" +
                "Úsalo SOLO si el registro se envió a la AEAT POR ERROR. NO es una corrección comercial: para eso emite una FACTURA RECTIFICATIVA.\n\n" +
                "La factura quedará anulada. ¿Continuar?",
                "Anular el registro Veri*Factu (enviado por error)",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // The service returns a success flag with a message; the selection is reloaded in both
        // cases so the form shows the stored state.
        var (ok, msg) = await _verifactu.AnularRegistroAsync(FacturaIdEdicion, UsuarioSesion);
        Mensaje = ok ? "Registro de anulación Veri*Factu generado. La factura queda anulada." : "No se pudo anular el registro: " + msg;
        await RecargarSeleccionAsync(FacturaIdEdicion);
    }

    /// <summary>Si la factura está anulada o ya se le emitió una rectificativa, avisa antes de «enviarla al cliente» (mandaría un documento sin efecto). Devuelve true si se confirma seguir.</summary>
    private async Task<bool> ConfirmarEnvioSiSinEfectoAsync()
    {
        // With nothing selected there is nothing to warn about, so the send goes ahead.
        if (FacturaSeleccionada is null) return true;
        string? aviso = null;
        // An annulled invoice is warned about without querying for a rectifying invoice; otherwise
        // the repository is asked for the number of one, and none means no warning.
        if (FacturaSeleccionada.Estado == EstadoFactura.Anulada)
            aviso = "Esta factura está ANULADA.";
        else if (await _facturaRepo.NumeroRectificativaDeAsync(FacturaIdEdicion) is { } rect)
            aviso = "Esta factura tiene una rectificativa emitida (" + rect + ").";
        return aviso is null || PreguntarSiEnviar(aviso);
    }

    // El diálogo va aparte: WPF solo se carga cuando de verdad hay algo que preguntar.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool PreguntarSiEnviar(string aviso) => MessageBox.Show(aviso + " ¿Seguro que quieres enviársela al cliente?",
        "Factura sin efecto", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    [RelayCommand]
    private async Task EnviarEmailAsync()
    {
        // The selection is captured once so a change during the awaits below does not switch the
        // invoice number used in the subject and body.
        var factura = FacturaSeleccionada;
        if (FacturaIdEdicion == 0 || factura is null) { Mensaje = "Selecciona primero una factura."; return; }
        if (!await ConfirmarEnvioSiSinEfectoAsync()) return;
        var cfg = _configService.Obtener();
        // Host and user are both required; the port, SSL flag and password are taken from
        // configuration as they are.
        if (string.IsNullOrWhiteSpace(cfg.SmtpHost) || string.IsNullOrWhiteSpace(cfg.SmtpUsuario))
        { Mensaje = "Configura primero el servidor SMTP en Configuración del taller."; return; }

        var emailCliente = FacturaSeleccionada?.Cliente?.Email;
        if (string.IsNullOrWhiteSpace(emailCliente)) { Mensaje = "El cliente no tiene email registrado."; return; }

        var datos = new DatosTaller { Nombre = cfg.NombreTaller, NifCif = cfg.NifCif, Direccion = cfg.Direccion, Telefono = cfg.Telefono, Email = cfg.Email, LogoPath = cfg.LogoPathODefecto };
        // The PDF is regenerated on every send from the current workshop data, including its logo.
        var rutaPdf = await _facturaRepo.GenerarPdfAsync(FacturaIdEdicion, datos);
        var numeroFactura = factura.Numero;

        try
        {
            // Timeout is in milliseconds, so a send gives up after 20 seconds.
            using var smtp = new System.Net.Mail.SmtpClient(cfg.SmtpHost, cfg.SmtpPort)
            {
                EnableSsl = cfg.SmtpUsarSsl,
                Credentials = new System.Net.NetworkCredential(cfg.SmtpUsuario, cfg.SmtpPassword),
                Timeout = 20000
            };
            var mensaje = new System.Net.Mail.MailMessage
            {
                From = new System.Net.Mail.MailAddress(string.IsNullOrWhiteSpace(cfg.Email) ? cfg.SmtpUsuario : cfg.Email, cfg.NombreTaller),
                Subject = "Factura " + numeroFactura + " — " + cfg.NombreTaller,
                Body = "Estimado/a cliente,\n\nAdjuntamos su factura " + numeroFactura + ".\n\nSaludos,\n" + cfg.NombreTaller,
                IsBodyHtml = false
            };
            mensaje.To.Add(emailCliente);
            mensaje.Attachments.Add(new System.Net.Mail.Attachment(rutaPdf));
            await smtp.SendMailAsync(mensaje);
            Mensaje = "Factura enviada a " + emailCliente + ".";
            // Activity is logged only after a successful send and only when an ActividadService
            // was injected.
            if (_actividad != null) await _actividad.RegistrarAsync("Envió factura por email", "Factura " + numeroFactura + " → " + emailCliente);
        }
        catch (Exception ex)
        {
            Mensaje = "Error al enviar email: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task EnviarWhatsAppAsync()
    {
        var factura = FacturaSeleccionada;
        if (FacturaIdEdicion == 0 || factura is null) { Mensaje = "Selecciona primero una factura."; return; }
        if (!await ConfirmarEnvioSiSinEfectoAsync()) return;
        // Checks run in order: confirmation for a void invoice, WhatsApp setup, client phone, then
        // licence key; the first failure stops the send.
        if (!_whatsApp.EstaConfigurado()) { Mensaje = "Configura primero WhatsApp (Twilio) en Configuración del taller."; return; }

        var telefonoCliente = factura.Cliente?.Telefono;
        if (string.IsNullOrWhiteSpace(telefonoCliente)) { Mensaje = "El cliente no tiene teléfono registrado."; return; }

        var clave = _licencia.Info.Clave;
        if (string.IsNullOrWhiteSpace(clave)) { Mensaje = "Necesitas una licencia activada para enviar facturas por WhatsApp."; return; }

        var cfg = _configService.Obtener();
        var datos = new DatosTaller { Nombre = cfg.NombreTaller, NifCif = cfg.NifCif, Direccion = cfg.Direccion, Telefono = cfg.Telefono, Email = cfg.Email, LogoPath = cfg.LogoPathODefecto };

        var rutaPdf = await _facturaRepo.GenerarPdfAsync(FacturaIdEdicion, datos);

        // El PDF se sube para poder adjuntarlo al mensaje de WhatsApp.
        var urlPdf = await _mediaRelay.SubirAsync(rutaPdf, clave);
        if (urlPdf is null) { Mensaje = "No se pudo subir el PDF para enviarlo por WhatsApp. Comprueba tu conexión."; return; }

        var ok = await _whatsApp.EnviarFacturaAsync(telefonoCliente, factura.Cliente!.Nombre,
            factura.Numero, factura.Total, urlPdf);
        if (ok && _actividad != null) await _actividad.RegistrarAsync("Envió factura por WhatsApp", "Factura " + FacturaSeleccionada?.Numero + " → " + telefonoCliente);
        // On failure, the service's last reason is shown, with a generic text when it has none.
        Mensaje = ok ? "Factura enviada por WhatsApp a " + telefonoCliente + "." : (_whatsApp.UltimoMotivoDeFallo ?? MotivoEnvioWhatsApp.Generico);
    }

    [RelayCommand]
    private async Task GenerarPdfAsync()
    {
        if (FacturaIdEdicion == 0) { Mensaje = "Selecciona primero una factura."; return; }
        var cfg = _configService.Obtener();
        var datos = new DatosTaller { Nombre = cfg.NombreTaller, NifCif = cfg.NifCif, Direccion = cfg.Direccion, Telefono = cfg.Telefono, Email = cfg.Email, LogoPath = cfg.LogoPathODefecto };
        var ruta = await _facturaRepo.GenerarPdfAsync(FacturaIdEdicion, datos);
        Mensaje = "PDF generado en " + ruta + ".";
        // Opens the generated PDF through the shell with the default viewer.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true });
    }

    /// <summary>
    /// Public entry used to jump to an invoice by id; if the current filters exclude it, the
    /// selection becomes null and the form is cleared.
    /// </summary>
    public async Task SeleccionarFacturaIdAsync(int id)
    {
        await CargarAsync();
        FacturaSeleccionada = Facturas.FirstOrDefault(f => f.Id == id);
    }

    private async Task RecargarSeleccionAsync(int facturaId)
    {
        await CargarAsync();
        FacturaSeleccionada = Facturas.FirstOrDefault(f => f.Id == facturaId);
    }

    partial void OnFacturaSeleccionadaChanged(Factura? value)
    {
        // Both collections are emptied first so a new selection never shows leftovers from the
        // previous one.
        Lineas.Clear();
        HistorialEstados.Clear();

        if (value is not null)
        {
            // The id is set before the client so that OnClienteFormularioChanged sees a stored
            // invoice and returns early, keeping its saved due date and IRPF instead of the
            // client's defaults.
            FacturaIdEdicion = value.Id;
            // Abrir una factura del listado la muestra en el modo correcto (ticket frente a completa)
            ModoSimplificado = value.TipoFactura == TipoFactura.Simplificada;
            ClienteFormulario = ClientesDisponibles.FirstOrDefault(c => c.Id == value.ClienteId);
            DestinatarioFormulario = value.Destinatario;
            FormaPagoFormulario = value.FormaPago;
            FechaVencimientoFormulario = value.FechaVencimiento;
            PorcentajeIVAFormulario = value.PorcentajeIVA;
            PorcentajeIRPFFormulario = value.PorcentajeIRPF;
            // Totals are copied as stored, not recalculated, so the figures match the emitted
            // invoice.
            SubtotalCalculado = value.Subtotal;
            TotalIVACalculado = value.TotalIVA;
            TotalIRPFCalculado = value.TotalIRPF;
            TotalCalculado = value.Total;
            // The invoice's own line objects are added, not copies, ordered by Orden.
            foreach (var l in value.Lineas.OrderBy(l => l.Orden)) Lineas.Add(l);
            foreach (var h in value.HistorialEstados.OrderBy(h => h.Fecha)) HistorialEstados.Add(h);
        }
        else
        {
            // Deseleccionar = "Nueva factura": borra el detalle antiguo.
            LimpiarFormulario();
        }
        // This property is computed from the selection, so the view is notified explicitly on
        // every selection change.
        OnPropertyChanged(nameof(PuedeAnularRegistroVerifactu));
    }

    /// <summary>
    /// Al elegir cliente en un borrador se toman sus valores por defecto de vencimiento e IRPF.
    /// </summary>
    partial void OnClienteFormularioChanged(Cliente? value)
    {
        // En una factura ya guardada no se tocan sus datos fiscales.
        if (FacturaIdEdicion != 0) return;
        if (value is null) return;
        // Vencimiento por defecto: el plazo del cliente (p. ej. 30 días) o ninguno si es al contado
        FechaVencimientoFormulario = value.PlazoPagoDias > 0
            ? DateTime.Today.AddDays(value.PlazoPagoDias)
            : null;
        PorcentajeIRPFFormulario = value.PorcentajeIRPF;
        RecalcularTotales();
    }

    /// <summary>
    /// MostrarClienteSelector is computed from ModoSimplificado, so it is re-announced whenever the
    /// mode changes.
    /// </summary>
    partial void OnModoSimplificadoChanged(bool value) => OnPropertyChanged(nameof(MostrarClienteSelector));

    /// <summary>
    /// Resets the draft fields and lines but leaves ModoSimplificado, ImporteCobro, Mensaje and the
    /// ticked work orders as they are; NuevaFacturaAsync and NuevoTicket set the mode themselves.
    /// </summary>
    private void LimpiarFormulario()
    {
        // Reset first so the form counts as a draft before the client is cleared; the client hook
        // also returns on null.
        FacturaIdEdicion = 0;
        // Emptying the remembered order ids means GuardarFacturaAsync will use the currently
        // ticked orders unless lines are loaded again.
        _ordenesCargadasEnLineas = new List<int>();
        ClienteFormulario = null;
        DestinatarioFormulario = null;
        FormaPagoFormulario = FormaPago.Contado;
        FechaVencimientoFormulario = null;
        PorcentajeIVAFormulario = 21;
        PorcentajeIRPFFormulario = 0;
        SubtotalCalculado = 0;
        TotalIVACalculado = 0;
        TotalIRPFCalculado = 0;
        TotalCalculado = 0;
        Lineas.Clear();
    }
}
