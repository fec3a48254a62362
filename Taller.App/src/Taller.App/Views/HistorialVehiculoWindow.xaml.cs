/*
 * Window showing a vehicle's history; the view model comes from App.CrearParaPantalla, and the
 * caller loads it by awaiting CargarAsync with the vehicle id.
 */
using System.Threading.Tasks;
using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class HistorialVehiculoWindow : Window
{
    public HistorialVehiculoWindow()
    {
        InitializeComponent();
        DataContext = App.CrearParaPantalla<HistorialVehiculoViewModel>();
    }

    public async Task CargarAsync(int vehiculoId)
    {
        if (DataContext is HistorialVehiculoViewModel vm)
            await vm.CargarAsync(vehiculoId);
    }
}
