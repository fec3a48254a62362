/*
 * Restores and saves two user-adjustable heights on the work order screen through a preferences
 * service. On load it applies the stored heights for the alerts row and the description box,
 * falling back to 200 and 54. Dragging the splitter or the description grip saves the new size
 * when the drag ends.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls.Primitives;
using Taller.App.Services;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class OrdenesTrabajoView : System.Windows.Controls.UserControl
{
    private const double AltoAvisosDefecto = 200;
    private const double AltoDescripcionDefecto = 54;

    private readonly PreferenciasTamanosService? _prefs;

    public OrdenesTrabajoView()
    {
        InitializeComponent();
        // App.Services may be null, and without the service the sizes are neither restored nor
        // saved.
        _prefs = App.Services?.GetService<PreferenciasTamanosService>();
        Loaded += AlCargar;
    }

    private void AlCargar(object sender, RoutedEventArgs e)
    {
        if (_prefs is null) return;
        FilaAvisos.Height = new GridLength(_prefs.Obtener("ot.avisos", AltoAvisosDefecto));
        TxtDescripcion.Height = _prefs.Obtener("ot.descripcion", AltoDescripcionDefecto);
    }

    private void DivisorAvisos_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _prefs?.Guardar("ot.avisos", FilaAvisos.ActualHeight);
    }

    private void AsaDescripcion_DragDelta(object sender, DragDeltaEventArgs e)
    {
        double altoNuevo = TxtDescripcion.ActualHeight + e.VerticalChange;
        // Clamps the height to the range 40 to 400. For example, 380 plus a 50 drag gives 430,
        // which is stored as 400.
        TxtDescripcion.Height = Math.Max(40, Math.Min(400, altoNuevo));
    }

    private void AsaDescripcion_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // Saves the Height that was set rather than ActualHeight, so the clamped value is the one
        // restored next time.
        _prefs?.Guardar("ot.descripcion", TxtDescripcion.Height);
    }
}
