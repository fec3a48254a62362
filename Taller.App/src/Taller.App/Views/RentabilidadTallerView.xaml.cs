using System.Windows;
using System.Windows.Controls;
using Taller.App.Services;
using Taller.App.ViewModels;

namespace Taller.App.Views;

/// <summary>
/// Rentabilidad del taller: KPIs + gráficos con barras nativas WPF (ingresos/gastos/beneficio por mes,
/// costes, jornales y ranking de técnicos). Recibe los datos ya calculados por <see cref="RentabilidadTallerViewModel"/>.
/// </summary>
public partial class RentabilidadTallerView : UserControl
{
    /// <summary>
    /// Only loads the XAML; the view model must be assigned as DataContext from outside.
    /// </summary>
    public RentabilidadTallerView()
    {
        InitializeComponent();
    }
}
