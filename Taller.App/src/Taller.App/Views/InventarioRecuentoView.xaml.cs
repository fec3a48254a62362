/*
 * Code-behind for a user control that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace Taller.App.Views;

public partial class InventarioRecuentoView : UserControl
{
    public InventarioRecuentoView()
    {
        InitializeComponent();
    }
}
