using Taller.Domain;
using Microsoft.EntityFrameworkCore;

namespace Taller.Data;

/// <summary>Registros de mantenimiento de un vehículo.</summary>
public class MantenimientoRepository
{
    private readonly TallerDbContext _db;
    public MantenimientoRepository(TallerDbContext db) { _db = db; }

    /// <summary>
    /// Newest first and read without tracking, so the returned records are not attached to the
    /// context.
    /// </summary>
    public async Task<List<RegistroMantenimiento>> ObtenerPorVehiculoAsync(int vehiculoId)
        => await _db.RegistrosMantenimiento.AsNoTracking()
            .Where(r => r.VehiculoId == vehiculoId)
            .OrderByDescending(r => r.Fecha).ToListAsync();

    public async Task<RegistroMantenimiento> CrearAsync(RegistroMantenimiento registro)
    {
        _db.RegistrosMantenimiento.Add(registro);
        await _db.SaveChangesAsync();
        return registro;
    }

    /// <summary>
    /// An unknown id does nothing and raises no error.
    /// </summary>
    public async Task EliminarAsync(int id)
    {
        var r = await _db.RegistrosMantenimiento.FindAsync(id);
        if (r != null) { _db.RegistrosMantenimiento.Remove(r); await _db.SaveChangesAsync(); }
    }
}

public class MovimientoStockRepository
{
    private readonly TallerDbContext _db;
    public MovimientoStockRepository(TallerDbContext db) { _db = db; }

