/*
 * Records a key together with the moment it was applied.
 */
namespace Taller.Domain;

public class AccionAplicada
{
    public string Clave { get; set; } = "";
    public DateTime AplicadaEn { get; set; }
}
