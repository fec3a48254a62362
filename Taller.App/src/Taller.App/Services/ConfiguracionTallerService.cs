using System.IO;
using System.Text.Json;
using Taller.Data;

namespace Taller.App.Services;

/// <summary>
/// Lee y guarda la configuración del taller en configuracion_taller.json, en la carpeta «config» de la
/// carpeta de datos (%APPDATA%\OrdenMotor\config), que es la que se incluye en las copias de seguridad.
/// Cada <see cref="Obtener"/> devuelve una copia propia: quien la cambia la guarda con <see cref="Guardar"/>.
/// </summary>
public class ConfiguracionTallerService
{
    private const string NombreArchivo = "configuracion_taller.json";
    private static readonly JsonSerializerOptions Opciones = new() { WriteIndented = true };

    private readonly string _rutaArchivo;
    private readonly object _cerrojo = new();
    /// <summary>
    /// Holds the last JSON loaded or saved. Each Obtener deserializes it again, so every caller
    /// gets an independent object.
    /// </summary>
    private string _json;

    public ConfiguracionTallerService() : this(Path.Combine(CarpetaDatos.Sub("config"), NombreArchivo)) { }

    public ConfiguracionTallerService(string rutaArchivo)
    {
        _rutaArchivo = rutaArchivo;
        _json = CargarDesdeDisco();
    }

    /// <summary>True si la configuración se ha guardado alguna vez (ya no es el primer arranque).</summary>
    public bool ConfiguracionGuardada => File.Exists(_rutaArchivo);

    public ConfiguracionTaller Obtener()
    {
        lock (_cerrojo)
            return JsonSerializer.Deserialize<ConfiguracionTaller>(_json) ?? new ConfiguracionTaller();
    }

    public void Guardar(ConfiguracionTaller config)
    {
        // Serialization happens outside the lock. Only the disk write and the cache swap are
        // serialized between threads.
        var json = JsonSerializer.Serialize(config, Opciones);
        lock (_cerrojo)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_rutaArchivo))!);
            EscrituraAtomica.EscribirTexto(_rutaArchivo, json);
            // The cache is updated only after the write succeeds. If the write throws, Obtener
            // keeps returning the previous settings.
            _json = json;
        }
    }

    private string CargarDesdeDisco()
    {
        try
        {
            if (File.Exists(_rutaArchivo))
            {
                var json = File.ReadAllText(_rutaArchivo);
                // Text that deserializes to null is treated like a missing file.
                if (JsonSerializer.Deserialize<ConfiguracionTaller>(json) != null) return json;
            }
        }
        catch
        {
            // Fichero ilegible: se arranca con los valores por defecto.
        }
        // The defaults are serialized so that _json always holds valid text for Obtener.
        return JsonSerializer.Serialize(new ConfiguracionTaller(), Opciones);
    }
}
