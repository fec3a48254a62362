/*
 * View model for a billing report screen: it fetches report rows filtered by date range, client,
 * operator and whether historical entries are included, and exports the chosen columns to Excel or
 * PDF. Which columns show starts from saved preferences, is edited through Columnas and is saved
 * by GuardarColumnas. Start-up loading and every search are queued through CargaDatos.EnColaAsync,
 * which hands any failure text to Error. Both exports take their headers and per-row values from
 * ColumnasVisibles, so they follow the same column choice.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

public partial class FacturacionInformeViewModel : ObservableObject
{
    public ObservableCollection<FilaFacturacion> Filas { get; } = new();
    public ObservableCollection<Cliente> ClientesDisponibles { get; } = new();
    public ObservableCollection<Operario> OperariosDisponibles { get; } = new();
    public ObservableCollection<ColumnaInforme> Columnas { get; } = new();

    [ObservableProperty]
    private DateTime? fechaDesde = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    [ObservableProperty]
    private DateTime? fechaHasta = DateTime.Today;

    [ObservableProperty]
    private bool incluirHistoricas;

    [ObservableProperty]
    private Cliente? clienteFiltro;

    [ObservableProperty]
    private Operario? operarioFiltro;

    [ObservableProperty]
    private decimal totalGeneral;

    [ObservableProperty]
    private string? mensaje;

    [ObservableProperty]
    private string? error;

    private readonly InformesRepository _informesRepo;
    private readonly ClienteRepository _clienteRepo;
    private readonly OperarioRepository _operarioRepo;
    private readonly ExcelExportService _excelService;
    private readonly PreferenciasColumnasService _preferenciasService;

    private const string NombreInforme = "Facturacion";
    /// <summary>
    /// Sets the column order and the names stored in preferences; each name must also have a case
    /// in the switch inside ColumnasVisibles, or its cells come out null.
    /// </summary>
    private static readonly string[] ColumnasBase = ["Numero", "Fecha", "Cliente", "Operarios", "Total", "EsHistorica"];
    private static readonly Dictionary<string, string> Rotulos = new()
    {
        ["Numero"] = "Número", ["Fecha"] = "Fecha", ["Cliente"] = "Cliente",
        ["Operarios"] = "Operarios", ["Total"] = "Total", ["EsHistorica"] = "Histórica"
    };

    public FacturacionInformeViewModel(
        InformesRepository informesRepo,
        ClienteRepository clienteRepo,
        OperarioRepository operarioRepo,
        ExcelExportService excelService,
        PreferenciasColumnasService preferenciasService)
    {
        _informesRepo = informesRepo;
        _clienteRepo = clienteRepo;
        _operarioRepo = operarioRepo;
        _excelService = excelService;
        _preferenciasService = preferenciasService;

        // A base column starts visible unless its name is in the saved hidden list; a name missing
        // from Rotulos uses itself as its label.
        var ocultas = _preferenciasService.ObtenerColumnasOcultas(NombreInforme);
        foreach (var nombre in ColumnasBase)
            Columnas.Add(new ColumnaInforme(nombre, !ocultas.Contains(nombre), Rotulos.GetValueOrDefault(nombre, nombre)));

        // A constructor cannot await, so start-up loading is queued instead.
        CargaDatos.EnColaAsync(InicializarAsync, fallo => Error = fallo);
    }

    private async Task InicializarAsync()
    {
        var clientes = await _clienteRepo.BuscarAsync(null);
        ClientesDisponibles.Clear();
        foreach (var c in clientes) ClientesDisponibles.Add(c);

        var operarios = await _operarioRepo.ListarAsync();
        OperariosDisponibles.Clear();
        foreach (var o in operarios) OperariosDisponibles.Add(o);

        // The first search runs inside the same queued task, only after both filter lists are
        // filled.
        await BuscarAsync();
    }

    [RelayCommand]
    private Task Buscar() => CargaDatos.EnColaAsync(BuscarAsync, fallo => Error = fallo);

    private async Task BuscarAsync()
    {
        // When no client or operator is chosen, a null Id is passed for that filter.
        var resultado = await _informesRepo.ObtenerInformeFacturacionAsync(
            FechaDesde, FechaHasta, ClienteFiltro?.Id, OperarioFiltro?.Id, IncluirHistoricas);

        Filas.Clear();
        foreach (var f in resultado) Filas.Add(f);
        // The rows' totals are summed first and then rounded once by Impuestos.Redondear, not
        // rounded row by row.
        TotalGeneral = Impuestos.Redondear(resultado.Sum(f => f.Total));
    }

    /// <summary>
    /// Returns the headers and a function that turns a row into its cell values, both built by
    /// SeleccionColumnas.Resolver from the base columns, their visibility and their labels.
    /// </summary>
    private (string[] Encabezados, Func<FilaFacturacion, object?[]> Selector) ColumnasVisibles()
        => SeleccionColumnas.Resolver<FilaFacturacion>(ColumnasBase, Columnas, Rotulos, (f, c) => c switch
        {
            "Numero" => f.Numero,
            "Fecha" => f.Fecha,
            "Cliente" => f.Cliente,
            "Operarios" => f.Operarios,
            "Total" => f.Total,
            "EsHistorica" => f.EsHistorica ? "Sí" : "",
            _ => null
        });

    [RelayCommand]
    private void GuardarColumnas()
    {
        var ocultas = Columnas.Where(c => !c.Visible).Select(c => c.Nombre).ToList();
        // The service returns error text, or null when the save worked; null shows the
        // confirmation message.
        var error = _preferenciasService.GuardarColumnasOcultas(NombreInforme, ocultas);
        Mensaje = error ?? "Preferencia de columnas guardada.";
    }

    [RelayCommand]
    private async Task ExportarExcelAsync()
    {
        // Copies the rows before Task.Run, so the background export reads its own list and not the
        // live collection.
        var filas = Filas.ToList();
        var (encabezados, selector) = ColumnasVisibles();
        var ruta = await Task.Run(() => _excelService.Exportar(filas, encabezados, selector, "InformeFacturacion"));
        Mensaje = $"Excel generado en {ruta}.";
    }

    [RelayCommand]
    private async Task ExportarPdfAsync()
    {
        var (encabezados, selector) = ColumnasVisibles();
        // Each row goes through the selector and then SeleccionColumnas.ATexto, giving the PDF
        // table text cells.
        var filas = Filas.ToList().Select(f => SeleccionColumnas.ATexto(selector(f))).ToList();
        var ruta = await _informesRepo.GenerarPdfTablaAsync("Informe de Facturación", encabezados, filas, "InformeFacturacion");
        Mensaje = $"PDF generado en {ruta}.";
    }
}
