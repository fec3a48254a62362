namespace Taller.Domain;

// Base imponible y cuota de un tipo de IVA dentro de un documento.
public record DesgloseIVA(decimal Tipo, decimal BaseImponible, decimal Cuota);

// Todos los redondeos de importes pasan por aquí, con la misma precisión
// y el mismo modo, para que los céntimos cuadren.
public static class Impuestos
{
    // Modo de redondeo común a todos los importes.
    public const MidpointRounding Modo = MidpointRounding.AwayFromZero;

    /// <summary>
    /// Rounds to two decimals with halves away from zero: 2.345 gives 2.35, and -2.345 gives -2.35.
    /// </summary>
    public static decimal Redondear(decimal valor) => Math.Round(valor, 2, Modo);

    /// <summary>
    /// Rounded per line before any sum. For example, 3 × 10.00 with 15 percent off gives 25.50.
    /// </summary>
    public static decimal SubtotalLinea(ILineaImponible l) =>
        Redondear(l.Cantidad * l.PrecioUnitario * (1m - l.DescuentoPorcentaje / 100m));

    // ivaPorDefecto es el tipo de la cabecera del documento, para las
    // líneas que no llevan tipo propio.
    public static List<DesgloseIVA> Desglosar(IEnumerable<ILineaImponible> lineas, decimal ivaPorDefecto) =>
        lineas.GroupBy(l => l.TipoIVALinea ?? ivaPorDefecto)
            .OrderByDescending(g => g.Key)
            .Select(g =>
            {
                // Sums each line's stored Subtotal as it is; this step does not recompute it.
                var baseImponible = g.Sum(l => l.Subtotal);
                // Tax is rounded once per rate, not per line. Two bases of 0.03 at 21 give 0.01
                // here, where per-line rounding would give 0.02. Groups come out highest rate
                // first.
                return new DesgloseIVA(g.Key, baseImponible, Redondear(baseImponible * g.Key / 100m));
            })
            .ToList();
}
