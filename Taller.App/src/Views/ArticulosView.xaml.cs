/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Taller.App.Views;

public partial class ArticulosView : UserControl
{
    public ArticulosView()
    {
        InitializeComponent();
    }
}
