using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// Genera las líneas de mano de obra de una OT a partir de los fichajes reales de
/// sus operarios, en lugar de tirar del plan estimado.
///
/// Por cada operario se elige si se facturan sus horas reales o las estimadas; al
/// generar se sustituyen las líneas automáticas de mano de obra de la OT.
/// </summary>
public partial class ManoObraDesdeTiemposViewModel : ObservableObject
{
    private readonly OrdenTrabajoRepository _otRepo;
    private readonly ControlTiemposRepository _tiemposRepo;
    private readonly int _ordenTrabajoId;

    public ObservableCollection<FilaManoObra> Filas { get; } = [];

    /// <summary>
    /// Horas de lo que se va a facturar que vienen de fichajes que se quedaron
    /// abiertos y que el programa cerró recortando a la jornada.
    ///
    /// No cambia el total facturado; solo hace visible qué parte del cobro conviene
    /// confirmar con el mecánico antes de emitir.
    /// </summary>
    public decimal HorasPendientesRevision =>
        Filas.Where(f => f.Incluir && f.UsarReales).Sum(f => f.HorasPendientesRevision);

    /// <summary>
    /// HorasPendientesRevision is read once for the flag and once for the text; both are refreshed
    /// together in RefrescarAvisoRevision.
    /// </summary>
    public bool HayHorasPendientesRevision => HorasPendientesRevision > 0;

    public string AvisoHorasPendientes =>
        $"⚠ {HorasPendientesRevision:0.##} h de las que vas a facturar vienen de " +
        "fichajes que se quedaron abiertos y el programa recortó a la jornada. " +
        "Pregunta al mecánico la hora real antes de cobrarlas: puede que trabajara " +
        "bastante menos.";

    /// <summary>
    /// Attached to each row in CargarAsync. Only Incluir and UsarReales change which hours count
    /// towards HorasPendientesRevision.
    /// </summary>
    private void FilaCambiada(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Incluir manda sobre el total, y cambiar la fuente (estimadas/reales) también
        // mueve qué fracción de las horas es ficción contable.
        if (e.PropertyName is nameof(FilaManoObra.Incluir)
            or nameof(FilaManoObra.UsarReales))
            RefrescarAvisoRevision();
    }

    /// <summary>
    /// All three properties are computed, so each needs its own notification or the warning stays
    /// stale.
    /// </summary>
    private void RefrescarAvisoRevision()
    {
        OnPropertyChanged(nameof(HorasPendientesRevision));
        OnPropertyChanged(nameof(HayHorasPendientesRevision));
        OnPropertyChanged(nameof(AvisoHorasPendientes));
    }

    [ObservableProperty] private string? mensaje;
    [ObservableProperty] private bool hayFilas;

    /// <summary>
    /// Pasa a true en cuanto se ha añadido al menos una línea de mano de obra a la OT.
    /// </summary>
    public bool SeGeneraronLineas { get; private set; }

    public ManoObraDesdeTiemposViewModel(
        OrdenTrabajoRepository otRepo,
        ControlTiemposRepository tiemposRepo,
        int ordenTrabajoId)
    {
        _otRepo = otRepo;
        _tiemposRepo = tiemposRepo;
        _ordenTrabajoId = ordenTrabajoId;
        // Kept in Cargando so a caller can await the first load before reading Filas.
        Cargando = CargaDatos.EnColaAsync(
            CargarAsync,
            fallo => Mensaje = fallo);
    }

    public Task Cargando { get; }

    private async Task CargarAsync()
    {
        var comparativa = await _tiemposRepo.ObtenerComparativaAsync(_ordenTrabajoId);
        // Cada vez que se carga se dan de baja los avisos de las filas anteriores,
        // para no dejar suscripciones colgando.
        foreach (var fila in Filas)
            fila.PropertyChanged -= FilaCambiada;
        Filas.Clear();
        foreach (var c in comparativa)
        {
            var fila = new FilaManoObra(c);
            fila.PropertyChanged += FilaCambiada;
            Filas.Add(fila);
        }
        // Swapping the rows raises no row-level PropertyChanged, so the warning has to be
        // recalculated by hand here.
        RefrescarAvisoRevision();
        HayFilas = Filas.Count > 0;
        if (!HayFilas)
            Mensaje = "Esta OT no tiene operarios asignados. Asígnalos y ficha sus tiempos primero.";
    }

    [RelayCommand]
    private async Task GenerarAsync()
    {
        // Validation order: nothing selected, zero hours, missing hourly rate. Everything is
        // checked before any line is removed, so rejected input never leaves the OT without labour
        // lines.
        var seleccionadas = Filas.Where(f => f.Incluir).ToList();
        if (seleccionadas.Count == 0)
        {
            Mensaje = "Marca al menos un operario para facturar sus horas.";
            return;
        }
        if (seleccionadas.Any(f => f.HorasAFacturar <= 0))
        {
            Mensaje = "Algún operario tiene 0 horas. Desmárcalo o revisa sus tiempos.";
            return;
        }
        if (seleccionadas.Any(f => f.PrecioHora <= 0))
        {
            Mensaje = "Falta el precio/hora de algún operario. Ponlo en la ficha del operario o edítalo aquí.";
            return;
        }

        // Primero se quitan las líneas automáticas de mano de obra; si la OT ya está
        // facturada no se toca nada.
        if (!await _otRepo.EliminarLineasManoObraAutoAsync(_ordenTrabajoId))
        {
            Mensaje = "Esta OT ya está facturada: su parte no se puede cambiar. " +
                      "Si hay que corregir la mano de obra, hazlo con una rectificativa.";
            return;
        }

        // Lines are added one at a time and a failure does not stop the rest; the automatic lines
        // already removed are not restored.
        int anadidas = 0;
        var fallidas = new List<string>();
        foreach (var fila in seleccionadas)
        {
            var nueva = new LineaOT
            {
                Tipo = TipoLineaOT.ManoDeObra,
                // La descripción indica si las horas son las reales o las estimadas.
                Descripcion = $"Mano de obra — {fila.NombreOperario} " +
                              $"({fila.HorasAFacturar:0.##} h {(fila.UsarReales ? "reales" : "estimadas")})",
                // Se redondea con el mismo criterio que los importes.
                Cantidad = Impuestos.Redondear(fila.HorasAFacturar),
                PrecioUnitario = fila.PrecioHora
            };
            if (await _otRepo.AgregarLineaAsync(_ordenTrabajoId, nueva))
                anadidas++;
            else
                fallidas.Add(fila.NombreOperario);
        }

        if (anadidas == 0)
        {
            // Las líneas automáticas anteriores ya se quitaron y no entró ninguna nueva.
            Mensaje = "No se pudo añadir ninguna línea de mano de obra.";
            return;
        }

        // Set even when some lines failed, because the OT's labour lines have changed anyway.
        SeGeneraronLineas = true;
        Mensaje = $"{anadidas} línea(s) de mano de obra añadida(s) a la OT." +
                  (fallidas.Count > 0
                      ? " ⚠ NO se pudo añadir la de " + string.Join(", ", fallidas) +
                        ": revisa sus horas en la OT antes de facturar, porque sus líneas anteriores ya no están."
                      : "");
    }
}
