using System.Windows;
using System.Windows.Controls;
using Taller.Domain;

namespace Taller.App.Views;

/// <summary>
/// Remesa de adeudos a clientes (SEPA pain.008): el taller pasa al banco los cobros domiciliados.
/// </summary>
public partial class SepaRemesaView : UserControl
{
    /// <summary>
    /// The code-behind only loads the XAML and adds no behaviour.
    /// </summary>
    public SepaRemesaView()
    {
        InitializeComponent();
    }
}
