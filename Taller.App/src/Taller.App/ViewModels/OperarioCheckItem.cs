using CommunityToolkit.Mvvm.ComponentModel;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>Operario marcable en la OT, con sus horas estimadas; avisa al marcarlo o desmarcarlo.</summary>
public partial class OperarioCheckItem : ObservableObject
{
    public Operario Operario { get; }

    [ObservableProperty]
    private bool seleccionado;

    [ObservableProperty]
    private decimal horasEstimadas;

    /// <summary>Lo llama cada cambio de <see cref="Seleccionado"/> (la OT guarda la asignación).</summary>
    public Action? OnSeleccionadoCambiado { get; init; }

    /// <summary>
    /// The callback is set by the object initializer, which runs after this constructor, so setting
    /// Seleccionado here never calls it. Building the list from saved data therefore saves nothing.
    /// </summary>
    public OperarioCheckItem(Operario operario, bool seleccionado, decimal horas)
    {
        Operario = operario;
        Seleccionado = seleccionado;
        HorasEstimadas = horas;
    }

    partial void OnSeleccionadoChanged(bool value) => OnSeleccionadoCambiado?.Invoke();
}
