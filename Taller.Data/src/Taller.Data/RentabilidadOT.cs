using Microsoft.EntityFrameworkCore;

namespace Taller.Data;

/// <summary>
/// Resultado del cálculo de rentabilidad de una OT: coste de las horas, total
/// facturado y margen.
/// </summary>
public record RentabilidadOT(decimal CosteHoras, decimal TotalFacturado, decimal Margen);
