using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

public partial class AppSyncService
{
    /// <summary>
    /// Arma el listado de OT activas (ordenadas por entrega estimada) con el
    /// historial de cada vehículo, los nombres de operarios y los fichajes
    /// en curso. Todas las queries usan AsNoTracking porque solo se leen.
    /// </summary>
    public async Task<object> ConstruirOrdenesAsync(TallerDbContext db)
    {
        var estadosActivos = new List<EstadoOT> { EstadoOT.Pendiente, EstadoOT.EnCurso, EstadoOT.Finalizado }; // lista: EF no traduce el ReadOnlySpan de un array

        // There is no cap on how many active orders are loaded. Operator names are fetched
        // separately below.
        var ordenesTrabajo = await db.OrdenesTrabajo
            .AsNoTracking()
            .Where(o => estadosActivos.Contains(o.Estado))
            .Include(o => o.Vehiculo).ThenInclude(v => v.Cliente)
            .Include(o => o.Operarios)
            .Include(o => o.Lineas).ThenInclude(l => l.Articulo)
            .ToListAsync();

        // Historial por vehículo de las OT activas.
        var vehiculoIds = ordenesTrabajo.Select(o => o.VehiculoId).Distinct().ToList();
        var historialPorVehiculo = await HistorialPorVehiculoAsync(db, vehiculoIds);

        var operarioIds = ordenesTrabajo
            .SelectMany(o => o.Operarios.Select(x => x.OperarioId))
            .Distinct().ToList();
        var nombres = await db.Operarios.AsNoTracking()
            .Where(op => operarioIds.Contains(op.Id))
            .ToDictionaryAsync(op => op.Id, op => op.Nombre);

        // Un único lote de los RegistroTiempo en curso (sin HoraFin) de estas OT.
        var idsOt = ordenesTrabajo.Select(o => o.Id).ToList();
        // Only open records are read, so here FichadoPorIds lists just the operators who are
        // clocked in right now. In OrdenesTrabajoTodasAsync it also includes closed records.
        var registros = await db.RegistrosTiempo.AsNoTracking()
            .Where(r => idsOt.Contains(r.OrdenTrabajoId)
                     && r.HoraInicio != null && r.HoraFin == null)
            .Select(r => new
            {
                r.OrdenTrabajoId,
                r.OperarioId,
                r.Fecha,
                r.HoraInicio
            })
            .ToListAsync();

        var fichajesPorOt = registros
            .GroupBy(x => x.OrdenTrabajoId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.OperarioId).Distinct().ToArray());
        var fichajesDesdePorOt = registros
            .GroupBy(x => x.OrdenTrabajoId)
            .ToDictionary(g => g.Key, g =>
                g.Select(x => new FichajeEnCurso(
                    x.OperarioId,
                    x.Fecha.Date + (x.HoraInicio ?? TimeSpan.Zero))).ToArray());

        // An order with no estimated delivery date is placed by its creation date.
        var ordenesPorEntrega = ordenesTrabajo.OrderBy(o => o.FechaEntregaEstimada ?? o.FechaCreacion);

        return ordenesPorEntrega
            .Select(o => ArmarOtParaApp(o, nombres, historialPorVehiculo, fichajesPorOt, fichajesDesdePorOt))
            .ToList();
    }

    /// <summary>Un fichaje en curso: quién y desde cuándo.</summary>
    private sealed record FichajeEnCurso(int OperarioId, DateTime Desde);
}
