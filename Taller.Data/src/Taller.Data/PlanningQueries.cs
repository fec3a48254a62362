/*
 * Immutable records hold planning data: hours per operator and date, operators with an active
 * flag, and typed absence days, grouped in PlanningSemana.
 */
using Microsoft.EntityFrameworkCore;

namespace Taller.Data;

public record CeldaPlanning(int OperarioId, string NombreOperario, DateTime Fecha, decimal Horas);
public record OperarioPlanning(int Id, string Nombre, bool Activo);
public record DiaAusencia(int OperarioId, DateTime Fecha, string Tipo);
public record PlanningSemana(
    List<CeldaPlanning> Celdas,
    List<OperarioPlanning> Operarios,
    List<DiaAusencia> Ausencias);
