using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

// Deja ver cuánto dinero queda en cada reparación y en el taller entero:
// para cada OT ya facturada, su margen = lo facturado − material (a su coste
// real) − horas (a su coste real). Se compara contra la BASE facturada:
// el IVA se deja aparte.
public partial class RentabilidadTallerViewModel : ObservableObject
{
    /// <summary>
    /// Key for the stored hidden-column preference; also passed to both exporters.
    /// </summary>
    private const string NombreInforme = "RentabilidadTaller";

    private readonly InformesRepository _informesRepo;
    private readonly ExcelExportService _excelService;
    private readonly PreferenciasColumnasService _preferenciasService;

    public ObservableCollection<FilaRentabilidad> Filas { get; } = [];

    // Columnas que se ven; las ocultas se recuerdan por informe.
    // Encabezado y celda salen de ValorColumna() (accesor por nombre de
    // columna) y de Rotulos.
    private static readonly string[] ColumnasBase =
        ["OrdenTrabajoId", "Matricula", "CosteHoras", "CosteMaterial",
         "TotalFacturado", "Margen"];

    private static readonly Dictionary<string, string> Rotulos = new()
    {
        ["OrdenTrabajoId"] = "OT",
        ["Matricula"] = "Matrícula",
        ["CosteHoras"] = "Coste horas",
        ["CosteMaterial"] = "Coste material",
        ["TotalFacturado"] = "Facturado (base)",
        ["Margen"] = "Margen"
    };

    // El valor de cada columna.
    internal static object? ValorColumna(FilaRentabilidad f, string col) => col switch
    {
        "OrdenTrabajoId" => f.OrdenTrabajoId,
        "Matricula" => f.Matricula,
        "CosteHoras" => f.CosteHoras,
        "CosteMaterial" => f.CosteMaterial,
        "TotalFacturado" => f.TotalFacturado,
        "Margen" => f.Margen,
        _ => null
    };

    public ObservableCollection<ColumnaInforme> Columnas { get; } = [];

    /// <summary>
    /// Default range: first day of the current month up to today.
    /// </summary>
    [ObservableProperty]
    private DateTime? fechaDesde = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    [ObservableProperty]
    private DateTime? fechaHasta = DateTime.Today;

    [ObservableProperty]
    private decimal margenTotal;

    [ObservableProperty]
    private string? mensaje;

    [ObservableProperty]
    private string? error;

    // Aviso (no es un error: el informe sí se calcula) de que el margen de
    // algunas OT puede salir inflado por DOS razones distintas que no conviene
    // mezclar: OT sin el coste completo → el coste sale más bajo y el margen
    // da de más, o OT FACTURADAS JUNTAS con otras → a cada OT se le atribuye
    // el importe completo de la factura. Es información de calidad de datos,
    // no un fallo, así que va como aviso y no como Error.
    [ObservableProperty]
    private string? avisoCosteIncompleto;

    public RentabilidadTallerViewModel(
        InformesRepository informesRepo,
        ExcelExportService excelService,
        PreferenciasColumnasService preferenciasService)
    {
        _informesRepo = informesRepo;
        _excelService = excelService;
        _preferenciasService = preferenciasService;

        // Every base column starts visible unless saved as hidden; columns without a label in
        // Rotulos show their own name.
        var ocultas = _preferenciasService.ObtenerColumnasOcultas(NombreInforme);
        foreach (var c in ColumnasBase)
        {
            Columnas.Add(new ColumnaInforme(c, !ocultas.Contains(c),
                Rotulos.GetValueOrDefault(c, c)));
        }

        // Primera carga encolada vía EnColaAsync; los fallos van a Error.
        _ = CargaDatos.EnColaAsync(
            BuscarAsync,
            fallo => Error = fallo);
    }

    [RelayCommand]
    private Task Buscar()
    {
        return CargaDatos.EnColaAsync(BuscarAsync, fallo => Error = fallo);
    }

