using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.Data;

namespace Taller.App.ViewModels;

/// <summary>Una línea de mano de obra previa con sus datos de cobro.</summary>
public partial class FilaManoObra : ObservableObject
{
    public int OperarioId { get; }
    public string NombreOperario { get; }
    public decimal HorasEstimadas { get; }
    public decimal HorasReales { get; }
    public decimal HorasPendientesRevision { get; }

    [ObservableProperty] private bool incluir = true;
    [ObservableProperty] private bool usarReales = true;
    [ObservableProperty] private decimal precioHora;

    public FilaManoObra(ComparativaOperario c)
    {
        OperarioId = c.OperarioId;
        NombreOperario = c.NombreOperario;
        HorasEstimadas = c.HorasEstimadas;
        HorasReales = c.HorasReales;
        HorasPendientesRevision = c.HorasPendientesRevision;
        PrecioHora = c.PrecioHoraVenta;
        // Falls back to estimated hours when no real hours were clocked, so the line doesn't start
        // at an amount of zero.
        UsarReales = c.HorasReales > 0;
    }

    /// <summary>Las horas que se cobrarán con el criterio elegido.</summary>
    public decimal HorasAFacturar => UsarReales ? HorasReales : HorasEstimadas;
    /// <summary>
    /// For example, 2.5 h at 40 per hour gives 100.
    /// </summary>
    public decimal Importe => HorasAFacturar * PrecioHora;

    /// <summary>
    /// Aviso de que parte de las horas a facturar son presunción de cierre
    /// automático (fichaje olvidado), no presencia real en el taller. <c>null</c>
    /// cuando no aplica: que no hay nada pendiente de revisar, o que se está
    /// usando el estimado y no tiene sentido avisar.
    /// </summary>
    public string? AvisoRevision =>
        UsarReales && HorasPendientesRevision > 0
            ? $"⚠ {HorasPendientesRevision:0.##} h vienen de un fichaje que se quedó abierto y se " +
              "recortó a la jornada. Pregunta la hora real antes de cobrarlas."
            : null;

    public bool HayAvisoRevision => AvisoRevision is not null;

    /// <summary>
    /// Computed properties raise no notifications of their own, so every one that reads UsarReales
    /// is raised here. Without this, the amount and the warning would show stale values.
    /// </summary>
    partial void OnUsarRealesChanged(bool value)
    {
        OnPropertyChanged(nameof(HorasAFacturar));
        OnPropertyChanged(nameof(Importe));
        OnPropertyChanged(nameof(AvisoRevision));
        OnPropertyChanged(nameof(HayAvisoRevision));
    }

    /// <summary>
    /// Only Importe depends on the price; billable hours don't.
    /// </summary>
    partial void OnPrecioHoraChanged(decimal value) => OnPropertyChanged(nameof(Importe));
}
