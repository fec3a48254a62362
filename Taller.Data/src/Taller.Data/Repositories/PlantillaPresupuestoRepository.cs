using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Misma forma que <c>PlantillaOTRepository</c>: plantilla y líneas viven la una para la otra, así que
/// se piden y se borran de una vez; aquí la lista se pide con <c>AsNoTracking</c>.
/// </summary>
public class PlantillaPresupuestoRepository
{
    private readonly TallerDbContext _db;

    public PlantillaPresupuestoRepository(TallerDbContext db)
    {
        _db = db;
    }

    public async Task<List<PlantillaPresupuesto>> ListarAsync()
    {
        // Results are untracked: changing them and calling SaveChanges on this context writes
        // nothing.
        return await _db.PlantillasPresupuesto
            .AsNoTracking()
            .Include(p => p.Lineas.OrderBy(l => l.Orden))
            .OrderBy(p => p.Nombre)
            .ToListAsync();
    }

    public async Task<PlantillaPresupuesto> CrearAsync(string nombre, IEnumerable<LineaPlantillaPresupuesto> lineas)
    {
        // ToList enumerates the sequence once into a new list, so adding to or removing from the
        // caller's source afterwards does not change the plantilla's lines.
        PlantillaPresupuesto plantilla = new() { Nombre = nombre, Lineas = lineas.ToList() };
        _db.PlantillasPresupuesto.Add(plantilla);
        await _db.SaveChangesAsync();
        return plantilla;
    }

    public async Task EliminarAsync(int id)
    {
        PlantillaPresupuesto? plantilla = await _db.PlantillasPresupuesto.FindAsync(id);
        // A missing id returns quietly, with nothing saved.
        if (plantilla is null)
        {
            return;
        }

        _db.PlantillasPresupuesto.Remove(plantilla);
        await _db.SaveChangesAsync();
    }
}
