/*
 * Dialog that runs the view model's generate command and closes with success only when the view
 * model reports that lines were generated.
 */
using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class ManoObraDesdeTiemposWindow : Window
{
    private readonly ManoObraDesdeTiemposViewModel _vm;

    public ManoObraDesdeTiemposWindow(ManoObraDesdeTiemposViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private async void Generar_Click(object sender, RoutedEventArgs e)
    {
        await _vm.GenerarCommand.ExecuteAsync(null);
        // If no lines were generated, the window stays open with no result set.
        if (_vm.SeGeneraronLineas)
        {
            DialogResult = true;
            Close();
        }
    }
}
