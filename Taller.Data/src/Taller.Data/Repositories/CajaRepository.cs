using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Acceso a los cierres de caja y cálculo del total de sistema del día.
/// </summary>
public class CajaRepository
{
    private readonly TallerDbContext _db;
    public CajaRepository(TallerDbContext db) { _db = db; }

    public async Task<List<CierreCaja>> ListarAsync(int? diasAtras = null)
    {
        var q = _db.CierresCaja.AsNoTracking().AsQueryable();
        if (diasAtras.HasValue)
            q = q.Where(c => c.Fecha >= DateTime.Today.AddDays(-diasAtras.Value));
        return await q.OrderByDescending(c => c.Fecha).ToListAsync();
    }

    public async Task<CierreCaja?> ObtenerPorFechaAsync(DateTime fecha)
    {
        // The half-open range [00:00, next 00:00) finds the close whatever time part was stored.
        var inicio = fecha.Date;
        var fin = inicio.AddDays(1);
        return await _db.CierresCaja.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Fecha >= inicio && c.Fecha < fin);
    }

    /// <summary>
    /// Desglose del total de sistema del día por medio de pago
    /// (efectivo, tarjeta, transferencia y el resto como otros).
    ///
    /// Se suman los cobros del día, excluyendo los cobros no compensatorios
    /// de facturas Anuladas cuya anulación se registró ese mismo día.
    /// Las líneas que compensan una anulación (CompensaAnulacion=true) siempre cuentan.
    /// </summary>
    public record DesgloseCaja(decimal Total, decimal Efectivo, decimal Tarjeta,
                               decimal Transferencia, decimal Otros);

    /// <summary>
    /// Example: 100 in cash, 50 by card and 20 by another medium give Total 170 and Otros 20.
    /// </summary>
    public async Task<DesgloseCaja> CalcularSistemaDesglosadoAsync(DateTime fecha)
    {
        var inicio = fecha.Date;
        var fin = inicio.AddDays(1);

        // Cobros del día con el estado actual de su factura.
        var cobrosConEstado = await _db.CobrosFactura
            .Where(c => c.Fecha >= inicio && c.Fecha < fin)
            .Join(_db.Facturas,
                c => c.FacturaId,
                f => f.Id,
                (c, f) => new {
                    c.FacturaId,
                    c.Importe,
                    FormaPago               = c.FormaPago,
                    c.CompensaAnulacion,
                    FormaPagoFactura        = f.FormaPago,
                    Estado                  = f.Estado
                })
            .ToListAsync();

        // Facturas cuyo cambio de estado a Anulada se registró en el día.
        var cambiosAnuladasHoy = await _db.CambiosEstadoFactura
            .Where(ce => ce.Estado == EstadoFactura.Anulada)
            .Where(ce => ce.Fecha >= inicio && ce.Fecha < fin)
            .Select(ce => ce.FacturaId)
            .ToListAsync();
        // A set, so the membership test in the filter below is a hash lookup.
        var anuladasEsteDia = cambiosAnuladasHoy.ToHashSet();

        // Cuentan los cobros compensatorios, los de facturas no anuladas y los de
        // facturas anuladas en otro día; se excluyen los de facturas anuladas hoy.
        var cobros = cobrosConEstado
            .Where(c => c.CompensaAnulacion
                     || c.Estado != EstadoFactura.Anulada
                     || !anuladasEsteDia.Contains(c.FacturaId))
            .Select(c => new {
                Importe = c.Importe,
                // Si CobroFactura.FormaPago es null, cae a la forma de la factura.
                Medio   = c.FormaPago ?? c.FormaPagoFactura
            })
            .ToList();

        var efectivo = cobros.Where(v => v.Medio == FormaPago.Contado)
                              .Sum(v => v.Importe);
        var tarjeta = cobros.Where(v => v.Medio == FormaPago.Tarjeta)
                              .Sum(v => v.Importe);
        var transferencia = cobros.Where(v => v.Medio == FormaPago.Transferencia)
                              .Sum(v => v.Importe);
        var total = cobros.Sum(v => v.Importe);
        // Otros is the remainder, so the four parts always add up to Total.
        var otros = total - efectivo - tarjeta - transferencia;

        return new DesgloseCaja(Total: total, Efectivo: efectivo, Tarjeta: tarjeta,
                                Transferencia: transferencia, Otros: otros);
    }

    /// <summary>
    /// Total de sistema del día, sumando todos los medios de pago.
    /// </summary>
    public async Task<decimal> CalcularTotalSistemaAsync(DateTime fecha)
    {
        var desglose = await CalcularSistemaDesglosadoAsync(fecha);
        return desglose.Total;
    }

    /// <summary>
    /// Total de sistema del día sin desglose por medio de pago,
    /// con el mismo criterio de exclusión de anulaciones.
    /// </summary>
    private async Task<decimal> CalcularTotalSistemaHeredadoAsync(DateTime fecha)
    {
        var inicio = fecha.Date;
        var fin = inicio.AddDays(1);

        var cobrosConEstado = await _db.CobrosFactura
            .Where(c => c.Fecha >= inicio && c.Fecha < fin)
            .Join(_db.Facturas,
                c => c.FacturaId,
                f => f.Id,
                (c, f) => new {
                    c.FacturaId,
                    c.Importe,
                    c.CompensaAnulacion,
                    Estado = f.Estado
                })
            .ToListAsync();

        var cambiosAnuladasHoy = await _db.CambiosEstadoFactura
            .Where(ce => ce.Estado == EstadoFactura.Anulada)
            .Where(ce => ce.Fecha >= inicio && ce.Fecha < fin)
            .Select(ce => ce.FacturaId)
            .ToListAsync();
        var anuladasEsteDia = cambiosAnuladasHoy.ToHashSet();

        var importes = cobrosConEstado
            .Where(c => c.CompensaAnulacion
                     || c.Estado != EstadoFactura.Anulada
                     || !anuladasEsteDia.Contains(c.FacturaId))
            .Select(c => c.Importe)
            .ToList();

        return importes.Sum();
    }

    /// <summary>
    /// Crea o actualiza el cierre del día. Siempre guarda.
    /// Si ya existe, cuenta la reescritura y lo actualiza.
    /// </summary>
    public async Task<CierreCaja> GuardarAsync(CierreCaja cierre)
    {
        // The time part is dropped so every save for a day goes to one row, which the range search
        // below finds.
        cierre.Fecha = cierre.Fecha.Date;
        var inicio = cierre.Fecha;
        var fin = inicio.AddDays(1);

        // Buscar cierre existente para el día
        var existente = await _db.CierresCaja
            .FirstOrDefaultAsync(c => c.Fecha >= inicio && c.Fecha < fin);

        // A second close for the same day overwrites the first. Because of ??=, DiferenciaOriginal
        // is set only on the first rewrite and later rewrites keep it.
        if (existente != null)
        {
            // Preservar la diferencia ORIGINAL de la primera vez que se completó el cierre
            existente.DiferenciaOriginal ??= existente.Diferencia;

            // Actualizar el existente
            existente.Reescrituras++;
            existente.EfectivoContado = cierre.EfectivoContado;
            existente.TransferenciasCobradas = cierre.TransferenciasCobradas;
            existente.TarjetasCobradas = cierre.TarjetasCobradas;
            existente.TotalSistema = cierre.TotalSistema;
            existente.Diferencia = cierre.Diferencia;
            existente.DiferenciaEfectivo = cierre.DiferenciaEfectivo;
            existente.DiferenciaTarjeta = cierre.DiferenciaTarjeta;
            existente.DiferenciaTransferencia = cierre.DiferenciaTransferencia;
            existente.Observaciones = cierre.Observaciones;
            existente.CerradoPor = cierre.CerradoPor;
            // FechaCierre records the latest rewrite, while Fecha stays the business day.
            existente.FechaCierre = DateTime.Now;

            await _db.SaveChangesAsync();
            return existente;
        }
        else
        {
            // Nuevo cierre
            _db.CierresCaja.Add(cierre);
            // A new close keeps the FechaCierre the caller supplied.
            await _db.SaveChangesAsync();
            return cierre;
        }
    }
}
