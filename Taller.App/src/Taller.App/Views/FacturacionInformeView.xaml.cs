/*
 * User control whose code-behind only loads its XAML layout.
 */
using System.Windows.Controls;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class FacturacionInformeView : UserControl
{
    public FacturacionInformeView()
    {
        InitializeComponent();
    }
}
