/*
 * Lists, fetches, creates, updates and deletes suppliers through the shared context, saving each
 * write at once; listing returns untracked rows sorted by name.
 */
using Microsoft.EntityFrameworkCore;
using Taller.Domain;
namespace Taller.Data;
public class ProveedorRepository {
    private readonly TallerDbContext _db;
    public ProveedorRepository(TallerDbContext db) { _db = db; }
    public async Task<List<Proveedor>> ListarAsync(bool soloActivos=false) {
        // Rows are read untracked, so edits made to them are saved only when they are passed to
        // ActualizarAsync.
        var q=_db.Proveedores.AsNoTracking().AsQueryable();
        if(soloActivos) q=q.Where(p=>p.Activo);
        return await q.OrderBy(p=>p.Nombre).ToListAsync();
    }
    public async Task<Proveedor?> ObtenerAsync(int id)=> await _db.Proveedores.FindAsync(id);
    public async Task<Proveedor> CrearAsync(Proveedor proveedor){ _db.Proveedores.Add(proveedor); await _db.SaveChangesAsync(); return proveedor; }
    public async Task ActualizarAsync(Proveedor proveedor){ _db.Proveedores.Update(proveedor); await _db.SaveChangesAsync(); }
    public async Task EliminarAsync(int id) {
        // An unknown id returns without error, so deleting twice does nothing the second time.
        var p=await _db.Proveedores.FindAsync(id); if(p==null)return;
        try { _db.Proveedores.Remove(p); await _db.SaveChangesAsync(); }
        catch { _db.ChangeTracker.Clear(); throw; } // rechazado: el contexto queda limpio
    }
}
