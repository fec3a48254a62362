/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Taller.App.Views;

public partial class AusenciasView : UserControl
{
    public AusenciasView()
    {
        InitializeComponent();
    }
}
