/*
 * Hosts three purchasing screens (orders, suppliers and supplier invoices), each a view whose
 * DataContext is a view model from App.CrearParaPantalla. Selecting the first or third tab queues
 * a reload of that screen's combo data through CargaDatos. Any failure text goes into that view
 * model's Mensaje. The suppliers tab at index 1 triggers no reload.
 */
using System.Windows.Controls;
using Taller.App.Services;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class ComprasView : UserControl
{
    private readonly PedidosProveedorViewModel _pedidosVm;
    private readonly FacturasProveedorViewModel _facturasVm;

    public ComprasView()
    {
        InitializeComponent();

        _pedidosVm = App.CrearParaPantalla<PedidosProveedorViewModel>();
        PedidosContent.Content = new PedidosProveedorView { DataContext = _pedidosVm };

        var proveedoresVm = App.CrearParaPantalla<ProveedoresViewModel>();
        ProveedoresContent.Content = new ProveedoresView { DataContext = proveedoresVm };

        _facturasVm = App.CrearParaPantalla<FacturasProveedorViewModel>();
        FacturasProveedorContent.Content = new FacturasProveedorView { DataContext = _facturasVm };
    }

    private void TabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged is routed and bubbles, so changes from inner selectors such as combo
        // boxes also arrive here; only a TabControl source continues.
        if (e.Source is not TabControl tabControl)
            return;

        if (tabControl.SelectedIndex == 0)
        {
            CargaDatos.EnColaAsync(_pedidosVm.RecargarCombosAsync,
                fallo => _pedidosVm.Mensaje = fallo);
        }

        if (tabControl.SelectedIndex == 2)
        {
            CargaDatos.EnColaAsync(_facturasVm.RecargarCombosAsync,
                fallo => _facturasVm.Mensaje = fallo);
        }
    }
}
