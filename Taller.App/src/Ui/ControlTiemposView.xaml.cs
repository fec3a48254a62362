/*
 * Builds three time-control screens (time logging, weekly planning and absences), each a view
 * whose DataContext is a view model from App.CrearParaPantalla, and places them in the XAML
 * content hosts.
 */
using System.Windows.Controls;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class ControlTiemposView : UserControl
{
    public ControlTiemposView()
    {
        InitializeComponent();

        var registroVm = App.CrearParaPantalla<RegistroTiemposViewModel>();
        RegistroContent.Content = new RegistroTiemposView { DataContext = registroVm };

        var planningVm = App.CrearParaPantalla<PlanningSemanalViewModel>();
        PlanningContent.Content = new PlanningSemanalView { DataContext = planningVm };

        var ausenciasVm = App.CrearParaPantalla<AusenciasViewModel>();
        AusenciasContent.Content = new AusenciasView { DataContext = ausenciasVm };
    }
}
