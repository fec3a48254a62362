/*
 * Pairs a work order with a bindable selection flag, so a checklist can track which orders are
 * ticked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Taller.Domain;

namespace Taller.App.ViewModels;

public partial class OrdenTrabajoCheckItem : ObservableObject
{
    public OrdenTrabajo OrdenTrabajo { get; }

    /// <summary>
    /// The toolkit generates a public Seleccionado property that raises change notifications.
    /// </summary>
    [ObservableProperty]
    private bool seleccionado;

    public OrdenTrabajoCheckItem(OrdenTrabajo ordenTrabajo)
    {
        OrdenTrabajo = ordenTrabajo;
    }
}
