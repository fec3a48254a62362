/*
 * Window that only loads its layout and binds the given MigracionViewModel.
 */
using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class MigracionWindow : Window
{
    public MigracionWindow(MigracionViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
