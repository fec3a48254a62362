using System.Windows;
using System.Windows.Controls;
using Taller.App.ViewModels;
using Taller.Domain;

namespace Taller.App.Views;

/// <summary>
/// Vehículos de sustitución propios del taller (cesta + alta + lista).
///
/// Añadir NO guarda solo: solo MUEVE a la cesta; hay que pulsar Guardar. Así se pueden
/// meter varios a la vez y no se escribe ninguno en disco por accidente.
/// </summary>
public partial class VehiculosSustitutoView : UserControl
{
    public VehiculosSustitutoView()
    {
        // Loads the XAML markup; this constructor sets no DataContext and runs no other logic.
        InitializeComponent();
    }
}
