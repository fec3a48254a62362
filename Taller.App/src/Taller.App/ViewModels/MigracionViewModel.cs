/*
 * Imports historical data from CSV files in four independent blocks: clients with vehicles,
 * articles, suppliers and historical invoices. Each block has its own message property and a
 * template command and an import command. The template command asks for a save path and writes the
 * service's template text. The import command asks for a file, then runs the service import
 * through CargaDatos.EnColaAsync. The second lambda passed there turns a reported failure into
 * "Error: " plus its text. A successful run shows the counts, and any row errors go to a message
 * box capped at 15 lines.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Taller.App.Services;
using Taller.Data;

namespace Taller.App.ViewModels;

/// <summary>
/// Importación de datos históricos desde CSV.
/// Cada bloque genera su plantilla o importa un fichero concreto; los resultados se muestran al usuario.
/// </summary>
public partial class MigracionViewModel : ObservableObject
{
    private readonly ImportacionService _importacion;

    public MigracionViewModel(ImportacionService importacion)
    {
        // All four blocks share this one service instance.
        _importacion = importacion;
    }

    // ---- Clientes y vehículos ----------------------------------------------------

    [ObservableProperty] private string mensajeClientes = string.Empty;

    /// <summary>
    /// The lambda lets the shared save helper write its result into this block's message only.
    /// </summary>
    [RelayCommand]
    private void PlantillaClientes() =>
        GuardarPlantilla("plantilla_clientes.csv", ImportacionService.PlantillaCsv(), m => MensajeClientes = m);

    [RelayCommand]
    private async Task ImportarClientesAsync()
    {
        var ruta = ElegirCsv("clientes y vehículos");
        // A cancelled dialog returns null. The message stays as it was and nothing is queued.
        if (ruta is null) return;

        // Set before awaiting the queue, so it stays visible until the import replaces it with
        // counts or an error.
        MensajeClientes = "Importando…";
        // Corre en cola: puede ser un fichero pesado y no debe pelear con el resto de consultas.
        await CargaDatos.EnColaAsync(async () =>
        {
            var resultado = await _importacion.ImportarClientesVehiculosAsync(ruta);
            // The summary is written before the errors are shown, so it is already in place when
            // the message box opens.
            MensajeClientes = $"✓ {resultado.ClientesCreados} cliente(s) y {resultado.VehiculosCreados} vehículo(s) importados.";
            MostrarErrores(resultado.Errores, "clientes");
        }, fallo => MensajeClientes = "Error: " + fallo);
    }

    // ---- Artículos ---------------------------------------------------------------

    [ObservableProperty] private string mensajeArticulos = string.Empty;

    [RelayCommand]
    private void PlantillaArticulos() =>
        GuardarPlantilla("plantilla_articulos.csv", ImportacionService.PlantillaArticulosCsv(), m => MensajeArticulos = m);

    [RelayCommand]
    private async Task ImportarArticulosAsync()
    {
        var ruta = ElegirCsv("artículos / stock");
        if (ruta is null) return;

        MensajeArticulos = "Importando…";
        await CargaDatos.EnColaAsync(async () =>
        {
            var resultado = await _importacion.ImportarArticulosAsync(ruta);
            // The articles import can update existing records as well as create them, so both
            // counts are reported.
            MensajeArticulos = $"✓ {resultado.Creados} creado(s), {resultado.Actualizados} actualizado(s).";
            MostrarErrores(resultado.Errores, "artículos");
        }, fallo => MensajeArticulos = "Error: " + fallo);
    }

    // ---- Proveedores y facturas de compra ----------------------------------------

    [ObservableProperty] private string mensajeProveedores = string.Empty;

    [RelayCommand]
    private void PlantillaProveedores() =>
        GuardarPlantilla("plantilla_proveedores.csv", ImportacionService.PlantillaProveedoresCsv(), m => MensajeProveedores = m);

    [RelayCommand]
    private async Task ImportarProveedoresAsync()
    {
        var ruta = ElegirCsv("proveedores");
        if (ruta is null) return;

        MensajeProveedores = "Importando…";
        await CargaDatos.EnColaAsync(async () =>
        {
            var resultado = await _importacion.ImportarProveedoresAsync(ruta);
            MensajeProveedores = $"✓ {resultado.Creados} creado(s), {resultado.Actualizados} actualizado(s).";
            MostrarErrores(resultado.Errores, "proveedores");
        }, fallo => MensajeProveedores = "Error: " + fallo);
    }

    [ObservableProperty] private string mensajeFacturas = string.Empty;

    [RelayCommand]
    private void PlantillaFacturas() =>
        GuardarPlantilla("plantilla_facturas_historicas.csv", ImportacionService.PlantillaFacturasHistoricasCsv(), m => MensajeFacturas = m);

    [RelayCommand]
    private async Task ImportarFacturasAsync()
    {
        var ruta = ElegirCsv("facturas históricas");
        if (ruta is null) return;

        MensajeFacturas = "Importando…";
        await CargaDatos.EnColaAsync(async () =>
        {
            var resultado = await _importacion.ImportarFacturasHistoricasAsync(ruta);
            // Only a created count is reported for invoices.
            MensajeFacturas = $"✓ {resultado.Creados} factura(s) histórica(s) importada(s).";
            MostrarErrores(resultado.Errores, "facturas");
        }, fallo => MensajeFacturas = "Error: " + fallo);
    }

    // ---- Utilidades de fichero ---------------------------------------------------

    private static string? ElegirCsv(string que)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Selecciona el CSV de " + que,
            Filter = "Archivos CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool. Only an explicit true counts as a choice, so closing
        // the window also gives null.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    private static void GuardarPlantilla(string nombre, string contenido, Action<string> setMensaje)
    {
        var dlg = new SaveFileDialog
        {
            Title = "Guardar plantilla",
            Filter = "Archivo CSV (*.csv)|*.csv",
            FileName = nombre
        };
        // If the user cancels, nothing is written and the block's message is left unchanged.
        if (dlg.ShowDialog() != true) return;
        // Encoding.UTF8 makes WriteAllText emit a byte order mark before the content.
        File.WriteAllText(dlg.FileName, contenido, System.Text.Encoding.UTF8);
        setMensaje("Plantilla guardada. Rellénala en Excel y luego pulsa Importar.");
    }

    private static void MostrarErrores(List<string> errores, string que)
    {
        // No dialog appears when the import reported no problems.
        if (errores.Count == 0) return;
        var aviso = string.Join("\n", errores.Take(15));
        // With 20 errors, the box lists the first 15 and ends with "… y 5 más."
        if (errores.Count > 15) aviso += $"\n… y {errores.Count - 15} más.";
        // The block name goes into the title, for example "Avisos al importar facturas".
        System.Windows.MessageBox.Show(aviso, "Avisos al importar " + que,
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }
}
