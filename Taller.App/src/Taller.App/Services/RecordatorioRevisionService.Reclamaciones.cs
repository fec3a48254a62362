using Microsoft.EntityFrameworkCore;
using Taller.Data;

namespace Taller.App.Services;

public partial class RecordatorioRevisionService
{
    /// <summary>
    /// Reclama el aviso del vehículo: lo marca como enviado hoy solo si no se envió otro
    /// después de <paramref name="cooldown"/>. Devuelve false si ya lo tenía otro envío.
    /// </summary>
    private static async Task<bool> ReclamarAsync(TallerDbContext db, int vehiculoId, DateTime hoy, DateTime cooldown, bool esItv)
    {
        // The check and the write are one UPDATE. If two passes race, only one gets a row back.
        // Example: a reminder sent 20 days ago is newer than the 25-day cooldown, so 0 rows change
        // and this returns false.
        var filas = esItv
            ? await db.Vehiculos.Where(v => v.Id == vehiculoId && (v.UltimoRecordatorioITV == null || v.UltimoRecordatorioITV < cooldown))
                .ExecuteUpdateAsync(s => s.SetProperty(v => v.UltimoRecordatorioITV, (DateTime?)hoy))
            : await db.Vehiculos.Where(v => v.Id == vehiculoId && (v.UltimoRecordatorioRevision == null || v.UltimoRecordatorioRevision < cooldown))
                .ExecuteUpdateAsync(s => s.SetProperty(v => v.UltimoRecordatorioRevision, (DateTime?)hoy));
        return filas > 0;
    }

    /// <summary>El aviso no salió: se suelta la reclamación para reintentarlo en la próxima pasada.</summary>
    private static Task DevolverAsync(TallerDbContext db, int vehiculoId, bool esItv) => esItv
        ? db.Vehiculos.Where(v => v.Id == vehiculoId).ExecuteUpdateAsync(s => s.SetProperty(v => v.UltimoRecordatorioITV, (DateTime?)null))
        : db.Vehiculos.Where(v => v.Id == vehiculoId).ExecuteUpdateAsync(s => s.SetProperty(v => v.UltimoRecordatorioRevision, (DateTime?)null));

    /// <summary>El cliente se dio de baja de los mensajes: deja de aceptar comunicaciones.</summary>
    private static Task MarcarBajaAsync(TallerDbContext db, int clienteId) =>
        db.Clientes.Where(c => c.Id == clienteId).ExecuteUpdateAsync(s => s.SetProperty(c => c.AceptaComunicaciones, false));
}
