using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Taller.App.Services;

/// <summary>
/// Guarda los tamaños de los recuadros para que vuelvan a abrirse como
/// el usuario los dejó.
/// </summary>
public class PreferenciasTamanosService
{
    private readonly string _rutaArchivo;
    private readonly Dictionary<string, double> _tamanos;

    public PreferenciasTamanosService() : this(RutaPorDefecto()) { }

    public PreferenciasTamanosService(string rutaArchivo)
    {
        _rutaArchivo = rutaArchivo;
        _tamanos = Cargar();
    }

    /// <summary>
    /// Zero or negative stored sizes are treated as absent, so a saved 0 never reopens a box at
    /// zero; the caller's default is used instead.
    /// </summary>
    public double Obtener(string clave, double porDefecto)
        => _tamanos.TryGetValue(clave, out var valor) && valor > 0 ? valor : porDefecto;

    public void Guardar(string clave, double valor)
    {
        // Memory is updated before the write, so if the file cannot be written the new size still
        // holds for this session but is lost on restart.
        _tamanos[clave] = valor;
        try
        {
            File.WriteAllText(_rutaArchivo, JsonSerializer.Serialize(_tamanos));
        }
        catch
        {
            // Recordar un tamaño nunca debe fastidiar el uso del resto: se ignora el fallo.
        }
    }

    private static string RutaPorDefecto()
    {
        var carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AlneNix");
        Directory.CreateDirectory(carpeta);
        return Path.Combine(carpeta, "preferencias_tamanos.json");
    }

    private Dictionary<string, double> Cargar()
    {
        // A missing, unreadable or corrupt file starts empty, and the next Guardar overwrites it.
        if (!File.Exists(_rutaArchivo)) return new();
        try
        {
            var json = File.ReadAllText(_rutaArchivo);
            return JsonSerializer.Deserialize<Dictionary<string, double>>(json) ?? new();
        }
        catch
        {
            return new();
        }
    }
}
