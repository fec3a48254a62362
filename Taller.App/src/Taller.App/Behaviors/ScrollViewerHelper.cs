using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Taller.App.Behaviors;

/// <summary>
/// Hace que la rueda del ratón desplace directamente este <c>ScrollViewer</c>
/// desde <c>PreviewMouseWheel</c> y marque el evento como atendido, para que
/// no se lo quede otro control por el camino.
/// </summary>
public static class ScrollViewerHelper
{
    public static readonly DependencyProperty WheelScrollsSelfProperty =
        DependencyProperty.RegisterAttached(
            "WheelScrollsSelf", typeof(bool), typeof(ScrollViewerHelper),
            new PropertyMetadata(false, OnWheelScrollsSelfChanged));

    public static bool GetWheelScrollsSelf(DependencyObject o) => (bool)o.GetValue(WheelScrollsSelfProperty);
    public static void SetWheelScrollsSelf(DependencyObject o, bool value) => o.SetValue(WheelScrollsSelfProperty, value);

    private static void OnWheelScrollsSelfChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv) return;

        if ((bool)e.NewValue)
            sv.PreviewMouseWheel += Scroll;
        else
            sv.PreviewMouseWheel -= Scroll;
    }

    // Delta es positivo al girar la rueda hacia arriba, que debe acercar el
    // contenido al principio: por eso se resta.
    private static void Scroll(object sender, MouseWheelEventArgs e)
    {
        // If another handler already took the wheel, this one does not scroll again.
        if (e.Handled) return;

        var sv = (ScrollViewer)sender;
        // For example, at offset 300 one notch up (Delta 120) gives offset 180.
        sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta);
        // Marking it handled in the preview stops the bubbling MouseWheel, so inner controls do
        // not scroll as well.
        e.Handled = true;
    }
}
