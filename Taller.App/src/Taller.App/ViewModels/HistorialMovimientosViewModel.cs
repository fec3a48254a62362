/*
 * Shows the stock movement history, optionally filtered by article and date range and capped at
 * TopMovimientos rows, and can export the shown rows to Excel. The constructor queues
 * InicializarAsync through CargaDatos. That method fills the article picker and then runs
 * CargarAsync. Actualizar and LimpiarFiltros queue the same CargarAsync, which reads the filter
 * properties at the moment it runs. Every queued failure is written to Mensaje.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

public partial class HistorialMovimientosViewModel : ObservableObject
{
    private readonly MovimientoStockRepository _movRepo;
    private readonly ArticuloRepository _artRepo;
    private readonly ExcelExportService? _excelService;
    /// <summary>
    /// Passed as the row limit to both repository queries and reused to detect a result that may
    /// have been cut off.
    /// </summary>
    private const int TopMovimientos = 200;

    /// <summary>
    /// Nombre del tipo de movimiento para el listado: el del atributo
    /// <c>[Description]</c> del enum o, si no lo tiene, el nombre del valor.
    /// </summary>
    private static string EtiquetaTipo(TipoMovimiento tipo)
    {
        // GetField returns null when the value is not a named enum member, so the null-conditional
        // chain falls back to ToString.
        string? descripcion = typeof(TipoMovimiento)
            .GetField(tipo.ToString())
            ?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
            .OfType<System.ComponentModel.DescriptionAttribute>()
            .FirstOrDefault()?.Description;
        return descripcion ?? tipo.ToString();
    }

    public ObservableCollection<MovimientoStock> Movimientos { get; } = new();
    public ObservableCollection<Articulo> ArticulosDisponibles { get; } = new();

    [ObservableProperty]
    private string? mensaje;

    [ObservableProperty]
    private Articulo? articuloFiltro;

    [ObservableProperty]
    private DateTime? fechaDesde;

    [ObservableProperty]
    private DateTime? fechaHasta;

    public HistorialMovimientosViewModel(
        MovimientoStockRepository movRepo,
        ArticuloRepository artRepo,
        ExcelExportService? excelService = null)
    {
        _movRepo = movRepo;
        _artRepo = artRepo;
        _excelService = excelService;
        // Discarded because a constructor cannot await; errors still reach Mensaje through the
        // callback.
        _ = Services.CargaDatos.EnColaAsync(InicializarAsync, fallo => Mensaje = fallo);
    }

    [RelayCommand]
    private async Task ExportarExcelAsync()
    {
        // Without an export service the command returns silently.
        if (_excelService is null)
        {
            return;
        }

        if (Movimientos.Count == 0)
        {
            Mensaje = "No hay movimientos que exportar.";
            return;
        }

        // Snapshot de la rejilla: el exportador recorre filas en segundo
        // plano y no debe leer la ObservableCollection mientras la UI la
        // está rellenando (recarga a mitad de exportación).
        var filas = Movimientos.ToList();
        // The export runs on a worker thread. The projection yields ten values in the same order
        // as the headers, and a missing article or warehouse leaves null in those cells.
        var ruta = await Task.Run(() => _excelService.Exportar(
            filas,
            ["Fecha", "Tipo", "Artículo", "Ref. artículo", "Almacén", "Cantidad", "Stock ant.", "Stock nuevo", "Documento", "Notas"],
            m => new object?[] { m.Fecha, EtiquetaTipo(m.Tipo), m.Articulo?.Descripcion, m.Articulo?.Referencia, m.Almacen?.Nombre, m.Cantidad, m.StockAnterior, m.StockNuevo, m.Referencia, m.Notas },
            "HistorialMovimientos"));

        Mensaje = $"Excel generado en {ruta}.";
    }

    private async Task InicializarAsync()
    {
        var artIncluidos = await _artRepo.BuscarAsync(null, null, false, null);
        // The picker is replaced only after the query returns.
        ArticulosDisponibles.Clear();
        foreach (var a in artIncluidos) ArticulosDisponibles.Add(a);

        await CargarAsync();
    }

    [RelayCommand]
    private Task Actualizar() => Services.CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);

    private async Task CargarAsync()
    {
        // Cleared before querying so the grid is empty while the new rows load.
        Movimientos.Clear();

        // El filtro carga hasta TopMovimientos filas como mucho: sobre todo el
        // histórico una rejilla sin tope congelaría la pantalla.
        var filas = ArticuloFiltro is not null
            ? await _movRepo.ObtenerPorArticuloAsync(ArticuloFiltro.Id, FechaDesde, FechaHasta, TopMovimientos)
            : await _movRepo.ObtenerRecientesAsync(FechaDesde, FechaHasta, TopMovimientos);

        foreach (var fila in filas) Movimientos.Add(fila);

        // Reaching the cap is treated as possibly truncated. Exactly 200 returned rows show the
        // notice even if no more exist.
        Mensaje = filas.Count >= TopMovimientos
            ? $"Mostrando los {TopMovimientos} más recientes del filtro: acota las fechas o elige " +
              "un artículo para ver el resto."
            : null;
    }

    [RelayCommand]
    private void LimpiarFiltros()
    {
        // Filters are reset before the reload is queued, so CargarAsync takes the recent-movements
        // branch with both dates null.
        ArticuloFiltro = null;
        FechaDesde = null;
        FechaHasta = null;
        _ = Services.CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    }
}
