using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// CRUD de ausencias laborales de los operarios (vacaciones, baja médica, etc.).
/// </summary>
public class AusenciaRepository
{
    private readonly TallerDbContext _db;

    public AusenciaRepository(TallerDbContext db) => _db = db;

    /// <summary>Lista de ausencias de un operario, ordenadas por fecha de inicio descendente.</summary>
    public async Task<List<Ausencia>> ListarPorOperarioAsync(int operarioId) =>
        await _db.Ausencias.AsNoTracking()
            .Where(a => a.OperarioId == operarioId)
            .OrderByDescending(a => a.FechaInicio)
            .ToListAsync();

    /// <summary>Ausencias que solapan el rango dado, con su operario cargado.</summary>
    public async Task<List<Ausencia>> ListarEnRangoAsync(DateTime fechaInicio, DateTime fechaFin) =>
        await _db.Ausencias.AsNoTracking()
            .Include(a => a.Operario)
            .Where(a => a.FechaInicio <= fechaFin && a.FechaFin >= fechaInicio)
            .OrderBy(a => a.FechaInicio)
            .ToListAsync();

    /// <summary>
    /// Busca un solape de fechas con otra ausencia del mismo operario (excluyendo, opcionalmente,
    /// la propia ausencia que se está editando). Devuelve la ausencia con la que se solapa, o null.
    /// </summary>
    public async Task<Ausencia?> ObtenerSolapeAsync(int operarioId, DateTime inicio, DateTime fin, int? excluirId = null) =>
        (await _db.Ausencias.AsNoTracking()
            .Where(a => a.OperarioId == operarioId && a.FechaInicio <= fin && a.FechaFin >= inicio)
            .ToListAsync())
        .FirstOrDefault(a => a.Id != excluirId);

    /// <summary>Guarda una ausencia nueva y devuelve el registro creado (con su Id generado).</summary>
    public async Task<Ausencia> CrearAsync(Ausencia ausencia)
    {
        _db.Ausencias.Add(ausencia);
        await _db.SaveChangesAsync();
        return ausencia;
    }

    /// <summary>Actualiza una ausencia existente.</summary>
    public async Task ActualizarAsync(Ausencia ausencia)
    {
        _db.ChangeTracker.Clear(); // la pantalla edita una copia sin seguimiento: la recién creada o guardada chocaría con ella
        _db.Ausencias.Update(ausencia);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Elimina una ausencia. Si no existe, no hace nada.
    /// </summary>
    public async Task EliminarAsync(int id)
    {
        // An unknown id is a no-op, so deleting twice does not fail.
        var ausencia = await _db.Ausencias.FindAsync(id);
        if (ausencia is null) return;
        _db.Ausencias.Remove(ausencia);
        await _db.SaveChangesAsync();
    }
}
