/*
 * Contracts for taxable lines, whose Subtotal can be written back, and for entities with a version
 * number.
 */
namespace Taller.Domain;

public interface ILineaImponible
{
    decimal Cantidad { get; }
    decimal PrecioUnitario { get; }
    decimal DescuentoPorcentaje { get; }
    decimal? TipoIVALinea { get; }
    decimal Subtotal { get; set; }
}

public interface ITieneVersion
{
    int Version { get; set; }
}
