using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Taller.App.Views;

/// <summary>Presupuestos + Facturas en pestañas.</summary>
public partial class PresupuestosFacturasView : UserControl
{
    private readonly ViewModels.PresupuestosViewModel _presupuestosVm;
    private readonly ViewModels.FacturasViewModel _facturasVm;

    /// <summary>
    /// Both view models are created here, before any caller can run the Seleccionar/Iniciar
    /// methods, so those methods can be called right after construction.
    /// </summary>
    public PresupuestosFacturasView()
    {
        InitializeComponent();

        _presupuestosVm = App.CrearParaPantalla<ViewModels.PresupuestosViewModel>();
        PresupuestosContent.Content = new PresupuestosView { DataContext = _presupuestosVm };

        _facturasVm = App.CrearParaPantalla<ViewModels.FacturasViewModel>();
        FacturasContent.Content = new FacturasView { DataContext = _facturasVm };
    }

    /// <summary>Abre la pestaña de Facturas y selecciona la factura indicada.</summary>
    public async Task SeleccionarFacturaAsync(int facturaId)
    {
        // Index 1 is the Facturas tab and index 0 is Presupuestos; this must match the tab order
        // in the XAML. The tab switches before the selection is awaited.
        TabPrincipal.SelectedIndex = 1;
        await _facturasVm.SeleccionarFacturaIdAsync(facturaId);
    }

    /// <summary>Abre la pestaña de Presupuestos y selecciona el presupuesto indicado.</summary>
    public async Task SeleccionarPresupuestoAsync(int presupuestoId)
    {
        TabPrincipal.SelectedIndex = 0;
        await _presupuestosVm.SeleccionarPresupuestoIdAsync(presupuestoId);
    }

    /// <summary>Inicia un presupuesto nuevo para un cliente (y, si llegara, su vehículo).</summary>
    public async Task IniciarNuevoPresupuestoAsync(int clienteId, int? vehiculoId)
    {
        TabPrincipal.SelectedIndex = 0;
        await _presupuestosVm.IniciarNuevoParaAsync(clienteId, vehiculoId);
    }

    /// <summary>Callback hacia el listado de Órdenes del Taller (para el enlace desde un presupuesto ya convertido).</summary>
    public void ConfigurarNavegacionOT(Action<int> navegarAOT) => _presupuestosVm.NavegarAOTId = navegarAOT;
}
