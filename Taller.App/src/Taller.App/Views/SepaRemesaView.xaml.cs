using System.Windows;
using System.Windows.Controls;
using Taller.Domain;

namespace Taller.App.Views;

/// <summary>
/// Remesa de pago a proveedores (SEPA pain.001): el taller comunica a su banco las órdenes de pago.
/// </summary>
public partial class SepaRemesaView : UserControl
{
    public SepaRemesaView()
    {
        InitializeComponent();
    }
}
