/*
 * A named storage location, active by default, displayed as "Almacén" plus its name.
 */
namespace Taller.Domain;

public class Almacen
{
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public bool Activo { get; set; } = true;

    public override string ToString() => $"Almacén {Nombre}";
}
