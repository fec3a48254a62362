using CommunityToolkit.Mvvm.ComponentModel;

namespace Taller.App.ViewModels;

/// <summary>
/// Una línea de la cesta del TPV. <c>Cantidad</c> acepta decimales; el resto (descripción,
/// precio, tipo de IVA) se captura al añadir la línea y no cambia después. ObservableObject para
/// que el TpvViewModel pueda recalcular los totales al vuelo cuando cambia la cantidad.
/// <c>ArticuloId</c> distingue un artículo del catálogo (null = ítem libre).
/// </summary>
public partial class LineaTpv : ObservableObject
{
    [ObservableProperty] private decimal cantidad;

    /// <summary>Id del artículo del catálogo, o null si es un ítem libre.</summary>
    public int? ArticuloId { get; init; }
    public string Descripcion { get; init; } = "";
    public decimal PrecioUnitario { get; init; }
    public decimal TipoIVA { get; init; } = 21m;

    /// <summary>Disponibilidad en el momento de añadir la línea.</summary>
    public decimal StockDisponible { get; init; }

    /// <summary>Para que el TpvViewModel pueda avisar del nuevo total cuando la cantidad de la
    /// línea cambia.</summary>
    public Action? Recalcular { get; set; }

    /// <summary>
    /// Subtotal is computed, so the toolkit raises no change for it; notify it here, then let the
    /// TpvViewModel recompute totals. While Recalcular is unassigned, only Subtotal refreshes.
    /// </summary>
    partial void OnCantidadChanged(decimal value)
    {
        OnPropertyChanged(nameof(Subtotal));
        Recalcular?.Invoke();
    }

    /// <summary>cantidad × precio; el IVA y los totales por tipo los calcula el TpvViewModel.</summary>
    public decimal Subtotal => Cantidad * PrecioUnitario;
}