    /// <summary>
    /// Saves only the movement; Articulo.StockActual is not changed here.
    /// </summary>
    public async Task RegistrarAsync(MovimientoStock mov)
    {
        _db.MovimientosStock.Add(mov);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Aplica un cambio de existencias CON CONCURRENCIA OPTIMISTA y LO APUNTA.
    /// Releo, sumo el delta sobre el valor actual y reintento ante `DbUpdateConcurrencyException`.
    ///
    /// Además graba el MovimientoStock en el mismo guardado. Devuelve el cambio efectivo aplicado
    /// (acotado a 0) o null si el artículo ya no existe.
    /// </summary>
    public async Task<decimal?> AplicarCambioStockAsync(
        int articuloId, decimal delta, TipoMovimiento tipo,
        string? referencia, string? notas = null, int? usuarioId = null)
    {
        // Up to 8 attempts. The eighth DbUpdateConcurrencyException is not caught and reaches the
        // caller.
        const int maxReintentos = 8;
        for (int intento = 1; ; intento++)
        {
            // On a retry this returns the same tracked instance, already refreshed by ReloadAsync,
            // so the delta is applied to the store's current value.
            var art = await _db.Articulos.FindAsync(articuloId);
            if (art == null) return null;
            var anterior = art.StockActual;
            // Stock never goes below 0. Example: anterior 3, delta -5 gives StockActual 0 and
            // aplicado -3, and the shortfall of 2 goes into the notes.
            art.StockActual = Math.Max(0m, anterior + delta);
            // aplicado is the change actually made and is negative for an outgoing movement. Crear
            // stores its absolute value in Cantidad.
            var aplicado = art.StockActual - anterior;
            // Si había menos de lo que se pedía, la aplicación se acota (no existe
            // el stock negativo) y esa diferencia se consigna en las notas.
            var notasFinal = Math.Abs(delta) - Math.Abs(aplicado) > 0
                ? $"Faltaban existencias: se pidieron {Math.Abs(delta):0.##} y solo había {anterior:0.##}." +
                  (string.IsNullOrWhiteSpace(notas) ? "" : " " + notas)
                : notas;
            // The movement records this attempt's anterior and nuevo, so it must be rebuilt on
            // every pass.
            var mov = Crear(art.Id, art.AlmacenId, tipo, aplicado,
                            anterior, art.StockActual, referencia, notasFinal, usuarioId);
            _db.MovimientosStock.Add(mov);
            try
            {
                await _db.SaveChangesAsync();
                return aplicado;
            }
            catch (DbUpdateConcurrencyException) when (intento < maxReintentos)
            {
                // Removing an Added entity detaches it, so the next save does not insert the
                // outdated movement.
                _db.MovimientosStock.Remove(mov); // el apunte viejo no sirve; el reintento escribe el real
                await _db.Entry(art).ReloadAsync();
                // The wait grows with each attempt: 30, 60, 90 … ms.
                await Task.Delay(30 * intento);
            }
        }
    }

    /// <summary>
    /// Guarda los cambios pendientes y, ante un conflicto de concurrencia sobre artículos,
    /// re-lee las existencias, vuelve a aplicar el delta pendiente (con tope en 0), corrige los
    /// movimientos añadidos de esos artículos y reintenta el guardado.
    /// </summary>
    public async Task GuardarReaplicandoStockAsync()
    {
        // Same limit as AplicarCambioStockAsync: the eighth conflict propagates.
        const int maxReintentos = 8;
        for (int intento = 1; ; intento++)
        {
            try
            {
                await _db.SaveChangesAsync();
                return;
            }
            catch (DbUpdateConcurrencyException ex) when (intento < maxReintentos)
            {
                // Se reaplica el delta sobre las existencias actuales, con tope de 0
                foreach (var entrada in ex.Entries.Where(e => e.Entity is Articulo))
                {
                    var art = (Articulo)entrada.Entity;
                    // OriginalValues still holds the stock as it was read. Example: read 10 and
                    // set 7 gives delta -3; if the store now has 8, the new stock is 5.
                    var originalStock = (decimal)entrada.OriginalValues["StockActual"]!;
                    var delta = art.StockActual - originalStock;
                    // ReloadAsync overwrites both the current and the original values, so the
                    // delta must be taken before this call.
                    await entrada.ReloadAsync();              // existencias actuales de la tienda
                    var nuevoStock = art.StockActual;
                    art.StockActual = Math.Max(0m, nuevoStock + delta);
                    entrada.State = Microsoft.EntityFrameworkCore.EntityState.Unchanged;
                    // El movimiento que se grabó con las existencias viejas se actualiza al valor real que queda
                    foreach (var m in _db.ChangeTracker.Entries<MovimientoStock>()
                        .Where(m => m.State == Microsoft.EntityFrameworkCore.EntityState.Added && m.Entity.ArticuloId == art.Id)
                        .Select(m => m.Entity))
                    {
                        // Only movements still waiting to be inserted for this article are
                        // rewritten. Cantidad stays non-negative, as in Crear.
                        m.StockAnterior = nuevoStock;
                        m.StockNuevo = art.StockActual;
                        m.Cantidad = Math.Abs(art.StockActual - nuevoStock);
                    }
                }
                await Task.Delay(30 * intento);               // varía por intento para no chocar siempre a la vez
            }
        }
    }

    /// <summary>
    /// Marca como consumidas hasta `cantidad` unidades en serie disponibles de un artículo,
    /// por orden de entrada (FIFO).
    /// </summary>
    public async Task MarcarSeriesConsumidasAsync(int articuloId, decimal cantidad, int? ordenTrabajoId = null, string? referencia = null)
    {
        // Serials count whole units, so the quantity is truncated: 2.7 gives 2. Values below 1 and
        // negatives do nothing.
        int aConsumir = (int)Math.Floor(cantidad);
        if (aConsumir <= 0) return;
        // Oldest intake first, with Id breaking ties between serials that entered on the same date
        // so the choice is deterministic.
        var series = await _db.NumerosSerie
            .Where(s => s.ArticuloId == articuloId && s.Estado == EstadoNumeroSerie.EnStock)
            .OrderBy(s => s.FechaIngreso).ThenBy(s => s.Id)
            .Take(aConsumir)
            .ToListAsync();
        // If fewer serials are available than requested, only the available ones are marked.
        if (series.Count == 0) return;
        foreach (var s in series)
        {
            s.Estado = EstadoNumeroSerie.Usado;
            s.OrdenTrabajoId = ordenTrabajoId;
            s.ReferenciaConsumo = referencia;
        }
        await _db.SaveChangesAsync();
    }

    /// <summary>Revierte el consumo: marca como disponibles las N series consumidas con `referencia` (último en marcar, primero en revertir = LIFO).</summary>
    public async Task RevertirSeriesConsumidasAsync(int articuloId, decimal cantidad, string referencia)
    {
        // Truncated the same way as in MarcarSeriesConsumidasAsync, so reverting the same quantity
        // affects the same number of units.
        int aRevertir = (int)Math.Floor(cantidad);
        if (aRevertir <= 0) return;
        // Only serials consumed under this referencia are eligible, highest Id first.
        var series = await _db.NumerosSerie
            .Where(s => s.ArticuloId == articuloId && s.Estado == EstadoNumeroSerie.Usado && s.ReferenciaConsumo == referencia)
            .OrderByDescending(s => s.Id)
            .Take(aRevertir)
            .ToListAsync();
        foreach (var s in series)
        {
            s.Estado = EstadoNumeroSerie.EnStock;
            s.ReferenciaConsumo = null;          // OrdenTrabajoId se conserva: referencia histórica
        }
    }

    /// <summary>Como RevertirSeriesConsumidasAsync pero para series consumidas por una OT (cancelación).</summary>
    public async Task RevertirSeriesConsumidasOtAsync(int articuloId, decimal cantidad, int ordenTrabajoId)
    {
        int aRevertir = (int)Math.Floor(cantidad);
        if (aRevertir <= 0) return;
        // Filters by work order instead of by referencia, and clears OrdenTrabajoId rather than
        // ReferenciaConsumo.
        var series = await _db.NumerosSerie
            .Where(s => s.ArticuloId == articuloId && s.Estado == EstadoNumeroSerie.Usado && s.OrdenTrabajoId == ordenTrabajoId)
            .OrderByDescending(s => s.Id)
            .Take(aRevertir)
            .ToListAsync();
        foreach (var s in series)
        {
            s.Estado = EstadoNumeroSerie.EnStock;
            s.OrdenTrabajoId = null;
        }
    }


    public async Task<NumeroSerie?> BuscarNumeroSerieAsync(string numero)
    {
        // SQLite no tiene comparación no sensible a mayúsculas en LINQ
        var n = numero.Trim().ToUpper();
        // Both sides are upper-cased, so the match ignores case. If the same number was entered
        // more than once, the latest intake is returned.
        return await _db.NumerosSerie.AsNoTracking()
            .Include(s => s.Articulo)
            .Where(s => s.Numero.ToUpper() == n)
            .OrderByDescending(s => s.FechaIngreso)
            .FirstOrDefaultAsync();
    }





    /// <summary>
    /// Cantidad is always stored non-negative. The direction comes from Tipo and from StockAnterior
    /// versus StockNuevo. Fecha uses local time.
    /// </summary>
    public MovimientoStock Crear(int articuloId, int? almacenId, TipoMovimiento tipo,
        decimal cantidad, decimal stockAnterior, decimal stockNuevo,
        string? referencia, string? notas = null, int? usuarioId = null)
        => new()
        {
            ArticuloId = articuloId,
            AlmacenId = almacenId,
            Tipo = tipo,
            Cantidad = Math.Abs(cantidad),
            StockAnterior = stockAnterior,
            StockNuevo = stockNuevo,
            Referencia = referencia,
            Notas = notas,
            UsuarioId = usuarioId,
            Fecha = DateTime.Now
        };

    public async Task<List<MovimientoStock>> ObtenerPorArticuloAsync(int articuloId,
        DateTime? desde = null, DateTime? hasta = null, int top = 200)
    {
        var q = _db.MovimientosStock
            .AsNoTracking()
            .Include(m => m.Articulo)
            .Include(m => m.Almacen)
            .Where(m => m.ArticuloId == articuloId);
        if (desde.HasValue) q = q.Where(m => m.Fecha >= desde.Value);
        // hasta covers its whole day. For example, hasta 15/03 14:00 becomes Fecha < 16/03 00:00.
        if (hasta.HasValue) q = q.Where(m => m.Fecha < hasta.Value.Date.AddDays(1));
        // top is applied after sorting, so the oldest rows in the range are the ones dropped.
        return await q.OrderByDescending(m => m.Fecha).Take(top).ToListAsync();
    }

    /// <summary>
    /// No date filter; only the top limit applies.
    /// </summary>
    public async Task<List<MovimientoStock>> ObtenerRecientesAsync(int top = 100)
        => await ObtenerRecientesAsync(null, null, top);

    /// <summary>Últimos movimientos de TODO el almacén (con artículo y almacén cargados).</summary>
    public async Task<List<MovimientoStock>> ObtenerRecientesAsync(DateTime? desde, DateTime? hasta, int top = 100)
    {
        var q = _db.MovimientosStock
            .AsNoTracking()
            .Include(m => m.Articulo)
            .Include(m => m.Almacen)
            .AsQueryable();
        if (desde.HasValue) q = q.Where(m => m.Fecha >= desde.Value);
        if (hasta.HasValue) q = q.Where(m => m.Fecha < hasta.Value.Date.AddDays(1));
        return await q.OrderByDescending(m => m.Fecha).Take(top).ToListAsync();
    }
}

/// <summary>CRUD de operarios (mano de obra) con enlace opcional a login.</summary>
public class OperarioRepository
{
    private readonly TallerDbContext _db;
    public OperarioRepository(TallerDbContext db) { _db = db; }

