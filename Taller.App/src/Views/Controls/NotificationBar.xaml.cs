/*
 * Shows a dismissable banner whose look depends on the text it carries. Setting the Mensaje
 * dependency property triggers OnMensajeChanged. For blank text it hides the control. Otherwise it
 * picks a notification kind, forced to error by EsError or else guessed from keywords by
 * DetectarTipo, maps that kind to colours and an icon via Colores, and shows the banner. One
 * DispatcherTimer field, shared by the change handler and the close button, auto-hides success and
 * info banners.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace Taller.App.Views.Controls;

/// <summary>
/// Banner de notificación reutilizable.
/// Úsalo colocando una propiedad Mensaje en el ViewModel y enlazándola
/// desde el XAML de la vista. El banner se muestra solo cuando
/// Mensaje no es null ni vacío, y los mensajes de éxito o informativos
/// se ocultan automáticamente tras 5 segundos.
/// </summary>
public partial class NotificationBar : UserControl
{
    // ---- Propiedad de dependencia que expondremos al XAML ----
    public static readonly DependencyProperty MensajeProperty =
        DependencyProperty.Register(nameof(Mensaje), typeof(string), typeof(NotificationBar),
            new PropertyMetadata(null, OnMensajeChanged));

    /// <summary>
    /// Read only when Mensaje changes, so setting EsError alone does not restyle a banner already
    /// shown; to mark a message as an error it must be set before the message.
    /// </summary>
    public static readonly DependencyProperty EsErrorProperty =
        DependencyProperty.Register(nameof(EsError), typeof(bool), typeof(NotificationBar),
            new PropertyMetadata(false));

    public string? Mensaje
    {
        get => (string?)GetValue(MensajeProperty);
        set => SetValue(MensajeProperty, value);
    }

    public bool EsError
    {
        get => (bool)GetValue(EsErrorProperty);
        set => SetValue(EsErrorProperty, value);
    }

    /// <summary>
    /// Pending auto-hide timer, if any; a new one replaces it for each success or info message.
    /// </summary>
    private DispatcherTimer? _timer;

    public NotificationBar()
    {
        InitializeComponent();
    }

    private static void OnMensajeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The callback is static and shared by every instance, so the instance comes from the
        // sender.
        if (d is not NotificationBar bar) return;

        var texto = e.NewValue as string;
        // Stopping the previous timer first keeps an older countdown from hiding a newer message
        // before that message's own five seconds are up.
        bar._timer?.Stop();

        // Null, empty or whitespace-only text collapses the banner rather than showing an empty
        // one.
        if (string.IsNullOrWhiteSpace(texto))
        {
            bar.Visibility = Visibility.Collapsed;
            return;
        }

        var tipo = bar.EsError ? TipoNotif.Error : DetectarTipo(texto);
        var (bg, fg, border, icono) = Colores(tipo);

        bar.BannerBorder.Background = new SolidColorBrush(bg);
        bar.BannerBorder.BorderBrush = new SolidColorBrush(border);
        bar.BannerBorder.BorderThickness = new Thickness(1);
        bar.IconoTxt.Text = icono;
        bar.IconoTxt.Foreground = new SolidColorBrush(fg);
        bar.MensajeTxt.Text = texto;
        bar.MensajeTxt.Foreground = new SolidColorBrush(fg);
        // The banner becomes visible only after icon, text and colours are all set.
        bar.Visibility = Visibility.Visible;

        // Éxito y avisos leves se ocultan solos; los errores y advertencias se quedan
        // hasta que el usuario los cierre o lance otra operación.
        if (tipo is TipoNotif.Success or TipoNotif.Info)
        {
            bar._timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            bar._timer.Tick += (_, _) =>
            {
                // Stopping on the first tick makes the timer a one-shot delay.
                bar._timer.Stop();
                bar.Visibility = Visibility.Collapsed;
            };
            bar._timer.Start();
        }
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e)
    {
        // A manual close also cancels any pending auto-hide; a later change of Mensaje shows the
        // banner again.
        _timer?.Stop();
        Visibility = Visibility.Collapsed;
    }

    private enum TipoNotif { Success, Error, Warning, Info }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: errors, then warnings, then successes,
    /// else Info. Matching is a case-insensitive substring search, so "Cliente creado, pero falta
    /// el email" becomes Error because "falta" is tested before "creado".
    /// </summary>
    private static TipoNotif DetectarTipo(string texto)
    {
        var t = texto.ToLowerInvariant();
        if (t.Contains("error") || t.Contains("no se pudo") ||
            t.Contains("no encontr") || t.Contains("falta")) return TipoNotif.Error;

        if (t.Contains("no hay saldo") || t.Contains("se dio de baja") ||
            t.Contains("no es válido") || t.Contains("ha rechazado") ||
            t.Contains("rechaza") || t.Contains("no permite") ||
            t.Contains("no parece un número")) return TipoNotif.Warning;

        if (t.Contains("⚠") || t.Contains("garantía") ||
            t.Contains("selecciona primero") || t.Contains("atención")) return TipoNotif.Warning;

        // Reached only when no error or warning keyword matched, so a success word inside a
        // failure message is outranked.
        if (t.Contains("creado") || t.Contains("creada") ||
            t.Contains("actualizado") || t.Contains("actualizada") ||
            t.Contains("exportado") || t.Contains("exportada") ||
            t.Contains("generado") || t.Contains("generada") ||
            t.Contains("enviado") || t.Contains("eliminado") ||
            t.Contains("eliminada") || t.Contains("cobro") ||
            t.Contains("correctamente") || t.Contains("vinculada"))
            return TipoNotif.Success;

        return TipoNotif.Info;
    }

    /// <summary>
    /// Returns background, foreground and border colours plus the icon glyph; Info falls to the
    /// default arm.
    /// </summary>
    private static (Color bg, Color fg, Color border, string icono) Colores(TipoNotif tipo) =>
        tipo switch
        {
            TipoNotif.Success => (Color.FromRgb(232, 245, 233), Color.FromRgb(27, 94, 32),  Color.FromRgb(129, 199, 132), "✓"),
            TipoNotif.Error   => (Color.FromRgb(255, 235, 238), Color.FromRgb(183, 28, 28), Color.FromRgb(239, 154, 154), "✗"),
            TipoNotif.Warning => (Color.FromRgb(255, 248, 225), Color.FromRgb(230, 81, 0),  Color.FromRgb(255, 204, 128), "⚠"),
            _                 => (Color.FromRgb(227, 242, 253), Color.FromRgb(13, 71, 161), Color.FromRgb(144, 202, 249), "ℹ")
        };
}
