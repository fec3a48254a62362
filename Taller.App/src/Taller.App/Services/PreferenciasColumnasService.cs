/*
 * Remembers which columns the user hid in each report, keeping every report in one dictionary. The
 * dictionary is loaded from a JSON file in the application data folder when the service is created
 * and is rewritten whole on each save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Taller.Data;

namespace Taller.App.Services;

public class PreferenciasColumnasService
{
    private readonly string _rutaArchivo;
    private Dictionary<string, List<string>> _preferencias;

    public PreferenciasColumnasService()
    {
        var carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AlneNix");
        Directory.CreateDirectory(carpeta);
        _rutaArchivo = Path.Combine(carpeta, "preferencias_informes.json");
        _preferencias = CargarDesdeDisco();
    }

    /// <summary>
    /// Returns the stored list itself, not a copy, so changing it changes the cached preferences.
    /// An unknown report gets a new empty list that is not stored.
    /// </summary>
    public List<string> ObtenerColumnasOcultas(string nombreInforme)
    {
        return _preferencias.TryGetValue(nombreInforme, out var cols)
            ? cols
            : new List<string>();
    }

    /// <returns><c>null</c> si se guardó; si no, el motivo del fallo.</returns>
    public string? GuardarColumnasOcultas(string nombreInforme, List<string> columnasOcultas)
    {
        // Memory is updated before the write, so the change holds for this instance even when
        // saving fails.
        _preferencias[nombreInforme] = columnasOcultas;
        try
        {
            var json = JsonSerializer.Serialize(_preferencias);
            EscrituraAtomica.EscribirTexto(_rutaArchivo, json);
            return null;
        }
        catch (Exception ex)
        {
            return "No se ha podido guardar la preferencia de columnas: " + ex.Message;
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or one holding JSON null, gives an empty
    /// dictionary, so no columns start hidden.
    /// </summary>
    private Dictionary<string, List<string>> CargarDesdeDisco()
    {
        if (!File.Exists(_rutaArchivo)) return new();
        try
        {
            var json = File.ReadAllText(_rutaArchivo);
            return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(json)
                   ?? new();
        }
        catch
        {
            return new();
        }
    }
}
