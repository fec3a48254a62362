using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class TpvView : UserControl
{
    public TpvView()
    {
        InitializeComponent();

        // Foco en el campo del escáner al entrar (y tras cada aviso), para que
        // la pistola gane el teclado sin clicar nada.
        Loaded += (_, _) =>
        {
            // Loaded can fire again when the control is re-added to the tree, and reassigning the
            // delegate simply replaces it.
            if (DataContext is TpvViewModel vm)
            {
                // BeginInvoke defers the focus until the dispatcher finishes its current work,
                // such as closing a notice.
                vm.EnfocarEscaner = () => Dispatcher.BeginInvoke(new System.Func<bool>(() => TxtCodigo.Focus()));
            }

            TxtCodigo.Focus();
        };
    }

    private async void Codigo_KeyDown(object sender, KeyEventArgs e)
    {
        // El escáner escribe el código y envía Intro: eso dispara la búsqueda del artículo.
        if (e.Key != Key.Enter) return;
        if (DataContext is not TpvViewModel vm) return;

        e.Handled = true;                       // evita el pitido del Intro en el TextBox
        // If a lookup is still running, this Enter is already marked handled and its code is
        // dropped, not queued.
        if (vm.ProcesarCodigoCommand.IsRunning) return;
        await vm.ProcesarCodigoCommand.ExecuteAsync(null);
    }
}
