namespace Taller.Data;

/// <summary>
/// Comparativa de un operario: horas estimadas frente a horas reales, precio-hora
/// de venta y horas pendientes de revisión.
/// </summary>
public record ComparativaOperario(
    int OperarioId,
    string NombreOperario,
    decimal HorasEstimadas,
    decimal HorasReales,
    decimal PrecioHoraVenta,
    decimal HorasPendientesRevision = 0m);
