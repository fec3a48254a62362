/*
 * Builds a weekly grid of hours per operator. Each load fetches the planning for the week starting
 * at InicioSemana and puts each cell's hours and each absence into a day slot by its offset from
 * Monday. It then refills Filas, the per-day totals and the week total. Loads go through
 * CargaDatos with failures written to Mensaje: the constructor queues the first one, and the three
 * navigation commands move InicioSemana and queue another.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;

namespace Taller.App.ViewModels;

public partial class PlanningSemanalViewModel : ObservableObject
{
    [ObservableProperty] private string? mensaje;
    private readonly ControlTiemposRepository _tiemposRepo;

    [ObservableProperty] private decimal totalSemana;
    [ObservableProperty] private string? avisoSemana;

    public ObservableCollection<FilaPlanningSemanal> Filas { get; } = [];
    public ObservableCollection<decimal> TotalesPorDia { get; } = [];

    [ObservableProperty] private DateTime inicioSemana = InicioDeSemana(DateTime.Today);

    public PlanningSemanalViewModel(ControlTiemposRepository tiemposRepo)
    {
        _tiemposRepo = tiemposRepo;
        // The task is discarded, and a failure reaches the screen only through the Mensaje
        // callback.
        _ = CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    }

    private static DateTime InicioDeSemana(DateTime fecha)
    {
        // Sunday (DayOfWeek 0) gives (0+6)%7 = 6, going back six days to Monday. Wednesday (3)
        // gives 2.
        int distancia = ((int)fecha.DayOfWeek + 6) % 7; // lunes es el 0
        return fecha.Date.AddDays(-distancia);
    }

    private async Task CargarAsync()
    {
        PlanningSemana datos = await _tiemposRepo.ObtenerPlanningSemanalAsync(InicioSemana);
        var filas = new List<FilaPlanningSemanal>();
        foreach (OperarioPlanning op in datos.Operarios)
        {
            var fila = new FilaPlanningSemanal { NombreOperario = op.Nombre, Inactivo = !op.Activo };
            foreach (CeldaPlanning celda in datos.Celdas.Where(c => c.OperarioId == op.Id))
            {
                // This is the offset from Monday, so Thursday is 3. Dates outside 0..6 are skipped
                // instead of indexing past the week.
                int dia = (int)(celda.Fecha.Date - InicioSemana.Date).TotalDays;
                if (dia is >= 0 and < 7)
                {
                    fila.Dias[dia].Horas = celda.Horas;
                }
            }
            foreach (DiaAusencia ausencia in datos.Ausencias.Where(a => a.OperarioId == op.Id))
            {
                int dia = (int)(ausencia.Fecha.Date - InicioSemana.Date).TotalDays;
                if (dia is >= 0 and < 7)
                {
                    // An absence is stored next to any hours for the same day and does not replace
                    // them.
                    fila.Dias[dia].Ausencia = ausencia.Tipo;
                }
            }
            filas.Add(fila);
        }
        // The whole list is built before the visible collection is cleared, so the grid is never
        // shown half-filled.
        Filas.Clear();
        // Ordering by a bool puts false first, so active operators come before inactive ones, each
        // group sorted by name.
        foreach (FilaPlanningSemanal fila in filas.OrderBy(f => f.Inactivo).ThenBy(f => f.NombreOperario))
        {
            Filas.Add(fila);
        }

        TotalesPorDia.Clear();
        for (int dia = 0; dia < 7; dia++)
        {
            int indice = dia;
            // Sum runs the lambda straight away, so each total reads its own day. Inactive
            // operators count too.
            TotalesPorDia.Add(filas.Sum(f => f.Dias[indice].Horas));
        }
        TotalSemana = filas.Sum(f => f.Total);

        // Una semana que aún no ha empezado muestra solo las ausencias aprobadas:
        // hasta verlas vacías puede parecer que falla algo.
        AvisoSemana = InicioSemana.Date > DateTime.Today
            ? "Esta semana aún no ha empezado: las horas son las que se vayan fichando. "
              + "Lo que sí se sabe ya son las ausencias aprobadas, marcadas en la rejilla."
            : null;
    }

    [RelayCommand]
    private Task SemanaAnterior() => IrASemanaAsync(InicioSemana.AddDays(-7));

    [RelayCommand]
    private Task SemanaSiguiente() => IrASemanaAsync(InicioSemana.AddDays(7));

    [RelayCommand]
    private Task IrAHoy() => IrASemanaAsync(InicioDeSemana(DateTime.Today));

    private Task IrASemanaAsync(DateTime nuevoInicio)
    {
        // Se vacía antes de pedir los datos: al cambiar de semana no puede quedar
        // visible un instante la anterior.
        Filas.Clear();
        // The new start is set before queueing, so CargarAsync reads the new week.
        InicioSemana = nuevoInicio;
        return CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    }
}
