/*
 * Window listing a client's invoice history. Its view model comes from App.CrearParaPantalla, and
 * callers fill it by awaiting CargarAsync with the client after construction.
 */
using System.Threading.Tasks;
using System.Windows;
using Taller.App.ViewModels;
using Taller.Domain;

namespace Taller.App.Views;

public partial class HistorialFacturasClienteWindow : Window
{
    public HistorialFacturasClienteWindow()
    {
        InitializeComponent();
        DataContext = App.CrearParaPantalla<HistorialFacturasClienteViewModel>();
    }

    public async Task CargarAsync(Cliente cliente)
    {
        if (DataContext is HistorialFacturasClienteViewModel vm)
            await vm.CargarAsync(cliente);
    }
}
