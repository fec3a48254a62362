using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Taller.App.Services;

namespace Taller.App.Behaviors;

/// <summary>
/// Convierte un <c>ComboBox</c> en buscador: lo vuelve editable y, al teclear
/// un texto, filtra en vivo la vista de su lista por el texto que se muestra
/// de cada opción y abre el desplegable.
///
/// <para>
/// Al cerrar el desplegable se quita el filtro y se repone la vista entera;
/// el texto del campo NO se toca.
/// </para>
/// </summary>
public static class ComboBoxBuscador
{
    public static readonly DependencyProperty ActivoProperty =
        DependencyProperty.RegisterAttached(
            "Activo", typeof(bool), typeof(ComboBoxBuscador),
            new PropertyMetadata(false, OnActivoChanged));

    public static bool GetActivo(DependencyObject o) => (bool)o.GetValue(ActivoProperty);
    public static void SetActivo(DependencyObject o, bool valor) => o.SetValue(ActivoProperty, valor);

    private static void OnActivoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only switching it on does anything; setting it back to false leaves the combo editable
        // and keeps its handlers.
        if (d is not ComboBox c || e.NewValue is not true) return;

        c.IsEditable = true;
        // La búsqueda la hace el filtro, no la búsqueda incremental de WPF.
        c.IsTextSearchEnabled = false;
        // Keeps the dropdown open while typing, because closing it removes the filter.
        c.StaysOpenOnEdit = true;

        // The editable TextBox inside the template raises TextChanged, which bubbles up to the
        // combo; ComboBox has no TextChanged of its own.
        c.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnTextChanged));
        c.DropDownClosed += (s, _) => QuitarFiltro((ComboBox)s);
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        var combo = (ComboBox)sender;

        // Solo cuando el usuario está escribiendo en el combo.
        if (!combo.IsKeyboardFocusWithin) return;
        if (e.OriginalSource is not TextBox input) return;

        var texto = input.Text;
        // With no ItemsSource there is no view, so nothing is filtered.
        if (CollectionViewSource.GetDefaultView(combo.ItemsSource) is not { } vista) return;

        // Tecleado => filtramos. Texto vacío => quitamos el filtro.
        vista.Filter = string.IsNullOrWhiteSpace(texto)
            ? null
            : item => Taller.App.Services.BusquedaTexto.Contiene(TextoMostrado(item, combo.DisplayMemberPath), texto);

        // Con texto, el desplegable se abre para enseñar la lista filtrada.
        if (!string.IsNullOrWhiteSpace(texto) && !combo.IsDropDownOpen)
            combo.IsDropDownOpen = true;
    }

    private static void QuitarFiltro(ComboBox combo)
    {
        // The default view is shared by every control bound to the same collection, so the filter
        // affects them too.
        if (CollectionViewSource.GetDefaultView(combo.ItemsSource) is { } vista)
            vista.Filter = null;
    }

    // El texto por el que se busca a un ítem: el que se le mostraría en la
    // lista. DisplayMemberPath si lo tiene; si no, su ToString().
    private static string? TextoMostrado(object? item, string? displayMemberPath)
    {
        if (item is null) return null;

        var mostrado = string.IsNullOrEmpty(displayMemberPath)
            ? item.ToString()
            : item.GetType().GetProperty(displayMemberPath)?.GetValue(item)?.ToString();

        return mostrado;
    }
}
