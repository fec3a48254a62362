using CommunityToolkit.Mvvm.ComponentModel;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// Una línea del pedido en el diálogo "Recibir mercancía": cantidad que llega ahora (editable),
/// pendiente calculado y, opcionalmente, los números de serie escaneados/introducidos separados por
/// comas o saltos de línea para los artículos con NS.
/// </summary>
public partial class LineaRecepcionItem : ObservableObject
{
    public LineaPedidoProveedor LineaPedido { get; }

    /// <summary>Cantidad pendiente de recibir en el pedido (solo informativo).</summary>
    public decimal Pendiente { get; }

    /// <summary>Cuánto se recibe ahora. Por defecto, cero.</summary>
    [ObservableProperty] private decimal cantidadARecibir;

    /// <summary>Texto libre con los NS escaneados, separados por comas o saltos de línea.</summary>
    [ObservableProperty] private string? numerosSerieTexto;

    public LineaRecepcionItem(LineaPedidoProveedor lineaPedido)
    {
        LineaPedido = lineaPedido;
        // For example, 10 ordered with 4 already received leaves 6 pending.
        Pendiente = lineaPedido.CantidadPedida - lineaPedido.CantidadRecibida;
        // Starting at zero means a line the operator leaves untouched receives nothing.
        cantidadARecibir = 0; // Sin entradas de inventario hasta que el operador introduzca cantidad y/o NS.
    }
}
