/*
 * Window bound to the activation view model passed in; its close button just closes it.
 */
using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class ActivacionWindow : Window
{
    public ActivacionWindow(ActivacionViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();
}
