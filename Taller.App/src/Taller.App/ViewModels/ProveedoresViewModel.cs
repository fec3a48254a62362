/*
 * Backs the supplier screen: a list of suppliers and an edit form whose fields are separate
 * observable properties, plus CSV import and a blank template download. The constructor queues the
 * first load of the list. Picking a supplier copies its values into the form through
 * OnProveedorSeleccionadoChanged. Saving validates the form, then creates or updates depending on
 * ProveedorIdEdicion. Save, delete and import each end by reloading the list, and save and delete
 * also clear the selection.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// Alta, edición, baja e importación de proveedores.
/// </summary>
public partial class ProveedoresViewModel : ObservableObject
{
    private readonly ProveedorRepository _proveedorRepo;
    private readonly ImportacionService _importacion;

    public ObservableCollection<Proveedor> Proveedores { get; } = new();

    /// <summary>
    /// Setting this runs OnProveedorSeleccionadoChanged, which fills the form from the supplier or
    /// clears it when the value is null.
    /// </summary>
    [ObservableProperty] private Proveedor? proveedorSeleccionado;
    /// <summary>
    /// Zero means the form holds a new supplier. Any other value is the Id being edited. It decides
    /// between create and update, and whether delete does anything.
    /// </summary>
    [ObservableProperty] private int proveedorIdEdicion;
    [ObservableProperty] private string proveedorNombre = string.Empty;
    [ObservableProperty] private string? proveedorNif;
    [ObservableProperty] private string? proveedorTelefono;
    [ObservableProperty] private string? proveedorEmail;
    [ObservableProperty] private string? proveedorContacto;
    [ObservableProperty] private string? proveedorWeb;
    [ObservableProperty] private decimal proveedorDescuentoPct;
    [ObservableProperty] private decimal proveedorRappelUmbral;
    [ObservableProperty] private decimal proveedorRappelPct;
    [ObservableProperty] private bool proveedorActivo = true;
    [ObservableProperty] private string? mensaje;

    public ProveedoresViewModel(ProveedorRepository proveedorRepo, ImportacionService importacion)
    {
        _proveedorRepo = proveedorRepo;
        _importacion = importacion;
        // The constructor cannot await, so the first load is handed to CargaDatos.EnColaAsync,
        // with a callback that shows any failure text in Mensaje.
        CargaDatos.EnColaAsync(CargarAsync, fallo => { Mensaje = fallo; });
    }

    [RelayCommand]
    private async Task ImportarCsvAsync()
    {
        var dialogo = new OpenFileDialog
        {
            Title = "Selecciona el CSV de proveedores",
            Filter = "Archivos CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*"
        };
        // ShowDialog returns bool?, so a cancelled or closed dialog (false or null) ends the
        // command without importing.
        if (dialogo.ShowDialog() != true)
            return;

        Mensaje = "Importando...";
        try
        {
            var resultado = await _importacion.ImportarProveedoresAsync(dialogo.FileName);
            // The list is reloaded before the summary is written, so new and updated rows show at
            // once.
            await CargarAsync();
            Mensaje = $"Importación terminada: {resultado.Creados} creado(s), {resultado.Actualizados} actualizado(s).";
            // Only the first 15 errors are listed. With 40 errors, the box shows 15 lines joined
            // by newlines.
            if (resultado.Errores.Count > 0)
                MessageBox.Show(string.Join("\n", resultado.Errores.Take(15)), "Importación de proveedores",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // This also catches failures from the reload, and the text replaces the
            // "Importando..." message.
            Mensaje = "No se pudo importar: " + ex.Message;
        }
    }

    [RelayCommand]
    private void DescargarPlantillaCsv()
    {
        var dialogo = new SaveFileDialog
        {
            Title = "Guardar plantilla de proveedores",
            Filter = "Archivo CSV (*.csv)|*.csv",
            FileName = "plantilla_proveedores.csv"
        };
        if (dialogo.ShowDialog() != true)
            return;

        // Encoding.UTF8 makes File.WriteAllText write a UTF-8 byte order mark before the template
        // text.
        File.WriteAllText(dialogo.FileName, ImportacionService.PlantillaProveedoresCsv(), Encoding.UTF8);
        Mensaje = "Plantilla guardada. Rellénala en Excel y usa 'Importar'.";
    }

    private async Task CargarAsync()
    {
        // The collection is cleared and refilled in place because the property is get-only and
        // views stay bound to this same instance.
        var lista = await _proveedorRepo.ListarAsync(false);
        Proveedores.Clear();
        foreach (var proveedor in lista)
            Proveedores.Add(proveedor);
    }

    [RelayCommand]
    private void NuevoProveedor()
    {
        // If nothing was selected, the setter sees no change and the handler does not run, so the
        // form is cleared explicitly as well.
        ProveedorSeleccionado = null;
        LimpiarFormulario();
    }

    [RelayCommand]
    private async Task GuardarProveedorAsync()
    {
        // A name made only of spaces counts as empty.
        if (string.IsNullOrWhiteSpace(ProveedorNombre))
        {
            Mensaje = "El nombre del proveedor es obligatorio.";
            return;
        }
        // The NIF is optional and is checked only when it is not blank.
        if (!string.IsNullOrWhiteSpace(ProveedorNif) && !ValidadorNif.EsValido(ProveedorNif))
        {
            Mensaje = "El NIF/CIF «" + ProveedorNif + "» no es válido. Déjalo vacío si no lo tienes a mano.";
            return;
        }

        if (ProveedorIdEdicion == 0)
        {
            await _proveedorRepo.CrearAsync(new Proveedor
            {
                Nombre = ProveedorNombre,
                NifCif = ProveedorNif,
                Telefono = ProveedorTelefono,
                Email = ProveedorEmail,
                Contacto = ProveedorContacto,
                Web = ProveedorWeb,
                DescuentoPorcentaje = ProveedorDescuentoPct,
                RappelUmbralAnual = ProveedorRappelUmbral,
                RappelPorcentaje = ProveedorRappelPct,
                Activo = ProveedorActivo
            });
            Mensaje = "Proveedor creado correctamente.";
        }
        else
        {
            // The stored entity is reloaded and overwritten with the form values. If it no longer
            // exists, the method returns with no message and no reload.
            var proveedor = await _proveedorRepo.ObtenerAsync(ProveedorIdEdicion);
            if (proveedor is null)
                return;
            proveedor.Nombre = ProveedorNombre;
            proveedor.NifCif = ProveedorNif;
            proveedor.Telefono = ProveedorTelefono;
            proveedor.Email = ProveedorEmail;
            proveedor.Contacto = ProveedorContacto;
            proveedor.Web = ProveedorWeb;
            proveedor.DescuentoPorcentaje = ProveedorDescuentoPct;
            proveedor.RappelUmbralAnual = ProveedorRappelUmbral;
            proveedor.RappelPorcentaje = ProveedorRappelPct;
            proveedor.Activo = ProveedorActivo;
            await _proveedorRepo.ActualizarAsync(proveedor);
            Mensaje = "Proveedor actualizado correctamente.";
        }

        await CargarAsync();
        // When a supplier was selected, this clears the form through the change handler.
        ProveedorSeleccionado = null;
    }

    [RelayCommand]
    private async Task EliminarProveedorAsync()
    {
        // A form for a new supplier has nothing stored to delete.
        if (ProveedorIdEdicion == 0)
            return;
        try
        {
            await _proveedorRepo.EliminarAsync(ProveedorIdEdicion);
            Mensaje = "Proveedor eliminado.";
        }
        catch (Exception ex) when (ex is DbUpdateException || ex is InvalidOperationException)
        {
            Mensaje = "No se puede eliminar: el proveedor tiene pedidos asociados.";
            return;
        }
        await CargarAsync();
        ProveedorSeleccionado = null;
    }

    private void LimpiarFormulario()
    {
        // These values match the field initialisers, so the new-supplier form starts active with
        // every discount and rappel at zero.
        ProveedorIdEdicion = 0;
        ProveedorNombre = string.Empty;
        ProveedorNif = null;
        ProveedorTelefono = null;
        ProveedorEmail = null;
        ProveedorContacto = null;
        ProveedorWeb = null;
        ProveedorDescuentoPct = 0m;
        ProveedorRappelUmbral = 0m;
        ProveedorRappelPct = 0m;
        ProveedorActivo = true;
    }

    /// <summary>
    /// The generated ObservableProperty setter calls this hook only after the value has actually
    /// changed.
    /// </summary>
    partial void OnProveedorSeleccionadoChanged(Proveedor? value)
    {
        if (value is not null)
        {
            ProveedorIdEdicion = value.Id;
            ProveedorNombre = value.Nombre;
            ProveedorNif = value.NifCif;
            ProveedorTelefono = value.Telefono;
            ProveedorEmail = value.Email;
            ProveedorContacto = value.Contacto;
            ProveedorWeb = value.Web;
            ProveedorDescuentoPct = value.DescuentoPorcentaje;
            ProveedorRappelUmbral = value.RappelUmbralAnual;
            ProveedorRappelPct = value.RappelPorcentaje;
            ProveedorActivo = value.Activo;
            return;
        }
        LimpiarFormulario();
    }
}
