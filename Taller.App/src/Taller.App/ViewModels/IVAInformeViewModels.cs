/*
 * Builds a read-only quarterly summary of output VAT and offers commands to produce the Modelo 303
 * PDF and a CSV sales ledger. The constructor queues CargarAsync through CargaDatos, and any
 * failure text lands in Mensaje. CargarAsync turns the selected year and quarter into a half-open
 * date range and loads the lines of invoices in that range that are not cancelled. It breaks each
 * invoice down by rate, merges the results into one row per rate in Filas and computes the totals.
 * When a supplier invoice repository is given, it also subtracts input VAT to give the settlement
 * result.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>Una fila del resumen: importes de las líneas de una misma tasa de IVA.</summary>
public record FilaIVA(decimal TipoIVA, decimal BaseImponible, decimal CuotaIVA, decimal Total);

/// <summary>
/// Resumen de IVA repercutido de un trimestre: solo lectura, a partir de las líneas de las
/// facturas no anuladas.
/// </summary>
public partial class IVAInformeViewModel : ObservableObject
{
    private readonly TallerDbContext _db;
    private readonly FacturaRepository _facturaRepo;
    private readonly ConfiguracionTallerService _configService;
    /// <summary>
    /// Optional: when null, CargarAsync leaves TotalCuotaSoportada and ResultadoLiquidacion
    /// untouched.
    /// </summary>
    private readonly FacturaProveedorRepository? _facturaProveedorRepo;

    /// <summary>
    /// The range yields seven years from current year minus five to current year plus one, reversed
    /// so the newest comes first.
    /// </summary>
    public int[] Anos { get; } = Enumerable.Range(DateTime.Today.Year - 5, 7).Reverse().ToArray();
    public int[] Trimestres { get; } = { 1, 2, 3, 4 };

    [ObservableProperty] private int anoSeleccionado = DateTime.Today.Year;
    /// <summary>
    /// Integer division maps months to quarters, e.g. May: (5 - 1) / 3 = 1, plus 1 gives quarter 2.
    /// </summary>
    [ObservableProperty] private int trimestreSeleccionado = (DateTime.Today.Month - 1) / 3 + 1;

    public ObservableCollection<FilaIVA> Filas { get; } = new();
    [ObservableProperty] private decimal totalBaseImponible;
    [ObservableProperty] private decimal totalCuotaIVA;
    [ObservableProperty] private decimal totalFacturado;
    [ObservableProperty] private decimal totalCuotaSoportada;
    [ObservableProperty] private decimal resultadoLiquidacion;
    [ObservableProperty] private string? mensaje;

    public IVAInformeViewModel(TallerDbContext db, FacturaRepository facturaRepo, ConfiguracionTallerService configService, FacturaProveedorRepository? facturaProveedorRepo = null)
    {
        _db = db;
        _facturaRepo = facturaRepo;
        _configService = configService;
        _facturaProveedorRepo = facturaProveedorRepo;
        CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    }

    [RelayCommand]
    public async Task CargarAsync()
    {
        var (fechaDesde, fechaHasta) = RangoDeTrimestre(AnoSeleccionado, TrimestreSeleccionado);

        // Include is needed because the grouping below reads Factura.PorcentajeIVA; the upper
        // bound is exclusive.
        var lineas = await _db.LineasFactura
            .Include(l => l.Factura)
            .Where(l => l.Factura.FechaEmision >= fechaDesde && l.Factura.FechaEmision < fechaHasta && l.Factura.Estado != EstadoFactura.Anulada)
            .ToListAsync();

        // Cada factura se desglosa por separado y luego se agrupa por tipo.
        var resultado = lineas
            .GroupBy(l => l.FacturaId)
            .SelectMany(gf => Impuestos.Desglosar(gf.ToList(), gf.First().Factura.PorcentajeIVA))
            .GroupBy(d => d.Tipo)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // The base is rounded after summing per rate, while the quota sum stays unrounded
                // here; both totals are rounded again below.
                var baseImponible = Impuestos.Redondear(g.Sum(d => d.BaseImponible));
                var cuota = g.Sum(d => d.Cuota);
                return new FilaIVA(g.Key, baseImponible, cuota, baseImponible + cuota);
            })
            .ToList();

        Filas.Clear();
        foreach (var f in resultado) Filas.Add(f);

        TotalBaseImponible = Impuestos.Redondear(Filas.Sum(f => f.BaseImponible));
        TotalCuotaIVA = Impuestos.Redondear(Filas.Sum(f => f.CuotaIVA));
        // Built from the already-rounded totals, so it matches their sum exactly.
        TotalFacturado = TotalBaseImponible + TotalCuotaIVA;

        if (_facturaProveedorRepo != null)
        {
            // Only the second element of the returned tuple is used, as the input VAT quota.
            var cuotaSoportada = (await _facturaProveedorRepo.IvaSoportadoAsync(fechaDesde, fechaHasta)).Item2;
            TotalCuotaSoportada = cuotaSoportada;
            ResultadoLiquidacion = Impuestos.Redondear(TotalCuotaIVA - cuotaSoportada);
        }

        // fechaHasta is exclusive, so one day is subtracted to show the real last day, e.g.
        // quarter 2 shows 01/04 to 30/06.
        Mensaje = $"T{TrimestreSeleccionado} {AnoSeleccionado}  ·  {fechaDesde:dd/MM/yyyy} – {fechaHasta.AddDays(-1):dd/MM/yyyy}  ·  {lineas.Count} líneas";
    }

    /// <summary>Genera el Modelo 303 en PDF con la identificación del taller y lo abre.</summary>
    [RelayCommand]
    public async Task GenerarPdfModelo303Async()
    {
        var cfg = _configService.Obtener();
        var datos = new DatosTaller
        {
            Nombre = cfg.NombreTaller, NifCif = cfg.NifCif, Direccion = cfg.Direccion,
            Telefono = cfg.Telefono, Email = cfg.Email
        };
        var path = await _facturaRepo.GenerarPdfModelo303Async(AnoSeleccionado, TrimestreSeleccionado, datos);
        Mensaje = "PDF generado: " + Path.GetFileName(path);
        // UseShellExecute lets the operating system open the file with its associated application.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>Exporta el libro de ventas del periodo a CSV, preparado para revisión con la asesoría.</summary>
    [RelayCommand]
    public async Task ExportarLibroAsync()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV|*.csv",
            FileName = $"LibroFacturas_T{TrimestreSeleccionado}-{AnoSeleccionado}.csv"
        };
        // ShowDialog returns a nullable bool, and any result other than true (such as cancelling)
        // stops here before anything is exported.
        if (dlg.ShowDialog() != true) return;

        var origen = await _facturaRepo.ExportarLibroContabilidadAsync(AnoSeleccionado, TrimestreSeleccionado);
        // The repository writes the ledger to its own path, and it is then copied over any
        // existing file at the chosen name.
        File.Copy(origen, dlg.FileName, overwrite: true);
        Mensaje = "Libro exportado: " + Path.GetFileName(dlg.FileName);
        Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
    }

    private static (DateTime Desde, DateTime Hasta) RangoDeTrimestre(int ano, int trimestre)
    {
        // trimestre must be 1 to 4, otherwise the month falls outside 1 to 12 and the DateTime
        // constructor throws. For example, quarter 3 gives month 7, so the range runs from 1 July
        // up to 1 October.
        var mesInicio = (trimestre - 1) * 3 + 1;
        var desde = new DateTime(ano, mesInicio, 1);        // primer día del trimestre
        var hasta = desde.AddMonths(3);                      // exclusivo: primer día del trimestre siguiente
        return (desde, hasta);
    }
}
