using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;

namespace Taller.App.ViewModels;

/// <summary>
/// Inventario valorado al coste: una fila por artículo con existencias, con stock actual ×
/// precio coste = valor total, y la suma de la valoración de todo el almacén. El valor es del
/// inventario a coste (no a venta).
/// </summary>
public partial class StockValoradoViewModel : ObservableObject
{
    // Cadena estable del informe (preferencias/nombres de fichero): no cambia al revisar los rótulos.
    private const string NombreInforme = "StockValorado";

    // Columnas base fijas; lo configurable es su visibilidad (PreferenciasColumnasService).
    private static readonly string[] ColumnasBase =
        { "Referencia", "Descripcion", "StockActual", "PrecioCoste", "ValorTotal" };

    // Rótulo mostrado en el diálogo y la tabla; la clave (ColumnasBase) se queda igual.
    private static readonly Dictionary<string, string> Rotulos = new()
    {
        ["Referencia"] = "Referencia",
        ["Descripcion"] = "Descripción",
        ["StockActual"] = "Stock actual",
        ["PrecioCoste"] = "Precio coste",
        ["ValorTotal"] = "Valor total"
    };

    private readonly InformesRepository _informesRepo;
    private readonly ExcelExportService _excelService;
    private readonly PreferenciasColumnasService _preferenciasService;

    public ObservableCollection<FilaStockValorado> Filas { get; } = [];
    public ObservableCollection<ColumnaInforme> Columnas { get; } = [];
    [ObservableProperty] private decimal valorTotalGeneral;
    /// <summary>Referencias con stock positivo pero sin precio de coste. Entran a 0 € en la
    /// valoración, así que el total queda por debajo del inventario real; se avisa.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AvisoSinCoste))]
    private int referenciasSinCoste;

    /// <summary>Texto del aviso de artículos sin coste; vacío si todos los artículos con stock tienen coste.</summary>
    public string AvisoSinCoste => ReferenciasSinCoste > 0
        ? $"⚠ {ReferenciasSinCoste} referencia(s) con existencias y SIN precio de coste: entran "
          + "valoradas a 0 €, así que el total es menor que el inventario real."
        : string.Empty;
    [ObservableProperty] private string? mensaje;
    [ObservableProperty] private string? error;

    public StockValoradoViewModel(InformesRepository informesRepo,
        ExcelExportService excelService,
        PreferenciasColumnasService preferenciasService)
    {
        _informesRepo = informesRepo;
        _excelService = excelService;
        _preferenciasService = preferenciasService;

        // Read once at construction; any base column missing from the stored hidden list starts
        // visible.
        var ocultas = _preferenciasService.ObtenerColumnasOcultas(NombreInforme);
        foreach (var columna in ColumnasBase)
            Columnas.Add(new ColumnaInforme(columna, !ocultas.Contains(columna),
                Rotulos.GetValueOrDefault(columna, columna)));

        // The initial load runs without being awaited; a failure shows through Error instead of
        // being thrown from the constructor.
        _ = CargaDatos.EnColaAsync(CargarAsync,
            fallo => Error = fallo);
    }

    [RelayCommand]
    private Task Actualizar()
        => CargaDatos.EnColaAsync(CargarAsync, fallo => Error = fallo);

    private async Task CargarAsync()
    {
        var filas = await _informesRepo.ObtenerStockValoradoAsync();

        // Filas is get-only and bound, so it is cleared and refilled in place rather than
        // replaced.
        Filas.Clear();
        foreach (var fila in filas)
            Filas.Add(fila);

        // Totals come from the fetched list; an empty result gives 0 and 0. A row with stock 3 and
        // cost 0 adds nothing to the total but is counted once below.
        ValorTotalGeneral = filas.Sum(f => f.ValorTotal);
        // Stock positivo pero sin coste → 0 € silencioso.
        ReferenciasSinCoste = filas.Count(f => f.StockActual > 0 && f.PrecioCoste <= 0);
    }

    /// <summary>
    /// Any key not matched below yields a null cell.
    /// </summary>
    private (string[] Encabezados, Func<FilaStockValorado, object?[]> Selector) ColumnasVisibles()
        => SeleccionColumnas.Resolver<FilaStockValorado>(ColumnasBase, Columnas, Rotulos, (f, c) => c switch
        {
            "Referencia" => f.Referencia,
            "Descripcion" => f.Descripcion,
            "StockActual" => f.StockActual,
            "PrecioCoste" => f.PrecioCoste,
            "ValorTotal" => f.ValorTotal,
            _ => null
        });

    [RelayCommand]
    private void GuardarColumnas()
    {
        // Only hidden names are stored, so a column never saved as hidden shows by default.
        var ocultas = Columnas.Where(c => !c.Visible).Select(c => c.Nombre).ToList();
        var error = _preferenciasService.GuardarColumnasOcultas(NombreInforme, ocultas);
        // A non-null return is the error text to show; null means the preference was saved.
        Mensaje = error ?? "Preferencia de columnas guardada.";
    }

    [RelayCommand]
    private async Task ExportarExcelAsync()
    {
        // Copy on the UI thread so the background export never enumerates the bound collection
        // while a reload changes it.
        var filas = Filas.ToList();
        var (encabezados, selector) = ColumnasVisibles();
        var ruta = await Task.Run(() => _excelService.Exportar(filas, encabezados, selector, NombreInforme));
        Mensaje = $"Excel generado en {ruta}.";
    }

    [RelayCommand]
    private async Task ExportarPdfAsync()
    {
        var (encabezados, selector) = ColumnasVisibles();
        var ruta = await _informesRepo.GenerarPdfTablaAsync(
            "Informe de Stock Valorado",
            encabezados,
            [.. Filas.Select(f => SeleccionColumnas.ATexto(selector(f)))],
            NombreInforme);
        Mensaje = $"PDF generado en {ruta}.";
    }
}
