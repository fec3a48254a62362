/*
 * Hosts a set of report panels and builds each panel's view and view model only when its container
 * first needs content. The constructor maps each ContentControl to a factory. It fills the first
 * panel when the control loads, and it sends every container's visibility change to the same
 * creation routine. Crear builds content once per container and never rebuilds it, so each panel
 * keeps its view model for the life of this control.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class InformesView : UserControl
{
    /// <summary>
    /// One factory per container. The keys are the XAML ContentControls that hold each report
    /// panel.
    /// </summary>
    private readonly Dictionary<ContentControl, Func<object>> _perezosos = new();

    public InformesView()
    {
        InitializeComponent();

        _perezosos[FacturacionContent] = () => new FacturacionInformeView { DataContext = App.CrearParaPantalla<FacturacionInformeViewModel>() };
        _perezosos[ListadoOTContent] = () => new ListadoOTInformeView { DataContext = App.CrearParaPantalla<ListadoOTInformeViewModel>() };
        _perezosos[StockValoradoContent] = () => new StockValoradoView { DataContext = App.CrearParaPantalla<StockValoradoViewModel>() };
        _perezosos[RentabilidadContent] = () => new RentabilidadTallerView { DataContext = App.CrearParaPantalla<RentabilidadTallerViewModel>() };
        _perezosos[DocumentosContent] = () => new DocumentosView { DataContext = App.CrearParaPantalla<DocumentosViewModel>() };
        _perezosos[OperariosContent] = () => new OperariosInformeView { DataContext = App.CrearParaPantalla<OperariosInformeViewModel>() };
        _perezosos[IVAContent] = () => new IVAInformeView { DataContext = App.CrearParaPantalla<IVAInformeViewModel>() };
        _perezosos[ImpagadosContent] = () => new ImpagadosInformeView { DataContext = App.CrearParaPantalla<ImpagadosInformeViewModel>() };
        _perezosos[TesoreriaContent] = () => new PrevisionTesoreriaView { DataContext = App.CrearParaPantalla<PrevisionTesoreriaViewModel>() };
        _perezosos[ControlContent] = () => new ControlVigilanciaView { DataContext = App.CrearParaPantalla<ControlVigilanciaViewModel>() };
        _perezosos[SepaContent] = () => new SepaRemesaView { DataContext = App.CrearParaPantalla<SepaRemesaViewModel>() };
        _perezosos[VerifactuContent] = () => new VerifactuView { DataContext = App.CrearParaPantalla<VerifactuViewModel>() };
        // Unlike the other panels, this view model is taken straight from the service container
        // with GetRequiredService, which throws if the type is not registered.
        _perezosos[Informe347Content] = () => new Informe347View { DataContext = App.Services.GetRequiredService<Informe347ViewModel>() };

        // Builds the first panel on load, so it has content without waiting for a visibility
        // change.
        Loaded += (_, _) => Crear(FacturacionContent);
        // A visibility change in either direction, showing or hiding, calls Crear. Its content
        // check makes repeated calls do nothing.
        foreach (var contenedor in _perezosos.Keys)
            contenedor.IsVisibleChanged += (remitente, _) => Crear((ContentControl)remitente);
    }

    private void Crear(ContentControl contenedor)
    {
        // Already built: keeps the existing view and its state instead of creating a new view
        // model.
        if (contenedor.Content is not null) return;
        // A container with no factory in the map is left untouched.
        if (!_perezosos.TryGetValue(contenedor, out var fabrica)) return;
        contenedor.Content = fabrica();
    }
}
