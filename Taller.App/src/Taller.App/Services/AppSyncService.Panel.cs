/*
 * Builds a dashboard snapshot for the workshop from the database. It covers invoiced amounts
 * before VAT, today's cash, work-order counts, alerts, open clock-ins, 14-day sales, invoices
 * awaiting payment and draft quotes. All queries share one DbContext and are awaited one after
 * another, never in parallel. Today's time records and the active-operator name map are loaded
 * once and reused by several later sections. Everything is returned as one anonymous object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

public partial class AppSyncService
{
    // ------------------------------------------------------------- PULSO
    private static async System.Threading.Tasks.Task<object> ConstruirPanelAsync(TallerDbContext db)
    {
        // hoy is the local date at midnight, and every "today" filter below uses the half-open
        // window from hoy up to, but not including, hoy plus one day.
        var hoy  = DateTime.Today;
        var ayer = hoy.AddDays(-1);
        var mesActual = new DateTime(hoy.Year, hoy.Month, 1);
        var mesAnterior = mesActual.AddMonths(-1);

        // Loads the invoice totals in the half-open range, excluding cancelled invoices, and
        // divides each one by 1.21 in memory to remove 21% VAT before rounding the sum to 2
        // decimals. For example, totals of 121 and 60.50 give 100 + 50 = 150.00.
        async System.Threading.Tasks.Task<decimal> BaseImponibleEntre(DateTime desde, DateTime hasta)
        {
            var importes = await db.Facturas
                .Where(f => f.FechaEmision >= desde && f.FechaEmision < hasta && f.Estado != EstadoFactura.Anulada)
                .Select(f => f.Total).ToListAsync();
            decimal suma = 0;
            foreach (var t in importes) suma += t / 1.21m;
            return Math.Round(suma, 2);
        }

        // Each window excludes its upper bound, so an invoice dated exactly at midnight falls into
        // only one day or month.
        decimal facturadoHoy = await BaseImponibleEntre(hoy, hoy.AddDays(1));
        decimal facturadoAyer = await BaseImponibleEntre(ayer, hoy);
        decimal mesActualTotal = await BaseImponibleEntre(mesActual, mesActual.AddMonths(1));
        decimal mesAnteriorTotal = await BaseImponibleEntre(mesAnterior, mesActual);
        // The month's base is divided by the day of the month. For example, 3000 on the 10th gives
        // 300. Math.Max keeps the divisor at least 1.
        decimal mediaDiaria = mesActualTotal / Math.Max(1, hoy.Day);

        // These gross totals are loaded apart from the 40-row list below, so the count and amount
        // returned cover every unpaid invoice, not just the listed ones.
        var totales = await db.Facturas
            .Where(f => f.Estado == EstadoFactura.Emitida || f.Estado == EstadoFactura.VencidaSinPagar)
            .Select(f => f.Total).ToListAsync();

        // Oldest due date comes first, and invoices with no due date sort by their issue date
        // instead. Only 40 rows are kept.
        var pendientesDeCobro = await db.Facturas
            .Where(f => f.Estado == EstadoFactura.Emitida || f.Estado == EstadoFactura.VencidaSinPagar)
            .OrderBy(f => f.FechaVencimiento ?? f.FechaEmision).Take(40)
            .Select(f => new { id = f.Id, numero = f.Numero, cliente = f.Cliente != null ? f.Cliente.Nombre : f.Destinatario ?? "—", telefono = f.Cliente != null ? f.Cliente.Telefono : null, importe = f.Total, vencimiento = f.FechaVencimiento })
            .ToListAsync();
        // dias is the number of days since the due date. It is negative when the due date is still
        // ahead and 0 when there is none. For example, a due date three days ago gives vencida
        // true and dias 3.
        var facturasPorCobrar = pendientesDeCobro.Select(f => new
        {
            f.id,
            f.numero,
            f.cliente,
            f.importe,
            vencida = f.vencimiento.HasValue && f.vencimiento.Value.Date < hoy,
            dias = f.vencimiento.HasValue ? (hoy - f.vencimiento.Value.Date).Days : 0
        }).ToList();

        // Keeps the 30 newest draft quotes, each with its lines in Orden sequence.
        var presupuestos = await db.Presupuestos
            .Where(p => p.Estado == EstadoPresupuesto.Borrador)
            .OrderByDescending(p => p.FechaEmision).Take(30)
            .Select(p => new {
                id = p.Id, numero = p.Numero, cliente = p.Cliente != null ? p.Cliente.Nombre : "—", importe = p.Total, fecha = p.FechaEmision,
                lineas = p.Lineas.OrderBy(l => l.Orden).Select(l => new { descripcion = l.Descripcion, cantidad = l.Cantidad, subtotal = l.Subtotal }).ToList()
            }).ToListAsync();

        // The cash figures for today come from CajaRepository, and only the total and cash parts
        // are kept.
        var desglose = await new CajaRepository(db).CalcularSistemaDesglosadoAsync(hoy);
        decimal cajaTotal = desglose.Total;
        decimal cajaEfectivo = desglose.Efectivo;

        // Today's time records are loaded once and feed both the operarios list and horasHoy.
        var registros = await db.RegistrosTiempo.AsNoTracking()
            .Where(r => r.Fecha >= hoy && r.Fecha < hoy.AddDays(1))
            .Select(r => new { r.OperarioId, r.HorasCalculadas })
            .ToListAsync();

        // Distinct order ids make an order that reached Finalizado twice today count once.
        int otTerminadasHoy = await db.CambiosEstadoOT.AsNoTracking()
            .Where(c => c.Estado == EstadoOT.Finalizado && c.Fecha >= hoy && c.Fecha < hoy.AddDays(1))
            .Select(c => c.OrdenTrabajoId).Distinct().CountAsync();

        // Only active operators are mapped, so records of other operators show as "#" plus the id.
        var nombresOp = await db.Operarios.AsNoTracking().Where(o => o.Activo).ToDictionaryAsync(o => o.Id, o => o.Nombre);

        // Hours are summed per operator and rounded to 2 decimals. Operators with a zero or
        // negative total are dropped, and the rest are sorted from most hours to fewest.
        var operarios = registros.GroupBy(h => h.OperarioId)
            .Select(g => new { nombre = nombresOp.TryGetValue(g.Key, out var n) ? n : $"#{g.Key}", horas = Math.Round(g.Sum(r => r.HorasCalculadas), 2) })
            .Where(x => x.horas > 0).OrderByDescending(x => x.horas).ToList();

        // "LLAMA YA"
        var alertas = new List<object>();
        // Counts pending or in-progress orders created before today minus 5 days.
        int ordenesAbiertas = await db.OrdenesTrabajo.CountAsync(o => (o.Estado == EstadoOT.Pendiente || o.Estado == EstadoOT.EnCurso) && o.FechaCreacion < hoy.AddDays(-5));
        if (ordenesAbiertas > 0) alertas.Add(new { tipo = "ot", texto = $"{ordenesAbiertas} OT(s) llevan más de 5 días abiertas." });
        var facturasVencidas = await db.Facturas
            .Where(f => (f.Estado == EstadoFactura.Emitida || f.Estado == EstadoFactura.VencidaSinPagar) && f.FechaVencimiento != null && f.FechaVencimiento < hoy)
            .Select(f => f.Total).ToListAsync();
        // Sums the gross totals, and the 0.## format drops trailing zeros.
        if (facturasVencidas.Count > 0) alertas.Add(new { tipo = "factura", texto = $"{facturasVencidas.Count} factura(s) vencida(s) sin cobrar ({facturasVencidas.Sum():0.##} €)." });
        var articulosStock = await db.Articulos.Where(a => a.Activo).Select(a => new { a.StockActual, a.StockMinimo }).ToListAsync();
        // Stock levels are checked in memory through ArticuloRepository.BajoMinimos.
        int articulosBajoMinimo = articulosStock.Count(a => ArticuloRepository.BajoMinimos(a.StockActual, a.StockMinimo, true));
        if (articulosBajoMinimo > 0) alertas.Add(new { tipo = "stock", texto = $"{articulosBajoMinimo} artículo(s) por debajo del mínimo." });
        int pendientesPieza = await db.OrdenesTrabajo.CountAsync(o => o.EsperandoPieza);
        if (pendientesPieza > 0) alertas.Add(new { tipo = "pieza", texto = $"{pendientesPieza} orden(es) esperando piezas." });
        int pendientesAprob = await db.OrdenesTrabajo.CountAsync(o => o.PendienteAprobacion);
        if (pendientesAprob > 0) alertas.Add(new { tipo = "aprobacion", texto = $"{pendientesAprob} OT(s) pendientes de aceptar." });

        // Fichajes abiertos (cada técnico, con su matrícula) + histórico 14 días
        var fichajesAbiertos = await db.RegistrosTiempo.AsNoTracking()
            .Where(r => r.HoraInicio != null && r.HoraFin == null)
            .Select(r => new {
                r.OperarioId, r.Fecha, r.HoraInicio,
                matricula = r.OrdenTrabajo != null && r.OrdenTrabajo.Vehiculo != null ? r.OrdenTrabajo.Vehiculo.Matricula : null
            }).ToListAsync();
        // The start time is the record's date plus HoraInicio. A missing plate becomes an empty
        // string.
        var fichadosAbiertos = fichajesAbiertos.Select(r => new
        {
            operario = nombresOp.TryGetValue(r.OperarioId, out var n) ? n : $"#{r.OperarioId}",
            desde = r.Fecha.Date + (r.HoraInicio ?? TimeSpan.Zero),
            matricula = r.matricula ?? ""
        }).ToList();

        // Going back 13 days makes the window, with today included, exactly 14 days.
        var hace14 = hoy.AddDays(-13);
        var factsRecientes = await db.Facturas
            .Where(f => f.FechaEmision >= hace14 && f.Estado != EstadoFactura.Anulada)
            .Select(f => new { f.FechaEmision, f.Total }).ToListAsync();
        // Builds one entry per day, oldest first, from gross totals that include VAT. A day with
        // no invoices totals 0. The label is the DayOfWeek number, where Sunday is 0, a dash, and
        // the day of the month. For example, Sunday the 7th gives "0-7".
        var ventasUltimos14Dias = Enumerable.Range(0, 14).Select(d => { var f = hoy.AddDays(d - 13); decimal s = factsRecientes.Where(x => x.FechaEmision.Date == f.Date).Sum(x => x.Total); return new { dia = $"{(int)f.DayOfWeek}-{f.Day}", total = s }; }).ToList();

        // Horas de HOY por técnico
        var horasHoyPorOperario = registros.GroupBy(h => h.OperarioId).ToDictionary(g => g.Key.ToString(), g => Math.Round(g.Sum(x => x.HorasCalculadas), 1));

        // Each count uses one order state: Pendiente, EnCurso and Finalizado in turn.
        int otAbiertas = await db.OrdenesTrabajo.CountAsync(o => o.Estado == EstadoOT.Pendiente);
        int otProgreso = await db.OrdenesTrabajo.CountAsync(o => o.Estado == EstadoOT.EnCurso);
        int otPendientes = await db.OrdenesTrabajo.CountAsync(o => o.Estado == EstadoOT.Finalizado);

        // The member names here are the keys a caller sees. horasHoy maps operator ids, as
        // strings, to today's hours rounded to 1 decimal.
        return new
        {
            facturadoHoy, facturadoAyer, mesActualTotal, mesAnteriorTotal, mediaDiaria,
            cajaTotal, cajaEfectivo,
            otAbiertas, otProgreso, otPendientes, otTerminadasHoy,
            pendientesCobro = totales.Count, importePendiente = totales.Sum(),
            operarios, alertas, fichajes = fichadosAbiertos, ventas14 = ventasUltimos14Dias, horasHoy = horasHoyPorOperario,
            listas = new { facturas = facturasPorCobrar, presupuestos }
        };
    }
}
