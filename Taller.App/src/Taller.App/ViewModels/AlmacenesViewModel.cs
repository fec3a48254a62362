/*
 * Backs a screen for listing, creating, renaming and deactivating warehouses. The constructor
 * starts the first load through CargaDatos.EnColaAsync, and the save and deactivate commands go
 * through the same call, with any failure text shown in Mensaje. Selecting a row copies its name
 * into the form. A null Seleccionado means saving creates a new warehouse; otherwise saving
 * renames the selected one. After each change the selection and form are reset and the list is
 * reloaded.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.Data;
using Taller.Domain;
using Taller.App.Services;

namespace Taller.App.ViewModels;

public partial class AlmacenesViewModel : ObservableObject
{
    private readonly AlmacenRepository _repo;

    /// <summary>
    /// Get-only, so each reload clears and refills this same instance.
    /// </summary>
    public ObservableCollection<Almacen> Almacenes { get; } = new();
    [ObservableProperty] private Almacen? seleccionado;
    [ObservableProperty] private string nombreFormulario = "";
    [ObservableProperty] private string? mensaje;

    public AlmacenesViewModel(AlmacenRepository repo)
    {
        _repo = repo;
        CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    }

    private async Task CargarAsync()
    {
        var lista = await _repo.ListarAsync();
        Almacenes.Clear();
        foreach (var almacen in lista) Almacenes.Add(almacen);
    }

    partial void OnSeleccionadoChanged(Almacen? value)
    {
        // Clearing the selection leaves the form text as it is; Nuevo and the commands reset it
        // themselves.
        if (value is not null) { NombreFormulario = value.Nombre; Mensaje = null; }
    }

    [RelayCommand]
    private void Nuevo()
    {
        Seleccionado = null;
        NombreFormulario = "";
        Mensaje = null;
    }

    [RelayCommand]
    private Task GuardarAsync() => CargaDatos.EnColaAsync(async () =>
    {
        var nombre = NombreFormulario?.Trim();
        if (string.IsNullOrWhiteSpace(nombre))
        {
            Mensaje = "Escribe el nombre del almacén.";
            return;
        }
        // A null selection means create mode, which Nuevo sets.
        if (Seleccionado is null)
        {
            await _repo.CrearAsync(nombre);
            Mensaje = $"Almacén «{nombre}» creado.";
        }
        else
        {
            await _repo.RenombrarAsync(Seleccionado.Id, nombre);
            Mensaje = "Almacén renombrado.";
        }
        Seleccionado = null;
        NombreFormulario = "";
        await CargarAsync();
    }, fallo => Mensaje = fallo);

    [RelayCommand]
    private Task DesactivarAsync() => CargaDatos.EnColaAsync(async () =>
    {
        if (Seleccionado is null)
        {
            Mensaje = "Selecciona primero un almacén.";
            return;
        }
        if (MessageBox.Show(
                $"¿Desactivar el almacén «{Seleccionado.Nombre}»? Sus artículos conservan la asignación (puedes cambiarla en la ficha de cada uno).",
                "Desactivar almacén", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        var desactivado = await _repo.DesactivarAsync(Seleccionado.Id);
        // The repository returns false when this is the last active warehouse, and that case is
        // reported here.
        Mensaje = desactivado ? "Almacén desactivado." : "No se puede desactivar: es el único almacén activo del taller.";
        Seleccionado = null;
        NombreFormulario = "";
        await CargarAsync();
    }, fallo => Mensaje = fallo);
}
