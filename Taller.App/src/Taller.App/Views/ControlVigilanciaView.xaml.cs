/*
 * User control whose code-behind only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class ControlVigilanciaView : UserControl
{
    public ControlVigilanciaView()
    {
        InitializeComponent();
    }
}
