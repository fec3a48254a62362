using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;

// === Modelo 347 ===
// Clientes a los que se les ha facturado más de 3.005,06 EUR en el año natural. Cuenta lo facturado (facturas no
// anuladas) por NIF del cliente, agrupado por trimestre.
public partial class Informe347ViewModel : ObservableObject
{
    /// <summary>Umbral con el que la AEAT obliga a presentar el modelo 347: 3.005,06 EUR (el año).</summary>
    private const decimal Umbral = 3005.06m;

    private readonly TallerDbContext _db;

    [ObservableProperty] private decimal totalDeclarado;
    [ObservableProperty] private string? mensaje;
    [ObservableProperty] private string? error;

    [ObservableProperty] private int anoSeleccionado = DateTime.Today.Year;

    /// <summary>
    /// For current year Y this lists Y+1 down to Y-5, newest first.
    /// </summary>
    public int[] Anos { get; } = Enumerable.Range(DateTime.Today.Year - 5, 7).Reverse().ToArray();

    public ObservableCollection<Fila347> Filas { get; } = new();

    public Informe347ViewModel(TallerDbContext db)
    {
        _db = db;
        // Loads on construction through the queue, and a failure is shown in Error.
        _ = Taller.App.Services.CargaDatos.EnColaAsync(CargarAsync, fallo => Error = fallo);
    }

    [RelayCommand]
    public async Task CargarAsync()
    {
        // Rango del año seleccionado: se pide a la BD solo lo de ese año.
        var desde = new DateTime(AnoSeleccionado, 1, 1);
        // The exclusive upper bound keeps invoices issued late on 31 December, whatever their
        // time.
        var hasta = desde.AddYears(1);

        var facturas = await _db.Facturas.AsNoTracking()
            .Include(f => f.Cliente)
            .Where(f => f.ClienteId != null && f.FechaEmision >= desde && f.FechaEmision < hasta
                && f.Estado != EstadoFactura.Anulada)
            .ToListAsync();

        // Agrupa por NIF normalizado (mayúsculas, sin guiones ni espacios) y trimestre.
        var agrupado = facturas
            .GroupBy(f => (f.Cliente?.NifCif?.Trim().ToUpperInvariant().Replace("-", "").Replace(" ", ""))
                             is { Length: > 0 } nif ? nif : $"#cliente:{f.ClienteId}")
            .Select(g =>
            {
                // Clients sharing a normalized NIF are merged, so the name and NIF shown come from
                // the first invoice's client. Clients with no NIF form one group per ClienteId.
                var c = g.First().Cliente;
                // Quarter from month: (month - 1) / 3 + 1, so May gives 4 / 3 + 1 = 2 and December
                // gives 11 / 3 + 1 = 4.
                decimal T(int t) => g.Where(f => ((f.FechaEmision.Month - 1) / 3) + 1 == t).Sum(f => f.Total);
                return new Fila347(c?.Nombre ?? "—", c?.NifCif ?? "", T(1), T(2), T(3), T(4), g.Sum(f => f.Total));
            })
            .Where(f => f.Total > Umbral)
            .OrderByDescending(f => f.Total)
            .ToList();

        Filas.Clear();
        foreach (var f in agrupado)
        {
            Filas.Add(f);
        }
        // Sums only the rows above the threshold, not all invoicing.
        TotalDeclarado = agrupado.Sum(f => f.Total);
        Mensaje = agrupado.Count == 0
            ? $"Ningún cliente supera 3.005,06 € en {AnoSeleccionado}."
            : $"{agrupado.Count} cliente(s) a declarar en el 347 de {AnoSeleccionado}.";
    }

    [RelayCommand]
    private async Task ExportarCsvAsync()
    {
        var dlg = new SaveFileDialog { Filter = "CSV|*.csv", FileName = $"modelo_347_clientes_{AnoSeleccionado}.csv" };
        if (dlg.ShowDialog() != true) { return; }

        var sb = new StringBuilder();
        sb.AppendLine("Cliente;NIF;T1;T2;T3;T4;Total");
        foreach (var f in Filas)
        {
            sb.AppendLine($"{f.Cliente};{f.Nif};{f.T1:0.00};{f.T2:0.00};{f.T3:0.00};{f.T4:0.00};{f.Total:0.00}");
        }
        // The UTF-8 encoder with a BOM lets spreadsheet programs detect the encoding of accents
        // and "—".
        await File.WriteAllTextAsync(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
        Mensaje = "Exportado: " + Path.GetFileName(dlg.FileName);
        Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
    }
}
