/*
 * Builds a per-worker performance report for a date range. It loads time entries, order
 * assignments, workers and approved absences from the database, then aggregates them per worker
 * into rows of orders, estimated and worked hours, efficiency, available hours and utilization.
 * Loading is queued through CargaDatos at construction and by the Actualizar command, with any
 * failure written to Error. Each load clears and refills Filas, then sets Mensaje.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Taller.Data;

namespace Taller.App.ViewModels;

/// <summary>Informe de rendimiento del personal: personas, órdenes y horas en un periodo.</summary>
public partial class OperariosInformeViewModel : ObservableObject
{
    private readonly TallerDbContext _db;

    [ObservableProperty] private DateTime fechaDesde = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime fechaHasta = DateTime.Today;
    [ObservableProperty] private string? mensaje;
    [ObservableProperty] private string? error;

    public ObservableCollection<FilaOperario> Filas { get; } = new();

    public OperariosInformeViewModel(TallerDbContext db)
    {
        _db = db;
        // The returned task is discarded, so the constructor returns before any data arrives.
        _ = Services.CargaDatos.EnColaAsync(CargarAsync, fallo => Error = fallo);
    }

    [RelayCommand]
    private Task Actualizar() => Services.CargaDatos.EnColaAsync(CargarAsync, fallo => Error = fallo);

    /// <summary>
    /// Horas imputadas, estimadas y disponibles por operario en el periodo.
    /// </summary>
    public async Task CargarAsync()
    {
        var registros = await _db.RegistrosTiempo
            .Include(r => r.Operario)
            .Where(r => r.Fecha >= FechaDesde && r.Fecha < FechaHasta.Date.AddDays(1))
            .ToListAsync();
        var asignaciones = await _db.OrdenesTrabajoOperarios
            .Include(o => o.OrdenTrabajo).Include(o => o.Operario)
            .Where(o => o.OrdenTrabajo.FechaCreacion >= FechaDesde
                && o.OrdenTrabajo.FechaCreacion < FechaHasta.Date.AddDays(1))
            .ToListAsync();

        // Operarios activos, o con actividad en el periodo aunque se hayan dado de baja después.
        var conActividad = registros.Select(r => r.OperarioId)
            .Concat(asignaciones.Select(a => a.OperarioId)).ToHashSet();
        // Workers who are inactive but have entries or assignments in the period are kept, so
        // their hours still appear.
        var operarios = (await _db.Operarios.ToListAsync())
            .Where(o => o.Activo || conActividad.Contains(o.Id)).ToList();

        var ausencias = await _db.Ausencias.AsNoTracking()
            .Where(a => a.Aprobada && a.FechaInicio <= FechaHasta && a.FechaFin >= FechaDesde)
            .Select(a => new { a.OperarioId, a.FechaInicio, a.FechaFin })
            .ToListAsync();

        var diasDelPeriodo = 0;
        for (var d = FechaDesde.Date; d <= FechaHasta.Date; d = d.AddDays(1))
            if (d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)) diasDelPeriodo++;

        Filas.Clear();
        foreach (var op in operarios.OrderBy(o => o.Nombre))
        {
            var horas = registros.Where(r => r.OperarioId == op.Id).Sum(r => r.HorasCalculadas);
            var horasEstimadas = asignaciones.Where(a => a.OperarioId == op.Id).Sum(a => a.HorasEstimadas);
            var ordenes = asignaciones.Where(a => a.OperarioId == op.Id).Select(a => a.OrdenTrabajoId).Distinct().Count();
            // Worked hours over estimated hours as a percentage. For example, 45 worked of 40
            // estimated gives 112.5, and a zero estimate gives 0.
            var eficiencia = horasEstimadas > 0 ? Math.Round(horas / horasEstimadas * 100, 1, MidpointRounding.AwayFromZero) : 0m;

            // Días laborables del periodo en los que el operario tenía una ausencia aprobada.
            var diasAusencia = 0;
            for (var d = FechaDesde.Date; d <= FechaHasta.Date; d = d.AddDays(1))
            {
                if (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) continue;
                if (ausencias.Any(a => a.OperarioId == op.Id && a.FechaInicio.Date <= d && a.FechaFin.Date >= d))
                    diasAusencia++;
            }
            // For example, 22 weekdays minus 2 absence days at 8 hours per day gives 160 available
            // hours. The clamp keeps the result from going negative.
            var disponible = op.HorasJornada * Math.Max(0, diasDelPeriodo - diasAusencia);
            // For example, 120 worked of 160 available gives 75.0.
            var utilizacion = disponible > 0 ? Math.Round(horas / disponible * 100, 1, MidpointRounding.AwayFromZero) : 0m;
            Filas.Add(new FilaOperario(op.Nombre, ordenes, horasEstimadas, horas, eficiencia, disponible, utilizacion));
        }

        Mensaje = $"Período: {FechaDesde:dd/MM/yyyy} – {FechaHasta:dd/MM/yyyy} · {Filas.Count} operarios";
    }
}
