namespace Taller.Domain;

public class CierreCaja : ITieneVersion
{
    public int Id { get; set; }
    public int Version { get; set; }
    /// <summary>
    /// Fecha is the day with no time part. FechaCierre keeps the exact moment of closing.
    /// </summary>
    public DateTime Fecha { get; set; } = DateTime.Today;
    public decimal EfectivoContado { get; set; }

    // Lo cobrado por vías que no se pueden contar con las manos, pero que
    // están en el extracto del banco y de la pasarela: el cierre fija
    // cuánto ha entrado por transferencia y por tarjeta, de modo que la
    // liquidación de la jornada es el balance completo y no solo la caja.
    public DateTime FechaCierre { get; set; } = DateTime.Now;
    public decimal TransferenciasCobradas { get; set; }
    public decimal TarjetasCobradas { get; set; }
    public decimal TotalSistema { get; set; }
    public decimal Diferencia { get; set; }
    /// <summary>
    /// These are compared with exact zero, so a 0.01 gap in any one method makes CuadraPorMedio
    /// false.
    /// </summary>
    public decimal DiferenciaEfectivo { get; set; }
    public decimal DiferenciaTarjeta { get; set; }
    public decimal DiferenciaTransferencia { get; set; }

    // Todo lo recibido: efectivo, tarjeta y transferencia.
    public decimal TotalContado()
    {
        // For example, 120 in cash, 300 by transfer and 80 by card give 500.
        return EfectivoContado + TransferenciasCobradas + TarjetasCobradas;
    }

    // Cada vía de entrada tiene su propia diferencia: la jornada cuadra
    // por medio cuando ninguna se desvía.
    public bool CuadraPorMedio =>
        DiferenciaEfectivo == 0m && DiferenciaTarjeta == 0m && DiferenciaTransferencia == 0m;

    // Lo apunta el cajero para justificar lo que no cuadra.
    public string? Observaciones { get; set; }

    // No se pide a nadie que apunte su nombre, que para eso está el
    // usuario autenticado.
    public string? CerradoPor { get; set; }

    // Cuántas veces se ha vuelto a cerrar esta misma jornada, y la
    // diferencia que dio el primer cierre.
    public int Reescrituras { get; set; }
    public decimal? DiferenciaOriginal { get; set; }

    /// <summary>
    /// The sign is always explicit: +1.50 €, -1.50 €, and zero as 0.00 €.
    /// </summary>
    public override string ToString() => $"Cierre del {Fecha:dd/MM/yyyy}, diferencia {Diferencia:+0.00;-0.00;0.00} €";
}
