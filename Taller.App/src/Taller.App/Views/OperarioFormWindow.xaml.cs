/*
 * Code-behind for a WPF window that only loads its XAML layout.
 */
using System.Windows;

namespace Taller.App.Views;

public partial class OperarioFormWindow : Window
{
    public OperarioFormWindow()
    {
        InitializeComponent();
    }
}
