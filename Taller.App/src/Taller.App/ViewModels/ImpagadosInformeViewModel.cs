/*
 * Builds the unpaid-invoices report, both on screen and as a PDF. The constructor queues
 * CargarAsync through Services.CargaDatos and routes any failure message into Error. CargarAsync
 * keeps invoices that are Emitida or VencidaSinPagar and still have a balance due, maps each one
 * to a FilaImpagado, and refills Filas, TotalImpagado and CountFacturas. ExportarPdfAsync turns
 * the current Filas into text rows, has InformesRepository write a table PDF, and opens that file
 * with the shell.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// One report row, in which Total holds the pending amount rather than the invoice's full total.
/// </summary>
public class FilaImpagado
{
    public int FacturaId { get; set; }
    public string Numero { get; set; } = string.Empty;
    public string Cliente { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public DateTime FechaEmision { get; set; }
    public DateTime? FechaVencimiento { get; set; }
    public int DiasRetraso { get; set; }
    public decimal Total { get; set; }
    public EstadoFactura Estado { get; set; }
}

public partial class ImpagadosInformeViewModel : ObservableObject
{
    private readonly FacturaRepository _facturaRepo;
    private readonly InformesRepository _informesRepo;

    [ObservableProperty] private decimal totalImpagado;
    [ObservableProperty] private int countFacturas;
    [ObservableProperty] private string? mensaje;
    [ObservableProperty] private string? error;

    public ObservableCollection<FilaImpagado> Filas { get; } = new();

    public ImpagadosInformeViewModel(FacturaRepository facturaRepo, InformesRepository informesRepo)
    {
        _facturaRepo = facturaRepo;
        _informesRepo = informesRepo;
        // A constructor cannot await, so the load is queued and its result discarded, with
        // failures surfacing only through Error.
        _ = Services.CargaDatos.EnColaAsync(CargarAsync, fallo => Error = fallo);
    }

    [RelayCommand]
    public async Task CargarAsync()
    {
        var data = await _facturaRepo.BuscarAsync(null, null, int.MaxValue);
        // Read once so every row measures lateness against the same day.
        var hoy = DateTime.Today;

        // Pending is Total minus ImportePagado, with null counting as zero, so Total 120 with 50
        // paid gives a 70 row. A due date three days ago gives DiasRetraso 3, while tomorrow gives
        // max(0, -1) = 0. An Emitida invoice already past due is shown as VencidaSinPagar. Rows
        // are ordered most overdue first, then by client.
        var filas = data
            .Where(f => f.Estado == EstadoFactura.Emitida || f.Estado == EstadoFactura.VencidaSinPagar)
            .Select(f => new
            {
                Factura = f,
                Pendiente = f.Total - (f.ImportePagado ?? 0m)
            })
            .Where(x => x.Pendiente > 0)
            .Select(x => new FilaImpagado
            {
                FacturaId = x.Factura.Id,
                Numero = x.Factura.Numero,
                Cliente = x.Factura.Cliente?.Nombre ?? x.Factura.Destinatario ?? "—",
                Telefono = x.Factura.Cliente?.Telefono ?? "—",
                FechaEmision = x.Factura.FechaEmision,
                FechaVencimiento = x.Factura.FechaVencimiento,
                DiasRetraso = x.Factura.FechaVencimiento.HasValue
                    ? Math.Max(0, (hoy - x.Factura.FechaVencimiento.Value.Date).Days)
                    : 0,
                Total = x.Pendiente,
                Estado = x.Factura.Estado == EstadoFactura.Emitida
                         && x.Factura.FechaVencimiento.HasValue
                         && x.Factura.FechaVencimiento.Value.Date < hoy
                       ? EstadoFactura.VencidaSinPagar
                       : x.Factura.Estado
            })
            .OrderByDescending(f => f.DiasRetraso)
            .ThenBy(f => f.Cliente)
            .ToList();

        // The get-only collection is refilled in place so bindings to it keep seeing the same
        // instance.
        Filas.Clear();
        foreach (var f in filas) Filas.Add(f);
        TotalImpagado = filas.Sum(f => f.Total);
        CountFacturas = filas.Count;
    }

    [RelayCommand]
    private async Task ExportarPdfAsync()
    {
        var cabeceras = new[]
        {
            "Número", "Cliente", "Teléfono", "Emisión",
            "Vencimiento", "Días retraso", "Total", "Estado"
        };
        // Exports whatever Filas holds, so it is empty until a load has finished. Each array
        // follows the column order of cabeceras.
        var filas = Filas
            .Select(f => new[]
            {
                f.Numero,
                f.Cliente,
                f.Telefono,
                f.FechaEmision.ToString("dd/MM/yyyy"),
                f.FechaVencimiento?.ToString("dd/MM/yyyy") ?? "—",
                f.DiasRetraso.ToString(),
                f.Total.ToString("0.00 €"),
                f.Estado.ToString()
            })
            .ToList();

        var path = await _informesRepo.GenerarPdfTablaAsync(
            "Informe de Impagados", cabeceras, filas, "Impagados");

        Mensaje = $"PDF generado: {Path.GetFileName(path)}";
        // UseShellExecute is required to open a document path with its default application.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}

/// <summary>
/// Positional record pairing a client name and Nif with amounts T1 through T4 and a Total.
/// </summary>
public record Fila347(string Cliente, string Nif, decimal T1, decimal T2, decimal T3, decimal T4, decimal Total);
