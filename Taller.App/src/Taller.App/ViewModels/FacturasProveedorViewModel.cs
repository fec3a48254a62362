/*
 * Keeps the supplier-invoice list, its filters and an entry form for new invoices, reading and
 * writing through the invoice, supplier and order repositories. The constructor hands start-up to
 * CargaDatos.EnColaAsync, which fills the supplier and order combos and then loads the list. Any
 * error text from that work is written into Mensaje. Changing a filter queues another list load,
 * and editing the base or VAT rate recalculates the VAT amount and total. The save, mark-paid and
 * delete commands also run through EnColaAsync, report their outcome in Mensaje and reload the
 * list afterwards.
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
/// Registro de las facturas que te mandan tus proveedores, con el IVA soportado que alimenta el
/// modelo 303.
/// </summary>
public partial class FacturasProveedorViewModel : ObservableObject
{
    private readonly FacturaProveedorRepository _repo;
    private readonly ProveedorRepository _proveedorRepo;
    private readonly PedidoProveedorRepository _pedidoRepo;
    private readonly SessionService _session;

    public ObservableCollection<FacturaProveedor> Facturas { get; } = new();
    public ObservableCollection<Proveedor> ProveedoresDisponibles { get; } = new();
    public ObservableCollection<PedidoProveedor> PedidosDisponibles { get; } = new();

    // Filtros del listado
    [ObservableProperty] private Proveedor? _proveedorFiltro;
    [ObservableProperty] private bool _soloPendientes;

    [ObservableProperty] private string? _mensaje;

    // —— Formulario de alta ——
    [ObservableProperty] private Proveedor? _proveedorFormulario;
    [ObservableProperty] private string _numeroFormulario = "";
    [ObservableProperty] private DateTime _fechaEmisionFormulario = DateTime.Today;
    [ObservableProperty] private DateTime? _fechaVencimientoFormulario;
    [ObservableProperty] private decimal _baseFormulario;
    [ObservableProperty] private decimal _porcentajeIvaFormulario = 21m;
    [ObservableProperty] private decimal _cuotaFormulario;
    [ObservableProperty] private PedidoProveedor? _pedidoFormulario;
    [ObservableProperty] private string? _notasFormulario;
    [ObservableProperty] private bool _pagadaFormulario;

    /// <summary>
    /// Computed with no backing field, so its change notice is raised by hand from RecalcularCuota
    /// and OnCuotaFormularioChanged. For example, base 100 plus cuota 21 gives 121.
    /// </summary>
    public decimal TotalFormulario => Impuestos.Redondear(BaseFormulario + CuotaFormulario);

    public FacturasProveedorViewModel(FacturaProveedorRepository repo, ProveedorRepository proveedorRepo,
        PedidoProveedorRepository pedidoRepo, SessionService session)
    {
        _repo = repo;
        _proveedorRepo = proveedorRepo;
        _pedidoRepo = pedidoRepo;
        _session = session;

        CargaDatos.EnColaAsync(InicializarAsync, fallo => Mensaje = fallo);
    }

    private async Task InicializarAsync()
    {
        // Combos are filled before the first list load. ProveedorFiltro is still null at that
        // point, so the first list is unfiltered.
        await RecargarCombosAsync();
        await CargarAsync();
    }

    public async Task RecargarCombosAsync()
    {
        // Ids are saved because Clear drops the selected objects. After the reload, each selection
        // is pointed at the new instance with the same Id, or becomes null if that Id is gone.
        // Resetting ProveedorFiltro can raise its change hook and queue a list load.
        int? proveedorElegido = ProveedorFormulario?.Id;
        int? filtroElegido = ProveedorFiltro?.Id;
        int? pedidoElegido = PedidoFormulario?.Id;

        var proveedores = await _proveedorRepo.ListarAsync(soloActivos: false);
        ProveedoresDisponibles.Clear();
        foreach (var p in proveedores) ProveedoresDisponibles.Add(p);

        // Both arguments are null, so every order is offered for linking.
        var pedidos = await _pedidoRepo.BuscarAsync(null, estado: null);
        PedidosDisponibles.Clear();
        foreach (var p in pedidos) PedidosDisponibles.Add(p);

        ProveedorFormulario = ProveedoresDisponibles.FirstOrDefault(p => p.Id == proveedorElegido);
        ProveedorFiltro = ProveedoresDisponibles.FirstOrDefault(p => p.Id == filtroElegido);
        PedidoFormulario = PedidosDisponibles.FirstOrDefault(p => p.Id == pedidoElegido);
    }

    private async Task CargarAsync()
    {
        // SoloPendientes is passed to the repository, so with it set the list holds only unpaid
        // invoices.
        var facturas = await _repo.ListarAsync(ProveedorFiltro?.Id, SoloPendientes);
        Facturas.Clear();
        foreach (var f in facturas) Facturas.Add(f);
        // Only loaded, unpaid invoices are summed, so a supplier filter narrows the figure. For
        // example, unpaid totals of 121 and 60.50 plus one paid invoice give 181.50.
        var pendiente = facturas.Where(f => !f.Pagada).Sum(f => f.Total);
        Mensaje = $"{facturas.Count} factura(s) · pendiente de pago: {pendiente:N2} €";
    }

    private void RecalcularCuota()
    {
        // For example, base 100 at 10% gives a cuota of 10.00.
        CuotaFormulario = Impuestos.Redondear(BaseFormulario * PorcentajeIvaFormulario / 100m);
        // Raised here as well because assigning an unchanged cuota fires no change hook, yet the
        // total must still refresh.
        OnPropertyChanged(nameof(TotalFormulario));
    }

    /// <summary>
    /// Either filter changing queues a fresh load.
    /// </summary>
    partial void OnProveedorFiltroChanged(Proveedor? value) => CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    partial void OnSoloPendientesChanged(bool value) => CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    partial void OnBaseFormularioChanged(decimal value) => RecalcularCuota();
    partial void OnPorcentajeIvaFormularioChanged(decimal value) => RecalcularCuota();
    /// <summary>
    /// The cuota can also be typed directly, overriding the computed value, and the total follows
    /// it.
    /// </summary>
    partial void OnCuotaFormularioChanged(decimal value) => OnPropertyChanged(nameof(TotalFormulario));

    [RelayCommand]
    private void QuitarFiltros()
    {
        // Each assignment can fire its own reload, so clearing both filters may queue two loads.
        ProveedorFiltro = null;
        SoloPendientes = false;
    }

    [RelayCommand]
    private Task GuardarAsync() => CargaDatos.EnColaAsync(async () =>
    {
        // These checks run before any repository call and leave the form untouched so the user can
        // correct it.
        if (ProveedorFormulario is null) { Mensaje = "Selecciona el proveedor."; return; }
        if (string.IsNullOrWhiteSpace(NumeroFormulario)) { Mensaje = "Escribe el número de la factura del proveedor."; return; }
        if (BaseFormulario <= 0) { Mensaje = "La base imponible debe ser mayor que cero."; return; }

        try
        {
            // The stored cuota is whatever the form holds, including a hand-edited value.
            // FechaPago is today only when the invoice is entered as paid. Usuario falls back to
            // the OS account name when no session user is set.
            var factura = new FacturaProveedor
            {
                ProveedorId = ProveedorFormulario.Id,
                NumeroProveedor = NumeroFormulario,
                FechaEmision = FechaEmisionFormulario,
                FechaVencimiento = FechaVencimientoFormulario,
                BaseImponible = BaseFormulario,
                PorcentajeIVA = PorcentajeIvaFormulario,
                CuotaIVA = CuotaFormulario,
                Total = Impuestos.Redondear(BaseFormulario + CuotaFormulario),
                Pagada = PagadaFormulario,
                FechaPago = PagadaFormulario ? DateTime.Today : null,
                PedidoProveedorId = PedidoFormulario?.Id,
                Notas = string.IsNullOrWhiteSpace(NotasFormulario) ? null : NotasFormulario.Trim(),
                Usuario = _session.UsuarioActual?.NombreUsuario ?? Environment.UserName,
            };

            await _repo.CrearAsync(factura);
            Mensaje = "Factura de proveedor registrada.";
            // The form is cleared only after CrearAsync returns without throwing.
            LimpiarFormulario();
            await CargarAsync();
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is shown here; other failures reach the fallo
            // callback.
            Mensaje = ex.Message;
        }
    }, fallo => Mensaje = fallo);

    [RelayCommand]
    private Task MarcarPagadaAsync(FacturaProveedor? factura) => CargaDatos.EnColaAsync(async () =>
    {
        if (factura is null) return;
        // False covers both an invoice already paid and one no longer present, as the message
        // states.
        bool hecho = await _repo.MarcarPagadaAsync(factura.Id);
        Mensaje = hecho ? $"Factura {factura.NumeroProveedor} marcada como pagada." : "Esa factura ya estaba pagada (o ya no existe).";
        await CargarAsync();
    }, fallo => Mensaje = fallo);

    [RelayCommand]
    private Task EliminarAsync(FacturaProveedor? factura) => CargaDatos.EnColaAsync(async () =>
    {
        if (factura is null) return;
        // The permission check runs before the confirmation dialog, so unauthorised users never
        // see it.
        if (!_session.Puede(Permiso.EliminarDatos))
        {
            Mensaje = "No tienes permiso para eliminar facturas de proveedor.";
            return;
        }

        var respuesta = MessageBox.Show(
            $"¿Eliminar la factura {factura.NumeroProveedor} de {factura.Proveedor?.Nombre}? " +
            "Dejará de contar en el IVA soportado del 303.",
            "Eliminar factura de proveedor", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Any answer other than Yes cancels without touching the repository.
        if (respuesta != MessageBoxResult.Yes) return;

        await _repo.EliminarAsync(factura.Id);
        Mensaje = "Factura eliminada.";
        await CargarAsync();
    }, fallo => Mensaje = fallo);

    /// <summary>
    /// Restores the field initial values. Setting the base and rate triggers RecalcularCuota, and
    /// the cuota is then set to 0 explicitly.
    /// </summary>
    private void LimpiarFormulario()
    {
        ProveedorFormulario = null;
        NumeroFormulario = "";
        FechaEmisionFormulario = DateTime.Today;
        FechaVencimientoFormulario = null;
        BaseFormulario = 0;
        PorcentajeIvaFormulario = 21m;
        CuotaFormulario = 0;
        PedidoFormulario = null;
        NotasFormulario = null;
        PagadaFormulario = false;
    }
}
