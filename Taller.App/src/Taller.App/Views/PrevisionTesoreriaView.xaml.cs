using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Taller.App.Services;

namespace Taller.App.Views;

/// <summary>
/// Previsión de tesorería: listado de vencimientos a cobrar y a pagar en un rango, con totales.
/// </summary>
public partial class PrevisionTesoreriaView : UserControl
{
    /// <summary>
    /// Sets no DataContext here; whoever creates the view must assign it.
    /// </summary>
    public PrevisionTesoreriaView()
    {
        InitializeComponent();
    }
}
