using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Repositorio para las facturas recibidas (compras): registrar facturas de
/// proveedores con su cuota de IVA soportado y marcarlas como pagadas.
/// </summary>
public class FacturaProveedorRepository
{
    private readonly TallerDbContext _db;
    public FacturaProveedorRepository(TallerDbContext db) { _db = db; }

    public async Task<List<FacturaProveedor>> ListarAsync(
        int? proveedorId = null, bool soloPendientes = false,
        DateTime? desde = null, DateTime? hasta = null)
    {
        var q = _db.FacturasProveedor.AsNoTracking()
            .Include(f => f.Proveedor)
            .Include(f => f.PedidoProveedor)
            .AsQueryable();

        if (proveedorId.HasValue)
            q = q.Where(f => f.ProveedorId == proveedorId);
        if (soloPendientes)
            q = q.Where(f => !f.Pagada);
        if (desde.HasValue)
            q = q.Where(f => f.FechaEmision >= desde);
        // hasta is exclusive, so to include a whole day pass the following day.
        if (hasta.HasValue)
            q = q.Where(f => f.FechaEmision < hasta);

        // Id breaks ties between invoices with the same date, so the order is stable.
        return await q.OrderByDescending(f => f.FechaEmision)
                      .ThenByDescending(f => f.Id)
                      .ToListAsync();
    }

    public async Task<FacturaProveedor> CrearAsync(FacturaProveedor factura)
    {
        // No permitir dos facturas con el mismo número de un mismo proveedor
        factura.NumeroProveedor = factura.NumeroProveedor.Trim();
        // The stored number is trimmed, and lowercasing both sides makes the duplicate check
        // ignore case, so "a-1" matches "A-1 ".
        var numero = factura.NumeroProveedor.ToLower();
        bool existe = await _db.FacturasProveedor.AnyAsync(f =>
            f.ProveedorId == factura.ProveedorId &&
            f.NumeroProveedor.ToLower() == numero);
        if (existe)
            throw new InvalidOperationException(
                $"Ya hay registrada una factura «{factura.NumeroProveedor}» de este proveedor.");

        _db.FacturasProveedor.Add(factura);
        await _db.SaveChangesAsync();
        return factura;
    }

    /// <summary>
    /// Marca la factura como pagada (opcionalmente con su fecha de pago).
    /// </summary>
    public async Task<bool> MarcarPagadaAsync(int id, DateTime? fechaPago = null)
    {
        var f = await _db.FacturasProveedor.FindAsync(id);
        // An invoice that is already paid keeps its first payment date. Callers get false both for
        // this and for an unknown id.
        if (f is null || f.Pagada) return false;
        f.Pagada = true;
        f.FechaPago = fechaPago ?? DateTime.Today;
        await _db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> EliminarAsync(int id)
    {
        var f = await _db.FacturasProveedor.FindAsync(id);
        if (f is null) return false;
        _db.FacturasProveedor.Remove(f);
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// IVA soportado en un rango de fechas de emisión: totales y desglose por
    /// tipo de IVA, redondeados al céntimo igual que el resto de informes.
    /// </summary>
    public async Task<(decimal BaseTotal, decimal CuotaTotal,
        List<(decimal Porcentaje, decimal Base, decimal Cuota)> PorTipo)>
        IvaSoportadoAsync(DateTime desde, DateTime hasta)
    {
        // The range is half-open: desde is included and hasta is excluded.
        var filas = await _db.FacturasProveedor.AsNoTracking()
            .Where(f => f.FechaEmision >= desde && f.FechaEmision < hasta)
            .Select(f => new { f.PorcentajeIVA, f.BaseImponible, f.CuotaIVA })
            .ToListAsync();

        // Each rate's sums are rounded on their own, so the per-rate figures need not add up
        // exactly to the rounded totals.
        var porTipo = filas
            .GroupBy(f => f.PorcentajeIVA)
            .OrderBy(g => g.Key)
            .Select(g => (
                g.Key,
                Impuestos.Redondear(g.Sum(f => f.BaseImponible)),
                Impuestos.Redondear(g.Sum(f => f.CuotaIVA))))
            .ToList();

        // Totals come from the unrounded row sums, not from the per-rate figures. An empty range
        // gives zero totals and an empty list.
        return (
            Impuestos.Redondear(filas.Sum(f => f.BaseImponible)),
            Impuestos.Redondear(filas.Sum(f => f.CuotaIVA)),
            porTipo);
    }
}
