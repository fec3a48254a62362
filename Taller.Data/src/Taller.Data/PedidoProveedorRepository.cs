using Microsoft.EntityFrameworkCore; using Taller.Domain;
namespace Taller.Data {
public class PedidoProveedorRepository {
    private readonly TallerDbContext _db;
    public PedidoProveedorRepository(TallerDbContext db) { _db = db; }

    /// <summary>Includes comunes para traer líneas + proveedor + OT.</summary>
    private IQueryable<PedidoProveedor> ConIncludes() => _db.PedidosProveedor.AsNoTracking()
        .Include(p => p.Proveedor)
        .Include(p => p.OrdenTrabajo)
        .Include(p => p.Lineas).ThenInclude(l => l.Articulo);

    /// <summary>Búsqueda por número o proveedor y, opcionalmente, estado.</summary>
    public async Task<List<PedidoProveedor>> BuscarAsync(string? texto, EstadoPedidoProveedor? estado) {
        // The text and state filters are combined with AND. Each pedido arrives untracked, with
        // supplier, OT and lines.
        IQueryable<PedidoProveedor> q = ConIncludes();
        if (!string.IsNullOrWhiteSpace(texto)) {
            // The pattern and the escape character come from the same helper, so both Like calls
            // must keep using BusquedaLike.Escape.
            string patron = BusquedaLike.Contiene(texto);
            q = q.Where(p => EF.Functions.Like(p.Numero, patron, BusquedaLike.Escape)
                          || (p.Proveedor != null && EF.Functions.Like(p.Proveedor.Nombre, patron, BusquedaLike.Escape)));
        }
        if (estado.HasValue) q = q.Where(p => p.Estado == estado.Value);
        return await q.OrderByDescending(p => p.FechaPedido).ToListAsync();
    }
    public async Task<PedidoProveedor?> ObtenerAsync(int id) => await ConIncludes().FirstOrDefaultAsync(p => p.Id == id);

