/*
 * Report view that reloads its data whenever the selected year changes.
 */
using System.Windows.Controls;
using Taller.App.Services;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class Informe347View : UserControl
{
    public Informe347View()
    {
        InitializeComponent();
    }

    private void Ano_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Hands the view model's CargarCommand to CargaDatos.EnColaAsync, and any failure text
        // goes into Mensaje; the change is ignored until the view model is the DataContext.
        if (DataContext is Informe347ViewModel vm)
            CargaDatos.EnColaAsync(() => vm.CargarCommand.ExecuteAsync(null), fallo => vm.Mensaje = fallo);
    }
}
