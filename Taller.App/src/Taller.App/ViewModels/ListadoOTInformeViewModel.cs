/*
 * Lists work orders for a report. The constructor builds the column list from saved preferences
 * and queues the first load through CargaDatos. BuscarAsync turns the filter fields into a
 * repository query and refills Filas. The export commands take the visible columns from
 * ColumnasVisibles to produce Excel or PDF. Loads and searches go through the same CargaDatos
 * queue, with failures written to Error.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>Listado de órdenes de trabajo por fecha de creación, estado y vehículo.</summary>
public partial class ListadoOTInformeViewModel : ObservableObject
{
    private const string NombreInforme = "ListadoOT";
    /// <summary>
    /// Fixed column order. The visibility list, the export headers and the value selector are all
    /// keyed by these names.
    /// </summary>
    private static readonly string[] ColumnasBase = ["Id", "FechaCreacion", "Matricula", "Cliente", "Descripcion", "Estado"];
    private static readonly Dictionary<string, string> Rotulos = new()
    {
        ["Id"] = "OT", ["FechaCreacion"] = "Fecha", ["Matricula"] = "Matrícula",
        ["Cliente"] = "Cliente", ["Descripcion"] = "Descripción", ["Estado"] = "Estado"
    };

    private readonly InformesRepository _informesRepo;
    private readonly VehiculoRepository _vehiculoRepo;
    private readonly ExcelExportService _excelService;
    private readonly PreferenciasColumnasService _preferenciasService;

    public ObservableCollection<FilaListadoOT> Filas { get; } = new();
    public ObservableCollection<Vehiculo> VehiculosDisponibles { get; } = new();
    public ObservableCollection<ColumnaInforme> Columnas { get; } = new();
    public List<string> FiltrosEstado { get; } = new[] { "Todos" }
        .Concat(Enum.GetValues<EstadoOT>().Select(e => EnumDesc(e))).ToList();

    /// <summary>
    /// Defaults to the current month so far: from day one of this month up to today.
    /// </summary>
    [ObservableProperty] private DateTime? fechaDesde = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? fechaHasta = DateTime.Today;
    [ObservableProperty] private string filtroEstadoSeleccionado = "Todos";
    [ObservableProperty] private Vehiculo? vehiculoFiltro;
    [ObservableProperty] private string? mensaje;
    [ObservableProperty] private string? error;

    public ListadoOTInformeViewModel(InformesRepository informesRepo, VehiculoRepository vehiculoRepo,
        ExcelExportService excelService, PreferenciasColumnasService preferenciasService)
    {
        _informesRepo = informesRepo;
        _vehiculoRepo = vehiculoRepo;
        _excelService = excelService;
        _preferenciasService = preferenciasService;

        // A column stays visible unless its name is in the saved hidden list. A name missing from
        // Rotulos falls back to the raw name as its label.
        var ocultas = _preferenciasService.ObtenerColumnasOcultas(NombreInforme);
        foreach (var nombre in ColumnasBase)
            Columnas.Add(new ColumnaInforme(nombre, !ocultas.Contains(nombre), Rotulos.GetValueOrDefault(nombre, nombre)));

        // The initial load is queued rather than awaited, because a constructor cannot await; a
        // failure ends up in Error.
        _ = CargaDatos.EnColaAsync(InicializarAsync, fallo => Error = fallo);
    }

    private static string EnumDesc(Enum e)
        => e.GetType().GetField(e.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? e.ToString();

    private async Task InicializarAsync()
    {
        var vehiculos = await _vehiculoRepo.ListarAsync();
        VehiculosDisponibles.Clear();
        foreach (var v in vehiculos) VehiculosDisponibles.Add(v);

        await BuscarAsync();
    }

    [RelayCommand]
    private Task Buscar() => CargaDatos.EnColaAsync(BuscarAsync, fallo => Error = fallo);

    private async Task BuscarAsync()
    {
        EstadoOT? estado = FiltroEstadoSeleccionado == "Todos"
            ? null
            : Enum.GetValues<EstadoOT>().Cast<EstadoOT?>().FirstOrDefault(e => EnumDesc(e!.Value) == FiltroEstadoSeleccionado);
        var filas = await _informesRepo.ObtenerListadoOTAsync(FechaDesde, FechaHasta, estado, VehiculoFiltro?.Id);

        Filas.Clear();
        foreach (var f in filas) Filas.Add(f);
        // Only reached when the query succeeded, so any previous error message is cleared.
        Error = null;
    }

    [RelayCommand]
    private void LimpiarFiltros()
    {
        FechaDesde = null;
        FechaHasta = null;
        FiltroEstadoSeleccionado = "Todos";
        VehiculoFiltro = null;
        // Setting these filters triggers no query by itself here; a single search is queued after
        // all four are reset.
        _ = CargaDatos.EnColaAsync(BuscarAsync, fallo => Error = fallo);
    }

    private (string[] Encabezados, Func<FilaListadoOT, object?[]> Selector) ColumnasVisibles()
        => SeleccionColumnas.Resolver<FilaListadoOT>(ColumnasBase, Columnas, Rotulos, (f, c) => c switch
        {
            "Id" => f.Id,
            "FechaCreacion" => f.FechaCreacion,
            "Matricula" => f.Matricula,
            "Cliente" => f.Cliente,
            "Descripcion" => f.Descripcion,
            "Estado" => f.EstadoDescripcion,
            _ => null
        });

    [RelayCommand]
    private void GuardarColumnas()
    {
        var ocultas = Columnas.Where(c => !c.Visible).Select(c => c.Nombre).ToList();
        var error = _preferenciasService.GuardarColumnasOcultas(NombreInforme, ocultas);
        // GuardarColumnasOcultas gives back an error text on failure, otherwise null, which falls
        // through to the success message.
        Mensaje = error ?? "Preferencia de columnas guardada.";
    }

    [RelayCommand]
    private async Task ExportarExcelAsync()
    {
        if (Filas.Count == 0) { Mensaje = "No hay órdenes que exportar."; return; }
        // Copied to a list before Task.Run, so the background export does not read the
        // ObservableCollection bound to the UI.
        var filas = Filas.ToList();
        var (encabezados, selector) = ColumnasVisibles();
        var ruta = await Task.Run(() => _excelService.Exportar(filas, encabezados, selector, NombreInforme));
        Mensaje = $"Excel generado en {ruta}.";
    }

    [RelayCommand]
    private async Task ExportarPdfAsync()
    {
        if (Filas.Count == 0) { Mensaje = "No hay órdenes que exportar."; return; }
        var (encabezados, selector) = ColumnasVisibles();
        // PDF cells are text, so SeleccionColumnas.ATexto converts each row's selected values, in
        // visible column order.
        var filas = Filas.ToList().Select(f => SeleccionColumnas.ATexto(selector(f))).ToList();
        var ruta = await _informesRepo.GenerarPdfTablaAsync("Listado de órdenes de trabajo", encabezados, filas, NombreInforme);
        Mensaje = $"PDF generado en {ruta}.";
    }
}
