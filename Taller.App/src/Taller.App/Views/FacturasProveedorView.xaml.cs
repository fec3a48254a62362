/*
 * User control whose code-behind only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Taller.App.Views;

public partial class FacturasProveedorView : UserControl
{
    public FacturasProveedorView()
    {
        InitializeComponent();
    }
}
