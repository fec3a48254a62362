using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Taller.App;

/// <summary>
/// Comportamiento global de scroll con la rueda: todos los paneles con
/// desplazamiento van a 0,4× de la velocidad habitual.
/// </summary>
public static class ScrollSpeed
{
    private const double Factor = 0.4;

    /// <summary>
    /// Call once at startup. The class handler covers every ScrollViewer, and each extra call adds
    /// another handler.
    /// </summary>
    public static void Registrar()
    {
        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnWheel));
    }

    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not ScrollViewer sv)
            return;

        // Solo se atiende el scrollviewer más interno, a partir de OriginalSource,
        // que todavía puede avanzar en esa dirección; el resto deja pasar el evento.
        if (!ReferenceEquals(
                PrimeroQuePuedeDesplazarse(e.OriginalSource as DependencyObject, e.Delta), sv))
            return;

        // Los ScrollViewers con desplazamiento lógico (CanContentScroll) conservan
        // su comportamiento de fábrica.
        if (sv.CanContentScroll)
            return;

        // Marking handled stops the built-in scroll and keeps outer viewers from scrolling too.
        e.Handled = true;

        // Velocidad base del sistema (SystemParameters.WheelScrollLines × 16 px
        // por muesca) multiplicada por Factor.
        var lines = SystemParameters.WheelScrollLines;
        // A non-positive WheelScrollLines falls back to 3 lines.
        if (lines <= 0)
            lines = 3;

        // One notch up (Delta 120) at 3 lines: 1 × 3 × 16 × 0.4 = 19.2 px. Positive delta lowers
        // the offset.
        var delta = (e.Delta / 120.0) * lines * 16 * Factor;
        sv.ScrollToVerticalOffset(sv.VerticalOffset - delta);
    }

    /// <summary>
    /// Scrollviewer anidado más interno, a partir de <paramref name="origen"/>,
    /// que aún puede avanzar en esa dirección. Si ninguno, <c>null</c>.
    /// </summary>
    internal static ScrollViewer? PrimeroQuePuedeDesplazarse(DependencyObject? origen, int delta)
    {
        // Walks outward: after each viewer the search resumes from its parent, so the innermost
        // viewers are tried first.
        for (var sv = ScrollViewerMasCercano(origen); sv is not null; sv = ScrollViewerMasCercano(PadreDe(sv)))
        {
            if (PuedeDesplazarse(sv, delta))
                return sv;
        }
        return null;
    }

    /// <summary>
    /// <c>true</c> si todavía cabe avanzar hacia arriba (delta &gt;= 0)
    /// o hacia abajo (delta &lt; 0).
    /// </summary>
    internal static bool PuedeDesplazarse(ScrollViewer sv, int delta)
    {
        if (sv.ScrollableHeight <= 0)
            return false;
        // The 0.5 px margin treats offsets within half a pixel of an end as already at that end.
        return delta >= 0 ? sv.VerticalOffset > 0.5 : sv.VerticalOffset < sv.ScrollableHeight - 0.5;
    }

    private static DependencyObject? PadreDe(ScrollViewer sv)
        => VisualTreeHelper.GetParent(sv) ?? ((FrameworkElement)sv).Parent;

    internal static ScrollViewer? ScrollViewerMasCercano(DependencyObject? o)
    {
        DependencyObject? parent;
        while (o is not null and not ScrollViewer)
        {
            // VisualTreeHelper throws on non-Visual elements such as content elements, so those
            // are walked through the logical tree.
            parent = o is Visual or Visual3D
                ? VisualTreeHelper.GetParent(o) ?? (o as FrameworkElement)?.Parent
                : LogicalTreeHelper.GetParent(o) ?? (o as FrameworkContentElement)?.Parent;
            o = parent;
        }
        return o as ScrollViewer;
    }
}
