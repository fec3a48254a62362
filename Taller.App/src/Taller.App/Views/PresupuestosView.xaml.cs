/*
 * Only loads the XAML layout; whoever creates it sets the view model as DataContext.
 */
using System.Windows.Controls;
using Taller.App.Services;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class PresupuestosView : UserControl
{
    public PresupuestosView()
    {
        InitializeComponent();
    }
}
