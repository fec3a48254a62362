using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

/// <summary>
/// Asistente de primer uso. Solo se da por completado, con
/// <see cref="Window.DialogResult"/> a true, cuando el VM reporta <c>Completado</c>.
/// </summary>
public partial class BienvenidaWindow : Window
{
    private readonly BienvenidaViewModel _vm;

    public BienvenidaWindow(BienvenidaViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private void Guardar_Click(object sender, RoutedEventArgs e)
    {
        _vm.GuardarCommand.Execute(null);
        // If Completado stays false, the window stays open and DialogResult stays unset.
        if (_vm.Completado)
        {
            DialogResult = true;
            Close();
        }
    }

    private void Omitir_Click(object sender, RoutedEventArgs e)
    {
        // Skipping also goes through the view model, and closing depends on Completado in the same
        // way.
        _vm.OmitirCommand.Execute(null);
        if (_vm.Completado)
        {
            DialogResult = true;
            Close();
        }
    }
}
