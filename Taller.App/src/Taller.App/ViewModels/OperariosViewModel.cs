/*
 * Backs an operator editing screen, holding a list loaded from the repository and a set of
 * bindable form fields. Selecting an operator copies its values into the fields. Saving creates or
 * updates the operator depending on whether the edit id is zero. Saving or deleting then reloads
 * the list and clears the selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

public partial class OperariosViewModel : ObservableObject
{
    private readonly OperarioRepository _operarioRepo;

    public ObservableCollection<Operario> Operarios { get; } = new();

    [ObservableProperty] private Operario? operarioSeleccionado;

    /// <summary>
    /// Zero marks a new operator; any other value is the id copied from the selected one.
    /// </summary>
    [ObservableProperty] private int operarioIdEdicion;
    [ObservableProperty] private string operarioNombre = string.Empty;
    [ObservableProperty] private bool operarioActivo = true;
    [ObservableProperty] private decimal operarioHorasJornada = 8;
    [ObservableProperty] private decimal operarioCostoHora;
    [ObservableProperty] private string? mensaje;

    public OperariosViewModel(OperarioRepository operarioRepo)
    {
        _operarioRepo = operarioRepo;
        // The constructor cannot await, so the first load starts without waiting and the list
        // fills when it completes.
        _ = CargarAsync();
    }

    private async Task CargarAsync()
    {
        // Inactive operators are included so the list shows every operator.
        var operarios = await _operarioRepo.ListarAsync(soloActivos: false);
        // The collection has no setter, so it is refilled in place and the bound view keeps the
        // same instance.
        Operarios.Clear();
        foreach (var o in operarios) Operarios.Add(o);
    }

    /// <summary>
    /// Runs on each selection change; null resets the form to its defaults.
    /// </summary>
    partial void OnOperarioSeleccionadoChanged(Operario? value)
    {
        if (value is null)
        {
            LimpiarFormulario();
            return;
        }

        OperarioIdEdicion = value.Id;
        OperarioNombre = value.Nombre;
        OperarioActivo = value.Activo;
        OperarioHorasJornada = value.HorasJornada;
        OperarioCostoHora = value.CostoHora;
    }

    [RelayCommand]
    private void NuevoOperario()
    {
        OperarioSeleccionado = null;
        // Called explicitly because setting an already-null selection raises no change, so the
        // hook above would not clear the form.
        LimpiarFormulario();
    }

    [RelayCommand]
    private async Task GuardarOperarioAsync()
    {
        if (string.IsNullOrWhiteSpace(OperarioNombre))
        {
            Mensaje = "El nombre del operario es obligatorio.";
            return;
        }

        if (OperarioIdEdicion == 0)
        {
            await _operarioRepo.CrearAsync(new Operario
            {
                Nombre = OperarioNombre,
                Activo = OperarioActivo,
                HorasJornada = OperarioHorasJornada,
                CostoHora = OperarioCostoHora
            });
            Mensaje = "Operario creado correctamente.";
        }
        else
        {
            var operario = await _operarioRepo.ObtenerAsync(OperarioIdEdicion);
            // If the operator is no longer found, nothing is saved, no message is shown and the
            // list is not reloaded.
            if (operario is null) return;

            operario.Nombre = OperarioNombre;
            operario.Activo = OperarioActivo;
            operario.HorasJornada = OperarioHorasJornada;
            operario.CostoHora = OperarioCostoHora;

            await _operarioRepo.ActualizarAsync(operario);
            Mensaje = "Operario actualizado correctamente.";
        }

        await CargarAsync();
        // If a row was selected, clearing it resets the form through the change hook; if the
        // selection was already null, the fields keep their values.
        OperarioSeleccionado = null;
    }

    [RelayCommand]
    private async Task EliminarOperarioAsync()
    {
        // With no existing operator in the form, there is nothing to delete.
        if (OperarioIdEdicion == 0) return;

        await _operarioRepo.EliminarAsync(OperarioIdEdicion);
        Mensaje = "Operario eliminado.";

        await CargarAsync();
        OperarioSeleccionado = null;
    }

    private void LimpiarFormulario()
    {
        OperarioIdEdicion = 0;
        OperarioNombre = string.Empty;
        OperarioActivo = true;
        OperarioHorasJornada = 8;
        OperarioCostoHora = 0;
    }
}
