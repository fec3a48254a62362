/*
 * Pairs a Permiso with a fixed label and a bindable checked flag for one checkbox.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Taller.Domain;

namespace Taller.App.ViewModels;

public partial class PermisoCheck : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public Marcado property that raises change notifications.
    /// </summary>
    [ObservableProperty] private bool marcado;

    public Permiso Permiso { get; }

    public string Etiqueta { get; }

    public PermisoCheck(Permiso permiso, string etiqueta)
    {
        Permiso = permiso;
        Etiqueta = etiqueta;
    }
}
