using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Una plantilla de OT son dos filas que no tiene sentido guardar la una sin la otra: la cabecera con
/// el nombre y sus líneas. Se pide entera de una vez, por eso el <c>Include</c> por defecto.
/// <c>DbContext.SaveChangesAsync</c> ya ejecuta toda la operación en una transacción implícita si el
/// proveedor lo admite, no hace falta montar una explícita.
/// </summary>
public class PlantillaOTRepository
{
    private readonly TallerDbContext _db;

    public PlantillaOTRepository(TallerDbContext db)
    {
        _db = db;
    }

    public async Task<List<PlantillaOT>> ListarAsync()
    {
        // Lines come back sorted by Orden within each plantilla, and plantillas by Nombre. Unlike
        // the presupuesto list, this result stays tracked, so edits to it are saved by the next
        // SaveChanges.
        return await _db.PlantillasOT
            .Include(p => p.Lineas.OrderBy(l => l.Orden))
            .OrderBy(p => p.Nombre)
            .ToListAsync();
    }

    public async Task<PlantillaOT> CrearAsync(string nombre, List<LineaPlantillaOT> lineas)
    {
        // The caller's list becomes the collection itself; Add marks its lines as new too, so
        // header and lines are inserted by one SaveChanges.
        PlantillaOT plantilla = new() { Nombre = nombre, Lineas = lineas };
        _db.PlantillasOT.Add(plantilla);
        await _db.SaveChangesAsync();
        return plantilla;
    }

    public async Task EliminarAsync(int id)
    {
        // An unknown id is a no-op, not an error.
        PlantillaOT? plantilla = await _db.PlantillasOT.FindAsync(id);
        if (plantilla is not null)
        {
            _db.PlantillasOT.Remove(plantilla);
            await _db.SaveChangesAsync();
        }
    }
}
