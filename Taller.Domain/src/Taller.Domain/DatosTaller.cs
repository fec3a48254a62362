namespace Taller.Domain;

// Datos identificativos del taller, de solo lectura una vez creados.
public class DatosTaller
{
    public string Nombre { get; init; } = string.Empty;
    public string? NifCif { get; init; }
    public string? Direccion { get; init; }
    public string? Telefono { get; init; }
    public string? Email { get; init; }
    /// <summary>
    /// A path to the logo file, not the image itself.
    /// </summary>
    public string? LogoPath { get; init; }
}
