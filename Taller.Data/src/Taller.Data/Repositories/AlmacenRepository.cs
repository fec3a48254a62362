/*
 * Manages warehouse records: listing active ones by name, creating, renaming, deactivating instead
 * of deleting, and seeding a first warehouse. Each write method saves immediately through the
 * shared context.
 */
using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

public class AlmacenRepository
{
    private readonly TallerDbContext _db;
    public AlmacenRepository(TallerDbContext db) { _db = db; }

    /// <summary>
    /// Read-only query without change tracking; inactive warehouses are filtered out, so
    /// deactivated ones disappear from lists but stay in the table.
    /// </summary>
    public async Task<List<Almacen>> ListarAsync() =>
        await _db.Almacenes.AsNoTracking().Where(a => a.Activo).OrderBy(a => a.Nombre).ToListAsync();

    public async Task<Almacen> CrearAsync(string nombre)
    {
        var a = new Almacen { Nombre = nombre };
        _db.Almacenes.Add(a);
        await _db.SaveChangesAsync();
        return a;
    }

    public async Task RenombrarAsync(int id, string nombre)
    {
        var a = await _db.Almacenes.FindAsync(id);
        if (a == null) return;
        // The name is trimmed before saving; an unknown id returns without error or change.
        a.Nombre = nombre.Trim();
        await _db.SaveChangesAsync();
    }

    // No se borra: se desactiva; y siempre debe quedar al menos uno activo.
    public async Task<bool> DesactivarAsync(int id)
    {
        var a = await _db.Almacenes.FindAsync(id);
        if (a == null) return false;
        // Counts the other active warehouses, excluding this one; e.g. if only this warehouse is
        // active, restantes is 0 and the call refuses with false.
        var restantes = await _db.Almacenes.CountAsync(x => x.Activo && x.Id != id);
        if (restantes == 0) return false;
        a.Activo = false;
        await _db.SaveChangesAsync();
        return true;
    }

    public async Task SeedDefaultAsync()
    {
        // Seeds only when the table is completely empty, inactive rows included, so repeated calls
        // add nothing after the first.
        if (!await _db.Almacenes.AnyAsync())
        {
            _db.Almacenes.Add(new Almacen { Nombre = "Almacén principal" });
            await _db.SaveChangesAsync();
        }
    }
}