    /// <summary>Crea el pedido con un número PED-AAAA-#### generado de forma segura contra
    /// concurrencia: generar+guardar en reintento, restringiéndose a errores de violación del
    /// índice único (2627/2601 en SQL Server; UNIQUE en SQLite). El resto se relanza.</summary>
    public async Task<PedidoProveedor> CrearAsync(PedidoProveedor pedido) {
        // The entity is added once. Retries only replace Numero on the same tracked entity before
        // saving again.
        _db.PedidosProveedor.Add(pedido);
        // There are at most 8 attempts, with waits of 40, 80 … 280 ms. A duplicate on the 8th
        // attempt, or any other error, propagates.
        for (int intento = 1; ; intento++) {
            pedido.Numero = await GenerarNumeroAsync();
            try {
                await _db.SaveChangesAsync();
                return pedido;
            } catch (DbUpdateException ex) when (EsNumeroDuplicado(ex) && intento < 8) {
                await Task.Delay(40 * intento);
            }
        }
    }
    /// <summary>
    /// This only inspects message text. The inner exception is preferred because the provider's
    /// error is reported there.
    /// </summary>
    private static bool EsNumeroDuplicado(DbUpdateException ex) {
        string msg = ex.InnerException?.Message ?? ex.Message;
        return msg.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("duplicate", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("2601") || msg.Contains("2627");
    }

    /// <summary>Crea, por proveedor, UN pedido agrupado con todos los artículos
    /// por debajo del mínimo que él suministra. Repone hasta dejar el stock a
    /// 2× el mínimo, descontando lo ya pedido y aún en camino (idempotente: si
    /// vuelves a pulsar tras crear un pedido, ya no hay faltante). Excluye los
    /// artículos sin proveedor. Devuelve (pedidos creados, artículos sin proveedor).</summary>
    public async Task<(int pedidos, int articulosSinProveedor)> GenerarPedidosReposicionAsync() {
        // Articles with StockMinimo 0 are never reordered. Stock equal to the minimum already
        // counts as low.
        var bajoMinimo = await _db.Articulos
            .Where(a => a.Activo && a.StockMinimo > 0 && a.StockActual <= a.StockMinimo)
            .ToListAsync();
        if (bajoMinimo.Count == 0) return (0, 0);
        // Articles without a supplier are counted for the caller but get no order line.
        int sinProveedor = bajoMinimo.Count(a => a.ProveedorId == null);

        // Lo que ya se ha pedido pero aún no ha llegado cuenta como "en camino"
        // para no pedirlo dos veces.
        var estadosVivos = new List<EstadoPedidoProveedor> {
            EstadoPedidoProveedor.Pendiente, EstadoPedidoProveedor.ParcialmenteRecibido
        };
        // Pending quantity is summed per article over live orders. Only the total is floored at 0.
        var enCamino = (await _db.LineasPedidoProveedor
            .Where(l => l.PedidoProveedor != null && estadosVivos.Contains(l.PedidoProveedor.Estado))
            .Select(l => new { l.ArticuloId, Pendiente = l.CantidadPedida - l.CantidadRecibida })
            .ToListAsync())
            .GroupBy(l => l.ArticuloId)
            .ToDictionary(g => g.Key, g => Math.Max(0m, g.Sum(x => x.Pendiente)));

        int pedidos = 0;
        var porProveedor = bajoMinimo.Where(a => a.ProveedorId.HasValue).GroupBy(a => a.ProveedorId!.Value);
        foreach (var grupo in porProveedor) {
            // Example: minimum 5, stock 3, 2 in transit gives 5. A fractional need such as 1.2 is
            // rounded up to 2.
            var lineas = grupo.Select(a => new {
                    Articulo = a,
                    Necesario = Math.Ceiling(a.StockMinimo * 2 - a.StockActual
                        - (enCamino.TryGetValue(a.Id, out var c) ? c : 0))
                })
                .Where(x => x.Necesario > 0)
                .Select(x => new LineaPedidoProveedor {
                    ArticuloId = x.Articulo.Id,
                    CantidadPedida = Math.Max(1, x.Necesario),
                    PrecioUnitario = x.Articulo.PrecioCoste
                }).ToList();
            // If nothing is missing for a supplier, no empty order is created.
            if (lineas.Count == 0) continue; // ya cubierto por un pedido en curso
            var pedido = new PedidoProveedor {
                ProveedorId = grupo.Key,
                Estado = EstadoPedidoProveedor.Pendiente,
                Observaciones = "Reposición automática de artículos bajo mínimos",
                Lineas = lineas
            };
            // Each supplier's order is saved separately. A failure partway leaves the earlier
            // orders saved.
            await CrearAsync(pedido);
            pedidos++;
        }
        return (pedidos, sinProveedor);
    }

    /// <summary>
    /// Any state may be set. No transition is checked here.
    /// </summary>
    public async Task<bool> CambiarEstadoAsync(int pedidoId, EstadoPedidoProveedor nuevoEstado) {
        var p = await _db.PedidosProveedor.FindAsync(pedidoId);
        if (p == null) return false;
        p.Estado = nuevoEstado;
        await _db.SaveChangesAsync();
        return true;
    }
    public async Task EliminarAsync(int id) {
        var p = await _db.PedidosProveedor.FindAsync(id);
        if (p == null) return;
        // Clearing detaches every tracked entity, so the rejected removal is not retried on the
        // next save.
        try { _db.PedidosProveedor.Remove(p); await _db.SaveChangesAsync(); }
        catch { _db.ChangeTracker.Clear(); throw; } // rechazado: el contexto queda limpio
    }

    // Formato PED-AAAA-#### (sencillo y legible).
    private async Task<string> GenerarNumeroAsync() {
        // The year comes from the local clock, so the sequence restarts each year.
        int anio = DateTime.Now.Year;
        string prefijoAnio = $"PED-{anio}-";
        var numeros = await _db.PedidosProveedor
            .Where(p => p.Numero.StartsWith(prefijoAnio)).Select(p => p.Numero).ToListAsync();
        // The last dash segment is parsed as a number. A non-numeric suffix counts as 0. The
        // numeric max keeps 10000 after 9999, and D4 only pads to at least four digits.
        int max = numeros.Select(n => { int x; return int.TryParse(n.Split('-').Last(), out x) ? x : 0; })
            .DefaultIfEmpty(0).Max();
        return $"{prefijoAnio}{(max + 1).ToString("D4")}";
    }
}
}
