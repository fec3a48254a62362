using System.IO;

namespace Taller.App.Services;

/// <summary>
/// Una copia de seguridad: dónde está, cuándo se hizo y cuánto mide.
/// </summary>
public record CopiaInfo(string Ruta, System.DateTime Fecha, long Bytes)
{
    /// <summary>
    /// This is an inclusive limit, so exactly 1024 bytes already counts as usable. It also matches
    /// the KB divisor in Tamano, so the smallest usable copy shows as "1 KB". From 1,048,576 bytes
    /// the size switches to MB, formatted with the current culture.
    /// </summary>
    const long MinimoCreible = 1024; // un fichero por debajo de 1 KB no es una copia con contenido

    /// <summary>
    /// Si el tamaño de una copia parece mínimamente utilizable (no vacía): por debajo de 1 KB no se considera una copia con contenido.
    /// </summary>
    /// <param name="bytes">Tamaño en bytes del fichero de copia.</param>
    /// <returns><c>true</c> si el tamaño llega al mínimo creíble.</returns>
    public static bool PareceUtilizable(long bytes) => bytes >= MinimoCreible;

    /// <summary>
    /// Si esta copia parece utilizable (no vacía), a la vista de su tamaño.
    /// </summary>
    public bool EsUtilizable => PareceUtilizable(Bytes);
    /// <summary>
    /// Solo el nombre del fichero, para mostrarlo sin la ruta entera.
    /// </summary>
    public string Nombre => Path.GetFileName(Ruta);
    /// <summary>
    /// El tamaño en texto humano (KB o MB).
    /// </summary>
    public string Tamano => Bytes < 1024L * 1024 ? $"{Bytes / 1024.0:0} KB" : $"{Bytes / 1024.0 / 1024.0:0.0} MB";
    /// <summary>
    /// La fecha y hora de la copia, en formato dd/MM/yyyy HH:mm.
    /// </summary>
    public string FechaTexto => Fecha.ToString("dd/MM/yyyy HH:mm");
}
