/*
 * Outcomes of registering a vehicle loan; Registrado is 0 and also the default value.
 */
namespace Taller.Data;

public enum ResultadoPrestamo
{
    Registrado,
    VehiculoNoEncontrado,
    YaEstaPrestado,
    KmSalidaIncoherente,
}
