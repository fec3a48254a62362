using System.Windows;
using System.Windows.Controls;
using Taller.App.ViewModels;

namespace Taller.App.Views;

/// <summary>
/// Gestión de stock en pestañas: Artículos, Proveedores, Pedidos a proveedor, Historial, Recuento y Almacenes.
/// Cada pestaña es un UserControl independiente enganchado a su ViewModel;
/// se crean de forma perezosa al abrirla por primera vez.
/// </summary>
public partial class StockView : UserControl
{
    public StockView()
    {
        InitializeComponent();
        // Loads the initially selected tab directly instead of waiting for a SelectionChanged
        // event.
        CargarPestanaActual();
    }

    /// <summary>
    /// Lists and combo boxes inside the tabs also raise SelectionChanged, which bubbles up to here;
    /// only TabControl sources trigger a load. The null checks below make repeated calls harmless.
    /// </summary>
    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // El SelectionChanged se propaga desde los TabControl internos de cada pestaña.
        if (e.Source is TabControl) CargarPestanaActual();
    }

    /// <summary>Carga bajo demanda la pestaña seleccionada (solo su primer uso).</summary>
    private void CargarPestanaActual()
    {
        // Cases 0–5 must follow the tab order in the XAML. Any other index, such as -1 with no
        // selection, loads nothing. Each view and its view model are created once and then kept
        // for the life of this control.
        switch (Tabs.SelectedIndex)
        {
            case 0:
                if (ArticulosContent.Content == null)
                    ArticulosContent.Content = new ArticulosView
                        { DataContext = App.CrearParaPantalla<ArticulosViewModel>() };
                break;
            case 1:
                if (ProveedoresContent.Content == null)
                    ProveedoresContent.Content = new ProveedoresView
                        { DataContext = App.CrearParaPantalla<ProveedoresViewModel>() };
                break;
            case 2:
                if (PedidosContent.Content == null)
                    PedidosContent.Content = new PedidosProveedorView
                        { DataContext = App.CrearParaPantalla<PedidosProveedorViewModel>() };
                break;
            case 3:
                if (HistorialContent.Content == null)
                    HistorialContent.Content = new HistorialMovimientosView
                        { DataContext = App.CrearParaPantalla<HistorialMovimientosViewModel>() };
                break;
            case 4:
                if (RecuentoContent.Content == null)
                    RecuentoContent.Content = new InventarioRecuentoView
                        { DataContext = App.CrearParaPantalla<InventarioRecuentoViewModel>() };
                break;
            case 5:
                if (AlmacenesContent.Content == null)
                    AlmacenesContent.Content = new AlmacenesView
                        { DataContext = App.CrearParaPantalla<AlmacenesViewModel>() };
                break;
        }
    }
}
