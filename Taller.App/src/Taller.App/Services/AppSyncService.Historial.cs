/*
 * Loads the past work orders for a set of vehicles in one read-only query, adds up each order's
 * line subtotals in memory, and groups the results by vehicle. Vehicles with no orders get no
 * entry in the dictionary.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

public partial class AppSyncService
{
    /// <summary>
    /// Trabajos anteriores de los vehículos indicados, agrupados por vehículo
    /// (el total de cada OT es la suma de sus líneas).
    /// </summary>
    internal static async Task<Dictionary<int, TrabajoAnterior[]>> TrabajosAnterioresPorVehiculoAsync(TallerDbContext db, List<int> vehiculoIds)
    {
        // Only the subtotals of each order's lines are fetched, and they are summed later. An
        // order with no lines gets an empty list, so its total is zero.
        var ordenes = await db.OrdenesTrabajo.AsNoTracking()
            .Where(h => vehiculoIds.Contains(h.VehiculoId))
            .OrderByDescending(h => h.FechaCreacion)
            .Select(h => new
            {
                h.Id,
                h.VehiculoId,
                h.FechaCreacion,
                h.Descripcion,
                h.Estado,
                importes = h.Lineas.Select(l => l.Subtotal).ToList()
            })
            .ToListAsync();
        // The status enum becomes its name string here, after the query has run.
        List<TrabajoAnterior> trabajos = ordenes.Select(h => new TrabajoAnterior(
            h.Id,
            h.VehiculoId,
            h.FechaCreacion,
            h.Descripcion,
            h.Estado.ToString(),
            h.importes.Sum())).ToList();
        // GroupBy keeps the source order, so each vehicle's array stays newest first.
        return trabajos.GroupBy(h => h.VehiculoId).ToDictionary(g => g.Key, g => g.ToArray());
    }
}
