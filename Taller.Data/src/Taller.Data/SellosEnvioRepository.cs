using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Cuándo se envió por última vez cada aviso automático.
/// </summary>
public class SellosEnvioRepository
{
    private readonly TallerDbContext _db;
    public SellosEnvioRepository(TallerDbContext db) { _db = db; }

    /// <summary>
    /// Returns null when no stamp exists yet for the key.
    /// </summary>
    public async Task<DateTime?> UltimoEnvioAsync(string clave) =>
        await _db.SellosEnvio.AsNoTracking()
                 .Where(s => s.Clave == clave)
                 .Select(s => (DateTime?)s.Fecha)
                 .FirstOrDefaultAsync();

    /// <summary>
    /// Reclama el envio de este aviso. Devuelve false si ya lo habia
    /// reclamado alguien — igual en otro PC.
    /// </summary>
    /// <remarks>
    /// Atomico: la condicion es del propio UPDATE, asi que del «lo miro» al
    /// «lo escribo» no hay nada por medio.
    /// </remarks>
    public async Task<bool> ReclamarAsync(string clave, DateTime momento, DateTime noAntesDe)
    {
        // ExecuteUpdateAsync runs directly in the database without the change tracker, so an
        // already loaded stamp keeps its old Fecha. A stamp exactly equal to noAntesDe is not
        // claimed.
        var filas = await _db.SellosEnvio
            .Where(s => s.Clave == clave && s.Fecha < noAntesDe)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.Fecha, momento));
        if (filas > 0) return true;

        // El sello todavia no existe (es la primera vez): se crea. Y si en el
        // medio otra maquina ha creado el sello (la clave es la clave
        // primaria), el insert choca y se mira si su fecha pasa el corte.
        var nuevo = new SelloEnvio { Clave = clave, Fecha = momento };
        try
        {
            _db.SellosEnvio.Add(nuevo);
            await _db.SaveChangesAsync();
            return true;
        }
        catch
        {
            // The failed insert is detached so a later SaveChanges does not retry it. The catch
            // takes any exception, not only a duplicate key, and answers by whether a stamp older
            // than the cutoff exists now.
            _db.Entry(nuevo).State = EntityState.Detached;
            return await _db.SellosEnvio
                .AnyAsync(s => s.Clave == clave && s.Fecha < noAntesDe, default);
        }
    }

    /// <summary>
    /// Devuelve la reclamacion a su valor anterior; si antes no habia sello,
    /// lo quita.
    /// </summary>
    public async Task LiberarAsync(string clave, DateTime fechaAnterior)
    {
        // A fechaAnterior of default means there was no stamp before, so the row is removed rather
        // than restored. Any failure is swallowed.
        var fila = new SelloEnvio { Clave = clave, Fecha = fechaAnterior };
        // El sello recién creado por ReclamarAsync sigue en este contexto: se suelta para poder adjuntar la fila.
        if (_db.SellosEnvio.Local.FirstOrDefault(s => s.Clave == clave) is { } seguido) _db.Entry(seguido).State = EntityState.Detached;
        try
        {
            _db.SellosEnvio.Attach(fila);
            if (fechaAnterior == default)
                _db.SellosEnvio.Remove(fila);
            else
                _db.Entry(fila).Property(x => x.Fecha).IsModified = true;
            await _db.SaveChangesAsync();
        }
        catch { }
    }
}
