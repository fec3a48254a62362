using Microsoft.EntityFrameworkCore;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

/// <summary>
/// Registro centralizado de actividad del taller: quién hizo qué y cuándo.
/// Sirve para dos cosas: auditoría real (responder "¿quién borró esto?") y
/// como BLOQUEO ANTI-DEMANDAS — un cliente no puede afirmar "yo nunca aprobé
/// este presupuesto" si el taller tiene registrado con fecha y hora que sí.
/// </summary>
public class ActividadService
{
    private readonly TallerDbContext _db;
    private readonly SessionService _session;

    /// <summary>Usuario registrado cuando la acción la hace el propio sistema
    /// (p. ej. un cliente aprueba desde su área de cliente), no el taller.</summary>
    public const string UsuarioAutomatico = "automático";

    public ActividadService(TallerDbContext db, SessionService session)
    {
        _db = db;
        _session = session;
    }

    /// <summary>
    /// Newest first, capped at top rows, with no tracking because the list is only read.
    /// </summary>
    public async Task<List<RegistroActividad>> ObtenerRecientesAsync(int top = 200)
        => await _db.RegistrosActividad.AsNoTracking()
            .OrderByDescending(r => r.Fecha)
            .Take(top)
            .ToListAsync();

    /// <summary>
    /// Registra una acción reutilizando el DbContext actual. El registro de
    /// actividad NO puede romper la operación principal: si falla, se ignora
    /// en silencio.
    /// </summary>
    public async Task RegistrarAsync(string accion, string? detalle = null, string? usuario = null)
    {
        RegistroActividad? registro = null;
        try
        {
            // The entity is captured here so the catch block can detach it. If left in the Added
            // state, it would be saved again, and fail again, on the caller's next
            // SaveChangesAsync on this shared context.
            _db.RegistrosActividad.Add(registro = new RegistroActividad
            {
                Usuario = usuario ?? _session.UsuarioActual?.NombreUsuario ?? Environment.UserName,
                Accion = accion,
                Detalle = detalle,
            });
            // This also saves any other pending change in the shared context, not only the
            // activity record.
            await _db.SaveChangesAsync();
        }
        catch
        {
            // La actividad nunca bloquea ni tumba una operación real.
            if (registro != null) _db.Entry(registro).State = EntityState.Detached;
        }
    }
}
