/*
 * Drives the supplier-order screen. It lists orders filtered by text and state, builds a new order
 * from a header form and a list of lines, saves it through the repository, and cancels or deletes
 * existing orders. It also records goods receipts against pending lines and generates restocking
 * orders. PedidoSeleccionado is the shared hub: changing it refills the form, Lineas and
 * LineasRecepcion, and PedidoIdEdicion 0 means an unsaved draft. The lookup lists must be loaded
 * before orders are selected, since the form finds its supplier and work order by Id in them.
 * After every write the list is reloaded and the same order is reselected by Id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

public partial class PedidosProveedorViewModel : ObservableObject
{
    private readonly PedidoProveedorRepository _pedidoRepo;
    private readonly Services.SessionService _session;
    private readonly RecepcionMercanciaRepository _recepcionRepo;
    private readonly ProveedorRepository _proveedorRepo;
    private readonly ArticuloRepository _articuloRepo;
    private readonly OrdenTrabajoRepository _otRepo;

    /// <summary>
    /// Filled only by CargarAsync, which clears it and reloads it with the current search text and
    /// state filter.
    /// </summary>
    public ObservableCollection<PedidoProveedor> Pedidos { get; } = new();
    /// <summary>
    /// Lookup lists for the form's selectors. When an order is selected, its supplier and work
    /// order are matched by Id here, so a supplier missing from the list (only active ones are
    /// loaded) leaves the form field null.
    /// </summary>
    public ObservableCollection<Proveedor> ProveedoresDisponibles { get; } = new();
    public ObservableCollection<Articulo> ArticulosDisponibles { get; } = new();
    public ObservableCollection<OrdenTrabajo> OrdenesDisponibles { get; } = new();

    /// <summary>
    /// Holds either the draft lines being built or the selected order's own line objects, which are
    /// added as they are, not copied.
    /// </summary>
    public ObservableCollection<LineaPedidoProveedor> Lineas { get; } = new();

    /// <summary>
    /// Líneas del pedido seleccionado, para el panel de recepción (cantidad a
    /// recibir y nº de serie). Se rellena al seleccionar el pedido; sólo se
    /// muestran las que aún tienen pendiente.
    /// </summary>
    public ObservableCollection<LineaRecepcionItem> LineasRecepcion { get; } = new();

    public List<string> FiltrosEstado { get; } = ["Todos", .. Enum.GetNames(typeof(EstadoPedidoProveedor))];

    [ObservableProperty]
    private string busqueda = string.Empty;

    [ObservableProperty]
    private string filtroEstadoSeleccionado = "Todos";

    /// <summary>
    /// Every change runs OnPedidoSeleccionadoChanged, which rebuilds the whole form from the new
    /// value or clears it on null.
    /// </summary>
    [ObservableProperty]
    private PedidoProveedor? pedidoSeleccionado;

    // Datos editables del pedido (formulario lateral).
    [ObservableProperty]
    private int pedidoIdEdicion;

    [ObservableProperty]
    private Proveedor? proveedorFormulario;

    [ObservableProperty]
    private OrdenTrabajo? ordenTrabajoFormulario;

    [ObservableProperty]
    private DateTime? fechaEntregaEstimadaFormulario;

    [ObservableProperty]
    private string? observacionesFormulario;

    // Formulario de línea.
    [ObservableProperty]
    private Articulo? articuloLinea;

    /// <summary>
    /// Starts at 1 and is reset to 1 after each added line.
    /// </summary>
    [ObservableProperty]
    private decimal cantidadLinea = 1;

    [ObservableProperty]
    private decimal precioLinea;

    [ObservableProperty]
    private decimal descuentoLinea;

    [ObservableProperty]
    private string? mensaje;

    /// <summary>
    /// The name of the logged-in user, or the operating-system user name when the session has no
    /// user. It is recorded with each receipt.
    /// </summary>
    private string UsuarioSesion => _session.UsuarioActual?.NombreUsuario ?? Environment.UserName;

    public PedidosProveedorViewModel(
        PedidoProveedorRepository pedidoRepo,
        RecepcionMercanciaRepository recepcionRepo,
        ProveedorRepository proveedorRepo,
        ArticuloRepository articuloRepo,
        OrdenTrabajoRepository otRepo,
        Services.SessionService session)
    {
        _session = session;
        _pedidoRepo = pedidoRepo;
        _recepcionRepo = recepcionRepo;
        _proveedorRepo = proveedorRepo;
        _articuloRepo = articuloRepo;
        _otRepo = otRepo;

        // En cola y sin "await": el constructor no puede ser async. La pantalla
        // se abre y la carga termina cuando termina.
        Services.CargaDatos.EnColaAsync(InicializarAsync, fallo => Mensaje = fallo);
    }

    /// <summary>
    /// Lookups load first so that a selection made once the orders arrive can resolve its supplier
    /// and work order.
    /// </summary>
    private async Task InicializarAsync()
    {
        await RecargarCombosAsync();
        await CargarAsync();
    }

    /// <summary>
    /// Each list is cleared and then refilled: only active suppliers, all articles (null search),
    /// and work orders fetched with int.MaxValue as the last argument.
    /// </summary>
    public async Task RecargarCombosAsync()
    {
        var proveedores = await _proveedorRepo.ListarAsync(soloActivos: true);
        ProveedoresDisponibles.Clear();
        foreach (var prov in proveedores)
        {
            ProveedoresDisponibles.Add(prov);
        }

        var articulos = await _articuloRepo.BuscarAsync(null);
        ArticulosDisponibles.Clear();
        foreach (var articulo in articulos)
        {
            ArticulosDisponibles.Add(articulo);
        }

        var ots = await _otRepo.BuscarAsync(null, null, null, int.MaxValue);
        OrdenesDisponibles.Clear();
        foreach (var ot in ots)
        {
            OrdenesDisponibles.Add(ot);
        }
    }

    private async Task CargarAsync()
    {
        var estado = FiltroEstadoSeleccionado == "Todos"
            ? (EstadoPedidoProveedor?)null
            : Enum.Parse<EstadoPedidoProveedor>(FiltroEstadoSeleccionado);

        var pedidos = await _pedidoRepo.BuscarAsync(Busqueda, estado);

        Pedidos.Clear();
        foreach (var pedido in pedidos)
        {
            Pedidos.Add(pedido);
        }
    }

    [RelayCommand]
    private async Task GenerarReposicionAsync()
    {
        // The list is reloaded before the message is built, so any new orders are already visible
        // when it appears.
        var (creados, sinProveedor) = await _pedidoRepo.GenerarPedidosReposicionAsync();
        await CargarAsync();

        // Both counts at zero means nothing was below minimum. With creados 2 and sinProveedor 1,
        // the message reports 2 orders and then adds a note about 1 article lacking a supplier.
        if (creados == 0 && sinProveedor == 0)
        {
            Mensaje = "No hay artículos bajo mínimos. Todo el stock está por encima del mínimo.";
            return;
        }

        Mensaje = $"Generados {creados} pedido(s) de reposición.";
        if (sinProveedor > 0)
        {
            // Sin proveedor asignado no se genera pedido para esos artículos.
            Mensaje += $" {sinProveedor} artículo(s) bajo mínimos no tienen proveedor asignado (ponlo en su ficha de Stock).";
        }
    }

    [RelayCommand]
    private async Task BuscarAsync()
    {
        await CargarAsync();
    }

    [RelayCommand]
    private void NuevoPedido()
    {
        // The extra LimpiarFormulario call matters when nothing was selected: setting null again
        // raises no change, so the form would not be cleared otherwise.
        PedidoSeleccionado = null;
        LimpiarFormulario();
    }

    [RelayCommand]
    private void AgregarLinea()
    {
        // The checks run in order; the first one that fails sets Mensaje and returns without
        // touching Lineas or the entry fields.
        if (ArticuloLinea is null)
        {
            Mensaje = "Selecciona un artículo.";
            return;
        }

        if (CantidadLinea <= 0)
        {
            Mensaje = "La cantidad tiene que ser mayor que cero.";
            return;
        }

        if (PrecioLinea < 0)
        {
            Mensaje = "El precio no puede ser negativo.";
            return;
        }

        // Both ends are allowed: 0 and 100 pass, while -1 or 100.5 are rejected.
        if (DescuentoLinea is < 0 or > 100)
        {
            Mensaje = "El descuento tiene que estar entre 0 y 100 %.";
            return;
        }

        // Misma referencia con el mismo precio y descuento: se suma la cantidad
        // en la línea existente en vez de duplicarla (el visor y la recepción
        // son más claros así).
        var existente = Lineas.FirstOrDefault(l =>
            l.ArticuloId == ArticuloLinea.Id
            && l.PrecioUnitario == PrecioLinea
            && l.DescuentoPorcentaje == DescuentoLinea);

        // For example, adding 2 units of article 5 at 10.00 with 0 % when such a line already
        // holds 3 leaves one line of 5. The same article at another price or discount becomes a
        // separate line.
        if (existente is not null)
        {
            existente.CantidadPedida += CantidadLinea;
            Mensaje = $"Ya había una línea de {ArticuloLinea.Referencia}: se ha sumado la cantidad.";
        }
        else
        {
            Lineas.Add(new LineaPedidoProveedor
            {
                ArticuloId = ArticuloLinea.Id,
                Articulo = ArticuloLinea,
                CantidadPedida = CantidadLinea,
                PrecioUnitario = PrecioLinea,
                DescuentoPorcentaje = DescuentoLinea
            });
        }

        // The entry fields are reset for the next line, and the discount goes back to the current
        // supplier's default rather than to zero.
        ArticuloLinea = null;
        CantidadLinea = 1;
        PrecioLinea = 0;
        DescuentoLinea = ProveedorFormulario?.DescuentoPorcentaje ?? 0;
    }

    [RelayCommand]
    private void EliminarLinea(object? parametro)
    {
        // The parameter comes from the view; anything that is not an order line is ignored.
        if (parametro is not LineaPedidoProveedor linea)
        {
            return;
        }

        Lineas.Remove(linea);
    }

    [RelayCommand]
    private async Task GuardarPedidoAsync()
    {
        // A nonzero Id means an existing order is loaded, so this command only creates orders.
        if (PedidoIdEdicion != 0)
        {
            Mensaje = "Un pedido ya creado no se puede modificar; usa la recepción para registrar entradas.";
            return;
        }

        if (ProveedorFormulario is null)
        {
            Mensaje = "Selecciona un proveedor.";
            return;
        }

        if (Lineas.Count == 0)
        {
            Mensaje = "Añade al menos una línea.";
            return;
        }

        // The new lines carry only the article Id and the amounts. The Articulo objects attached
        // for display in the draft are not passed on.
        var pedido = new PedidoProveedor
        {
            ProveedorId = ProveedorFormulario.Id,
            OrdenTrabajoId = OrdenTrabajoFormulario?.Id,
            FechaEntregaEstimada = FechaEntregaEstimadaFormulario,
            Observaciones = ObservacionesFormulario,
            Lineas = Lineas.Select(l => new LineaPedidoProveedor
            {
                ArticuloId = l.ArticuloId,
                CantidadPedida = l.CantidadPedida,
                PrecioUnitario = l.PrecioUnitario,
                DescuentoPorcentaje = l.DescuentoPorcentaje
            }).ToList()
        };

        // The returned order supplies the Numero for the message and the Id used to reselect it.
        // Reselecting sets PedidoIdEdicion, so a second save is refused.
        var creado = await _pedidoRepo.CrearAsync(pedido);
        Mensaje = $"Pedido {creado.Numero} creado correctamente.";

        await RecargarSeleccionAsync(creado.Id);
    }

    [RelayCommand]
    private async Task CancelarPedidoAsync()
    {
        if (PedidoIdEdicion == 0)
        {
            return;
        }

        // Any line with received quantity changes both the warning text and the dialog icon. No is
        // the default button.
        var conRecepciones = Lineas.Any(l => l.CantidadRecibida > 0);
        var aviso = conRecepciones
            ? "\n\nATENCIÓN: este pedido ya tiene mercancía recibida. El stock que entró NO se retira, y el pedido dejará de admitir nuevas recepciones."
            : string.Empty;

        var resultado = System.Windows.MessageBox.Show(
            $"¿Cancelar el pedido {PedidoSeleccionado?.Numero}?{aviso}",
            "Cancelar pedido",
            System.Windows.MessageBoxButton.YesNo,
            conRecepciones ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.No);

        if (resultado != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // Reselecting reloads the order so its new state shows. Under a state filter that excludes
        // cancelled orders it won't be found, and the form clears.
        await _pedidoRepo.CambiarEstadoAsync(PedidoIdEdicion, EstadoPedidoProveedor.Cancelado);
        Mensaje = "Pedido cancelado.";
        await RecargarSeleccionAsync(PedidoIdEdicion);
    }

    [RelayCommand]
    private async Task EliminarPedidoAsync()
    {
        if (PedidoIdEdicion == 0)
        {
            return;
        }

        var resultado = System.Windows.MessageBox.Show(
            $"¿Eliminar el pedido {PedidoSeleccionado?.Numero}? "
            + "Esto lo borra del historial; si solo quieres darlo por muerto, usa \"Cancelar pedido\".",
            "Eliminar pedido",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);

        if (resultado != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // Only DbUpdateException and InvalidOperationException are caught here; any other
        // exception propagates.
        try
        {
            await _pedidoRepo.EliminarAsync(PedidoIdEdicion);
            Mensaje = "Pedido eliminado.";
        }
        catch (Exception ex) when (ex is Microsoft.EntityFrameworkCore.DbUpdateException
                                    or InvalidOperationException)
        {
            // Si ya tiene recepciones no se borra (el repositorio lo exige): se
            // queda el motivo en pantalla en vez de tirar la vista.
            Mensaje = "No se puede eliminar: el pedido ya tiene recepciones de mercancía registradas.";
            return;
        }

        // Clearing the selection after the reload also empties the form through
        // OnPedidoSeleccionadoChanged.
        await CargarAsync();
        PedidoSeleccionado = null;
    }

    [RelayCommand]
    private async Task RegistrarRecepcionAsync()
    {
        // A receipt needs an existing order, because pending lines only come from a selected saved
        // order.
        if (PedidoIdEdicion == 0)
        {
            Mensaje = "Selecciona primero un pedido.";
            return;
        }

        // Sólo se entregan las líneas a las que se les ha puesto cantidad: el
        // resto se ignora. El nº de serie se escribe separado por comas, una
        // entrada por unidad.
        var entradas = LineasRecepcion
            .Where(l => l.CantidadARecibir > 0)
            .Select(l => new LineaRecepcionEntrada(
                l.LineaPedido.Id,
                l.CantidadARecibir,
                (l.NumerosSerieTexto ?? string.Empty)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList()))
            .ToList();

        // Serial text such as "A1, ,B2" gives two serials, A1 and B2, because blank and
        // whitespace-only entries are dropped. If no line has a quantity above zero the list is
        // empty, and nothing is sent.
        if (entradas.Count == 0)
        {
            Mensaje = "Indica al menos una cantidad a recibir.";
            return;
        }

        RecepcionResultado resultado;
        try
        {
            // On InvalidOperationException its message is shown as it is, and the order is
            // reloaded so the pending quantities match what was stored.
            resultado = await _recepcionRepo.CrearRecepcionAsync(PedidoIdEdicion, entradas, UsuarioSesion);
        }
        catch (InvalidOperationException ex)
        {
            Mensaje = ex.Message;
            await RecargarSeleccionAsync(PedidoIdEdicion);
            return;
        }

        Mensaje = "Recepción registrada y stock actualizado.";

        // El repositorio ya recortó a lo pendiente las líneas en que se
        // había indicado más de la cuenta.
        if (resultado.Recortes is { Count: > 0 } recortes)
        {
            // The message gives the number of trimmed lines, and the dialog lists each trimmed
            // entry on its own line.
            Mensaje += $" Ojo: {recortes.Count} línea(s) se ajustaron a lo pendiente.";
            System.Windows.MessageBox.Show(
                "Se ha recibido menos de lo que indicaste porque el pedido no tenía tanto pendiente:\n\n"
                + string.Join("\n", recortes)
                + "\n\nSi ha llegado material de más, créale un pedido aparte para que entre en stock.",
                "Cantidades ajustadas",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }

        // Recargar el combo de artículos para reflejar el stock movido.
        var articulos = await _articuloRepo.BuscarAsync(null);
        // Only the article list is refreshed here; suppliers and work orders are left as they are.
        ArticulosDisponibles.Clear();
        foreach (var articulo in articulos)
        {
            ArticulosDisponibles.Add(articulo);
        }

        // After the reload, LineasRecepcion is rebuilt, so lines that are now fully received drop
        // out of the receipt panel.
        await RecargarSeleccionAsync(PedidoIdEdicion);
        // The dialog appears only when the result names a work order Id; a null value shows
        // nothing.
        if (resultado.OtDesbloqueada is int otId)
        {
            System.Windows.MessageBox.Show(
                $"Ya puedes continuar la OT #{otId}: ha llegado la pieza que estaba esperando.",
                "Pieza recibida",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// The list is reloaded with the current filters before the search. If the order no longer
    /// matches them, FirstOrDefault returns null and the form is cleared.
    /// </summary>
    private async Task RecargarSeleccionAsync(int pedidoId)
    {
        await CargarAsync();
        PedidoSeleccionado = Pedidos.FirstOrDefault(p => p.Id == pedidoId);
    }

    /// <summary>
    /// Both line collections are emptied before anything else, so lines from the previous order
    /// never mix with the new one.
    /// </summary>
    partial void OnPedidoSeleccionadoChanged(PedidoProveedor? value)
    {
        Lineas.Clear();
        LineasRecepcion.Clear();

        if (value is null)
        {
            LimpiarFormulario();
            return;
        }

        PedidoIdEdicion = value.Id;
        // Setting the supplier also runs OnProveedorFormularioChanged, which resets DescuentoLinea
        // to that supplier's discount.
        ProveedorFormulario = ProveedoresDisponibles.FirstOrDefault(p => p.Id == value.ProveedorId);
        OrdenTrabajoFormulario = OrdenesDisponibles.FirstOrDefault(o => o.Id == value.OrdenTrabajoId);
        FechaEntregaEstimadaFormulario = value.FechaEntregaEstimada;
        ObservacionesFormulario = value.Observaciones;

        foreach (var linea in value.Lineas)
        {
            Lineas.Add(linea);
        }

        // Para recepción sólo interesan las líneas con pendiente.
        foreach (var linea in value.Lineas.Where(l => l.CantidadRecibida < l.CantidadPedida))
        {
            // A line ordered 10 with 4 received is listed for receipt; a line at 10 of 10 is left
            // out.
            LineasRecepcion.Add(new LineaRecepcionItem(linea));
        }
    }

    /// <summary>
    /// This also runs when an order is selected or the form is cleared; null gives a discount of 0.
    /// </summary>
    partial void OnProveedorFormularioChanged(Proveedor? value)
    {
        // Al cambiar de proveedor el descuento por defecto es el suyo.
        DescuentoLinea = value?.DescuentoPorcentaje ?? 0m;
    }

    /// <summary>
    /// Resets only the order header and both line lists. The line-entry fields (article, quantity,
    /// price, discount) keep their values, apart from the discount, which the supplier change
    /// resets to 0.
    /// </summary>
    private void LimpiarFormulario()
    {
        PedidoIdEdicion = 0;
        ProveedorFormulario = null;
        OrdenTrabajoFormulario = null;
        FechaEntregaEstimadaFormulario = null;
        ObservacionesFormulario = null;
        Lineas.Clear();
        LineasRecepcion.Clear();
    }
}
