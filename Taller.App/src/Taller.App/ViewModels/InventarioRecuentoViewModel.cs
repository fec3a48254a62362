using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows;
using Taller.Data;

namespace Taller.App.ViewModels;

/// <summary>Una fila del recuento: artículo con su stock según el sistema y el contado apuntado.</summary>
public partial class FilaRecuento : ObservableObject
{
    public int ArticuloId { get; init; }
    public string Referencia { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public decimal StockSistema { get; init; }

    /// <summary>Stock contado (null = sin apuntar). Notificar que cambia también la Diferencia.</summary>
    [ObservableProperty]
    private decimal? stockReal;

    /// <summary>
    /// Diferencia is computed, so without this notification the grid would keep showing the old
    /// difference after a count is typed.
    /// </summary>
    partial void OnStockRealChanged(decimal? value) => OnPropertyChanged(nameof(Diferencia));

    /// <summary>Diferencia = contado − sistema (0 si aún no hay contado).</summary>
    public decimal Diferencia => (StockReal ?? StockSistema) - StockSistema;

    /// <summary>Contado imposible: negativo. Si llega a una fila se avisa en vez de aplicar un stock negativo.
    /// 0 sí es válido (caja vacía de ese artículo).</summary>
    public bool ContadoImposible => StockReal is { } c && c < 0;
}

/// <summary>Recuento de inventario: para cada artículo pones lo que has contado y se calcula la diferencia;
/// «Aplicar» ajusta el stock (la repo deja el movimiento de cada ajuste anotado en el historial).</summary>
public partial class InventarioRecuentoViewModel : ObservableObject
{
    private readonly ArticuloRepository _articuloRepo;
    private readonly Taller.App.Services.SessionService? _session;
    /// <summary>
    /// Every article loaded. Filas holds only the rows matching the search, so the checks and the
    /// apply step work on _todas and also include counted rows hidden by the filter.
    /// </summary>
    private List<FilaRecuento> _todas = new();

    public ObservableCollection<FilaRecuento> Filas { get; } = new();
    [ObservableProperty] private string? mensaje;

    /// <summary>
    /// True if any row has a count, including rows hidden by the current search.
    /// </summary>
    public bool HayContadoSinAplicar => _todas.Any(f => f.StockReal.HasValue);

    [ObservableProperty] private string busqueda = "";

    public InventarioRecuentoViewModel(ArticuloRepository articuloRepo, Taller.App.Services.SessionService? session = null)
    {
        _articuloRepo = articuloRepo;
        _session = session;
        _ = Taller.App.Services.CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    }

    partial void OnBusquedaChanged(string value) => AplicarFiltro();

    /// <summary>Carga del recuento: Id, referencia, descripción y stock del sistema de cada artículo.</summary>
    private async Task CargarAsync()
    {
        var articulos = await _articuloRepo.BuscarAsync(null);
        // Builds fresh rows, so any count already typed is dropped; this is why RecargarAsync asks
        // first.
        _todas = articulos
            .Select(a => new FilaRecuento
            {
                ArticuloId = a.Id,
                Referencia = a.Referencia,
                Descripcion = a.Descripcion,
                StockSistema = a.StockActual,
            })
            .ToList();
        AplicarFiltro();
    }

    private void AplicarFiltro()
    {
        // Case-insensitive substring match on reference or description; an empty or blank search
        // shows every article.
        var q = Busqueda?.Trim().ToLowerInvariant() ?? "";
        Filas.Clear();
        foreach (var f in _todas.Where(f => q.Length == 0
            || f.Referencia.ToLowerInvariant().Contains(q)
            || f.Descripcion.ToLowerInvariant().Contains(q)))
        {
            Filas.Add(f);
        }
    }

    /// <summary>Recarga el catálogo desde la BD — pero avisa antes si has apuntado contado sin aplicar (se perdería).</summary>
    [RelayCommand]
    private Task RecargarAsync()
    {
        // The default button is No, so pressing Enter keeps the typed counts.
        if (HayContadoSinAplicar && System.Windows.MessageBox.Show(
            "Tienes recuento apuntado sin aplicar. Al recargar se pierde y hay que volver a contar.\n\n¿Recargar de todas formas?",
            "Se perdera el recuento", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
        {
            return Task.CompletedTask;
        }
        return Taller.App.Services.CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    }

    /// <summary>Versión pura-y-testeable del aviso de bloqueo: devuelve el mensaje si hay algo que no permitiría
    /// aplicar (hoy: alguna fila con contado negativo), o null si se puede. AplicarAjustesAsync lo deja en Mensaje.</summary>
    public string? MotivoParaNoAplicar()
    {
        // Only the first five references go into the message; "..." marks that there are more.
        var imposibles = _todas.Where(f => f.ContadoImposible).ToList();
        if (imposibles.Count == 0) { return null; }
        return $"No se puede aplicar: {imposibles.Count} articulo(s) tienen un contado menor que " +
               $"cero ({string.Join(", ", imposibles.Take(5).Select(f => f.Referencia))}" +
               $"{(imposibles.Count > 5 ? "..." : "")}). Corrigelo antes de seguir.";
    }

    [RelayCommand]
    private Task AplicarAjustesAsync() => Taller.App.Services.CargaDatos.EnColaAsync(async () =>
    {
        // The negative-count check runs over all rows, not just the visible ones, and blocks the
        // whole apply.
        if (MotivoParaNoAplicar() is { } motivo) { Mensaje = motivo; return; }
        // Rows without a count or with no difference are skipped. Example: system stock 10,
        // counted 7 gives −3, which is passed as the adjustment.
        var filas = _todas.Where(f => f.StockReal.HasValue && f.Diferencia != 0).ToList();
        if (filas.Count == 0) { Mensaje = "No hay diferencias que aplicar (rellena la columna «Contado» de lo que hayas recontado)."; return; }
        if (System.Windows.MessageBox.Show($"Se van a registrar {filas.Count} ajuste(s) de inventario con su " +
            "movimiento. ¿Continuar?", "Aplicar recuento", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        { return; }

        // With no session or no current user the adjustment is recorded with a null user id.
        var usuarioId = _session?.UsuarioActual?.Id;
        // AjustarStockAsync devuelve el cambio aplicado, o null si el artículo ya no existe en la BD; esos se
        // cuentan aparte como no ajustados.
        int aplicados = 0;
        var fallidos = new List<string>();
        // Each article is adjusted in its own call; nothing here undoes earlier adjustments if a
        // later call throws.
        foreach (var f in filas)
        {
            var aplicado = await _articuloRepo.AjustarStockAsync(f.ArticuloId, f.Diferencia, "Recuento de inventario", usuarioId);
            if (aplicado.HasValue) aplicados++; else fallidos.Add(f.Referencia);
        }

        var resumen = $"Recuento aplicado: {aplicados} artículo(s) ajustado(s) con su movimiento " +
                      "en el historial.";
        var detalle = fallidos.Count > 0
            ? $" ⚠ {fallidos.Count} NO se pudieron ajustar porque ya no están en el catálogo " +
              $"({string.Join(", ", fallidos.Take(10))}{(fallidos.Count > 10 ? "…" : "")}): " +
              "su stock sigue como estaba."
            : "";
        Mensaje = resumen + detalle;
        // Reloading takes the new stock as StockSistema and clears the counts; without it,
        // applying again would adjust the same difference twice.
        await CargarAsync();
    }, fallo => Mensaje = fallo);
}
