using System.Windows;
using System.Windows.Controls;
using Taller.App.Services;
using Taller.App.ViewModels;

namespace Taller.App.Views;

/// <summary>
/// Informe de valoración del stock: KPIs y un gráfico de barras nativo WPF con las familias filtradas.
/// Recibe los datos ya calculados por <see cref="StockValoradoViewModel"/>.
/// </summary>
public partial class StockValoradoView : UserControl
{
    /// <summary>
    /// Only loads the XAML; the view model must be assigned as DataContext from outside.
    /// </summary>
    public StockValoradoView()
    {
        InitializeComponent();
    }
}
