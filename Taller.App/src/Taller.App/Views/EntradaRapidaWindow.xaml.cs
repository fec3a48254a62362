using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class EntradaRapidaWindow : Window
{
    /// <summary>Id de la OT creada, para que la ventana padre pueda abrirla</summary>
    public int? OrdenTrabajoCreadaId { get; private set; }

    public EntradaRapidaWindow(EntradaRapidaViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        // El ViewModel nos señala cuándo se ha creado la OT; entonces cerramos esta
        // ventana con DialogResult = true y guardamos el id para la ventana padre.
        vm.EntradaCreada += otId =>
        {
            // Stored before closing so the parent can read it once ShowDialog returns.
            OrdenTrabajoCreadaId = otId;
            // WPF only allows setting DialogResult on a window opened with ShowDialog, and throws
            // otherwise.
            DialogResult = true;
            Close();
        };
    }
}