    private async Task BuscarAsync()
    {
        var filas = await _informesRepo.ObtenerRentabilidadTallerAsync(FechaDesde, FechaHasta);

        // Filas is only replaced after the query returns, so a failed query leaves the previous
        // rows on screen.
        Filas.Clear();
        foreach (var f in filas) Filas.Add(f);

        // The total sums every row's margin, including the inflated ones counted in the warning
        // below; rounding is applied once to the sum, not per row.
        MargenTotal = Impuestos.Redondear(
            filas.Sum(f => f.Margen));

        // El aviso agrupa por causa y enumera cuántas OT están afectadas.
        var sinCosteCompleto = filas.Count(f => f.CosteIncompleto);
        var facturadasJuntas = filas.Count(f => f.FacturadaJuntoAOtras);
        var avisos = new List<string>();
        if (sinCosteCompleto > 0)
        {
            avisos.Add($"{sinCosteCompleto} OT sin el coste completo (material sin precio de coste o sin " +
                "partes de tiempo): su margen sale más alto de lo real.");
        }
        if (facturadasJuntas > 0)
        {
            avisos.Add($"{facturadasJuntas} OT comparten factura con otras: a cada una se le atribuye el " +
                "importe completo, así que su margen (y el total) salen inflados.");
        }
        // null when neither cause occurs, so a clean search clears an earlier warning; both causes
        // → joined with " · ".
        AvisoCosteIncompleto = avisos.Count == 0 ? null : string.Join(" · ", avisos);
    }

    [RelayCommand]
    private void GuardarColumnas()
    {
        // Only hidden names are stored; any column not in the list loads as visible.
        var ocultas = Columnas.Where(c => !c.Visible).Select(c => c.Nombre).ToList();
        var aviso = _preferenciasService.GuardarColumnasOcultas(NombreInforme, ocultas);
        // A non-null aviso from the service replaces the confirmation text.
        Mensaje = aviso ?? "Preferencia de columnas guardada.";
    }

    [RelayCommand]
    private async Task ExportarExcelAsync()
    {
        // Snapshot taken on the UI thread; the export then runs on a worker thread and must not
        // read the live collection.
        var filas = Filas.ToList();
        var (encabezados, selector) = ColumnasVisibles();
        var ruta = await Task.Run(() => _excelService.Exportar(filas, encabezados, selector, NombreInforme));
        Mensaje = $"Excel generado en {ruta}.";
    }

    [RelayCommand]
    private async Task ExportarPdfAsync()
    {
        var (encabezados, selector) = ColumnasVisibles();
        // The PDF gets text cells: decimals with two places, null as empty, everything else via
        // ToString().
        var textos = Filas.ToList().Select(f => selector(f).Select(v => v switch
        {
            decimal d => d.ToString("0.00"),
            null => string.Empty,
            _ => v.ToString() ?? string.Empty
        }).ToArray()).ToList();
        var ruta = await _informesRepo.GenerarPdfTablaAsync(
            "Informe de Rentabilidad del Taller", encabezados, textos, NombreInforme);
        Mensaje = $"PDF generado en {ruta}.";
    }

    // Filtra a las columnas visibles, en el orden de ColumnasBase; si todas
    // quedan ocultas se exportan todas.
    private (string[] Encabezados, Func<FilaRentabilidad, object?[]> Selector) ColumnasVisibles()
    {
        // Columns without an entry in Columnas count as visible; order is that of ColumnasBase.
        var visibles = ColumnasBase
            .Where(c => Columnas.FirstOrDefault(x => x.Nombre == c)?.Visible ?? true)
            .ToList();
        // All hidden → all exported, never an empty table.
        if (visibles.Count == 0) visibles = [.. ColumnasBase];

        // Rotulos holds a label for every base column.
        var encabezados = visibles.Select(c => Rotulos[c]).ToArray();
        // Headers and cells come from the same visibles list, so they stay aligned.
        return (encabezados, f => visibles.Select(c => ValorColumna(f, c)).ToArray());
    }
}
