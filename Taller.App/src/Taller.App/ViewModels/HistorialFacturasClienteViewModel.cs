/*
 * Loads a customer's invoices into the bound list and computes two totals from them. The invoiced
 * total counts every invoice except cancelled ones. The pending total also leaves out paid
 * invoices and subtracts the amount already paid. CargarAsync queues InicializarAsync through
 * CargaDatos, and any failure text ends up in Mensaje.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

public partial class HistorialFacturasClienteViewModel : ObservableObject
{
    private readonly FacturaRepository _facturaRepo;

    [ObservableProperty]
    private Cliente cliente = null!;

    [ObservableProperty]
    private decimal totalFacturado;

    [ObservableProperty]
    private decimal totalPendiente;

    [ObservableProperty]
    private string? mensaje;

    public ObservableCollection<Factura> Facturas { get; } = new();

    public HistorialFacturasClienteViewModel(FacturaRepository facturaRepo)
    {
        _facturaRepo = facturaRepo;
    }

    public Task CargarAsync(Cliente cliente)
        => Services.CargaDatos.EnColaAsync(() => InicializarAsync(cliente), fallo => Mensaje = fallo);

    public async Task InicializarAsync(Cliente cliente)
    {
        Cliente = cliente;
        // The list is emptied before the query, so a failed or slow load never shows the previous
        // customer's invoices mixed in.
        Facturas.Clear();

        var lista = await _facturaRepo.BuscarPorClienteAsync(cliente.Id);
        foreach (var f in lista) Facturas.Add(f);

        Mensaje = lista.Count == 0 ? "Este cliente todavía no tiene facturas." : null;

        // "Facturado" no cuenta la anulada: solo documentos vigentes.
        var vigentes = lista.Where(f => f.Estado != EstadoFactura.Anulada).ToList();
        TotalFacturado = Impuestos.Redondear(vigentes.Sum(f => f.Total));

        // A missing ImportePagado counts as 0. Example: invoices of 100 (40 paid, unpaid state),
        // 50 (Pagada) and 30 (Anulada) give TotalFacturado 150 and TotalPendiente 60.
        TotalPendiente = Impuestos.Redondear(vigentes
            .Where(f => f.Estado != EstadoFactura.Pagada)
            .Sum(f => f.Total - (f.ImportePagado ?? 0)));
    }
}
