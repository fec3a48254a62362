using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Repositorio de avisos de preorden: la <strong>antesala</strong> del coche del cliente que aun
/// no ha entrado al taller. Sin coste ni contabilidad asociados. Un aviso esta pendiente
/// hasta que se marca como atendido.
/// </summary>
public class AvisoPreordenRepository
{
    private readonly TallerDbContext _db;
    private readonly OrdenTrabajoRepository _ordenTrabajoRepo;

    public AvisoPreordenRepository(TallerDbContext db, OrdenTrabajoRepository ordenTrabajoRepo)
    {
        _db = db;
        _ordenTrabajoRepo = ordenTrabajoRepo;
    }

    /// <summary>
    /// Lista los avisos de preorden. Con <paramref name="soloPendientes"/> a <c>true</c> excluye
    /// los que ya estan atendidos (no aparecen en la lista operativa).
    /// </summary>
    public async Task<List<AvisoPreorden>> ListarAsync(bool soloPendientes = false)
    {
        var q = _db.AvisosPreorden.AsNoTracking()
            .Include(a => a.Vehiculo)
            .ThenInclude(v => v.Cliente)
            .AsQueryable();

        if (soloPendientes)
            q = q.Where(a => !a.Atendido);

        // Pending notices go oldest first, working as a queue. The full list goes newest first.
        return await (soloPendientes ? q.OrderBy(a => a.FechaAviso) : q.OrderByDescending(a => a.FechaAviso))
            .ToListAsync();
    }

    /// <summary>
    /// Crea (o programa) un aviso de preorden. Es el equivalente minimo a dar entrada a un
    /// vehiculo, pero sin coste ni contabilidad: solo deja constancia de que va a venir.
    /// </summary>
    public async Task<AvisoPreorden> CrearAsync(AvisoPreorden aviso)
    {
        _db.AvisosPreorden.Add(aviso);
        await _db.SaveChangesAsync();
        return aviso;
    }

    /// <summary>
    /// Da de alta la orden de trabajo del aviso para ese vehículo y deja el aviso atendido y
    /// enlazado a ella. Devuelve null si el aviso ya no existe.
    /// </summary>
    public async Task<OrdenTrabajo?> ConvertirEnOTAsync(int avisoId, int vehiculoId, string usuario)
    {
        // Tracked find, so the changes below are saved by the final SaveChanges.
        var aviso = await _db.AvisosPreorden.FindAsync(avisoId);
        if (aviso is null) return null;

        // orden.Id is read right after CrearAsync, so the order must already be persisted. The
        // notice is updated in a separate save.
        var orden = await _ordenTrabajoRepo.CrearAsync(
            new OrdenTrabajo { VehiculoId = vehiculoId, Descripcion = aviso.Descripcion }, usuario);
        // The notice's vehicle is overwritten with the one chosen for the order.
        aviso.VehiculoId = vehiculoId;
        aviso.Atendido = true;
        aviso.OrdenTrabajoId = orden.Id;
        await _db.SaveChangesAsync();
        return orden;
    }

    public async Task EliminarAsync(int id)
    {
        var a = await _db.AvisosPreorden.FindAsync(id);
        // An unknown id is a no-op.
        if (a == null) return;
        _db.AvisosPreorden.Remove(a);
        await _db.SaveChangesAsync();
    }
}