    public async Task<List<Operario>> ListarAsync(bool soloActivos = false)
    {
        var q = _db.Operarios.AsNoTracking().AsQueryable();
        if (soloActivos) q = q.Where(o => o.Activo);
        return await q.OrderBy(o => o.Nombre).ToListAsync();
    }

    public async Task<Operario?> ObtenerAsync(int id)
        => await _db.Operarios.FindAsync(id);

    public async Task<Operario> CrearAsync(Operario operario)
    {
        _db.Operarios.Add(operario);
        await _db.SaveChangesAsync();
        return operario;
    }

    public async Task ActualizarAsync(Operario operario)
    {
        _db.Operarios.Update(operario);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Borra el operario (y su login) si no tiene historial; si lo tiene, o el borrado falla, lo desactiva
    /// junto con su login. Devuelve true solo si se borró.
    /// </summary>
    public async Task<bool> EliminarAsync(int id)
    {
        var operario = await _db.Operarios.FindAsync(id);
        // A missing operator returns false, the same as "not deleted".
        if (operario == null) return false;

        // Login enlazado al operario, si lo hay.
        var login = await _db.Usuarios.FirstOrDefaultAsync(u => u.OperarioId == id);

        // ¿Tiene historial (marcajes o asignaciones a OTs)?
        var tieneHistorial = await _db.RegistrosTiempo.AnyAsync(r => r.OperarioId == id);
        // The second query runs only when there are no time records.
        if (!tieneHistorial)
            tieneHistorial = await _db.OrdenesTrabajoOperarios.AnyAsync(oto => oto.OperarioId == id);

        // Deactivation path: it returns false even though the save succeeded.
        if (tieneHistorial)
        {
            operario.Activo = false;
            if (login != null) login.Activo = false; // el login también se apaga
            await _db.SaveChangesAsync();
            return false;
        }

        try
        {
            // El login enlazado se borra junto con el operario.
            if (login != null) _db.Usuarios.Remove(login);
            // The operator is removed in the same SaveChanges as the login, so both are deleted or
            // neither is.
            _db.Operarios.Remove(operario);
            await _db.SaveChangesAsync();
            return true;
        }
        catch (DbUpdateException)
        {
            // Clear discards the failed Deleted entries. Without it, the next SaveChanges would
            // try the deletes again.
            _db.ChangeTracker.Clear();
            // The entities are read again because Clear left the earlier instances untracked.
            var op = await _db.Operarios.FindAsync(id);
            if (op != null) op.Activo = false;
            var lg = await _db.Usuarios.FirstOrDefaultAsync(u => u.OperarioId == id);
            if (lg != null) lg.Activo = false;
            await _db.SaveChangesAsync();
            return false; // False porque hubo error de FK y no se borró, pero se desactivó
        }
    }
}
