using Microsoft.EntityFrameworkCore;
using QRCoder;
using Taller.Domain;

namespace Taller.Data;

/// <summary>CRUD del catálogo de artículos (repuestos, consumibles y herramientas).</summary>
public class ArticuloRepository
{
    private readonly TallerDbContext _db;
    private readonly MovimientoStockRepository _movRepo;

    public ArticuloRepository(TallerDbContext db, MovimientoStockRepository movRepo)
    {
        _db = db;
        _movRepo = movRepo;
    }

    /// <summary>Busca artículos por referencia/descripción; por defecto solo activos.</summary>
    public async Task<List<Articulo>> BuscarAsync(string? texto, int? almacenId = null, bool incluirInactivos = false, string? categoria = null)
    {
        // Reads without tracking and loads Almacen and Aplicaciones for display. Inactive articles
        // are left out unless incluirInactivos is set.
        var q = _db.Articulos.AsNoTracking().Include(a => a.Almacen).Include(a => a.Aplicaciones).AsQueryable();
        if (!incluirInactivos) q = q.Where(a => a.Activo);
        
        if (!string.IsNullOrWhiteSpace(texto))
        {
            // One pattern is matched against both Referencia and Descripcion, always with the same
            // escape character.
            var patron = BusquedaLike.Contiene(texto);
            q = q.Where(a =>
                EF.Functions.Like(a.Referencia, patron, BusquedaLike.Escape) ||
                EF.Functions.Like(a.Descripcion, patron, BusquedaLike.Escape));
        }
        
        if (almacenId is not null)
            q = q.Where(a => a.AlmacenId == almacenId);
            
        if (!string.IsNullOrWhiteSpace(categoria))
            q = q.Where(a => a.Categoria == categoria);
            
        return await q.OrderBy(a => a.Referencia).ToListAsync();
    }

    /// <summary>Búsqueda de repuestos: artículos activos que tienen aplicación en la marca.
    /// Si se indica modelo, se aceptan las aplicaciones sin modelo concreto (NULL/vacío) o con modelo coincidente.</summary>
    public async Task<List<Articulo>> BuscarCompatiblesConVehiculoAsync(string marca, string? modelo)
    {
        // A blank brand returns an empty list without querying.
        if (string.IsNullOrWhiteSpace(marca)) return new List<Articulo>();
        marca = marca.Trim();
        modelo = modelo?.Trim();
        // Toda la lógica se traduce a SQL.
        return await _db.Articulos
            .AsNoTracking()
            .Include(a => a.Almacen)
            .Include(a => a.Aplicaciones)
            .Where(a => a.Activo && a.Aplicaciones.Any(ap =>
                ap.Marca == marca && (ap.Modelo == null || ap.Modelo == "" || modelo == null || modelo == "" || ap.Modelo == modelo)))
            .OrderBy(a => a.Categoria)
            .ThenBy(a => a.Referencia)
            .ToListAsync();
    }

    /// <summary>Rellenar combos de categoría basados exclusivamente en la información que existe</summary>
    public async Task<List<string>> ObtenerCategoriasAsync()
    {
        // Only categories of active articles count; null and "" are dropped. Distinct and sorting
        // run in SQL.
        return await _db.Articulos.AsNoTracking()
            .Where(a => a.Activo && a.Categoria != null && a.Categoria != "")
            .Select(a => a.Categoria!)
            .Distinct()
            .OrderBy(c => c)
            .ToListAsync();
    }

    /// <summary>
    /// Tracked on purpose, so the caller can change the returned entity and save it through this
    /// context.
    /// </summary>
    public async Task<Articulo?> ObtenerAsync(int id) =>
        await _db.Articulos
            .Include(a => a.Aplicaciones)
            .FirstOrDefaultAsync(a => a.Id == id);

    /// <summary>Obtiene un artículo activo por su referencia (admite el texto leído de un código QR).</summary>
    public async Task<Articulo?> ObtenerPorReferenciaAsync(string referencia)
    {
        // Example: " art: ab-12 " becomes "AB-12". The second Trim removes spaces left after the
        // prefix. Both sides are upper-cased, so the comparison ignores case.
        var referenciaNormalizada = QuitarPrefijoQr(referencia).Trim().ToUpper();
        return await _db.Articulos.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Activo && a.Referencia.ToUpper() == referenciaNormalizada);
    }

    public static string QuitarPrefijoQr(string texto)
    {
        var t = texto.Trim();
        // The prefix check ignores case, and t[4..] drops exactly "ART:". This is the same text
        // that GenerarCodigoQRAsync encodes.
        if (t.StartsWith("ART:", StringComparison.OrdinalIgnoreCase)) return t[4..];
        return t; // Sin prefijo, se deja como está.
    }

    /// <summary>Regla: stock mínimo &gt; 0 y stock actual lo alcanza. Artículo inactivo no cuenta.</summary>
    public static bool BajoMinimos(decimal stockActual, decimal stockMinimo, bool activo) =>
        activo && stockMinimo > 0 && stockActual <= stockMinimo;

    /// <summary>Artículos activos bajo mínimos, ordenados por referencia.</summary>
    public async Task<List<Articulo>> ObtenerAlertasReposicionAsync()
    {
        // Same rule as BajoMinimos, written inline so it translates to SQL. Change both together.
        // Example: minimum 5 with stock 5 is an alert; minimum 0 never is.
        return await _db.Articulos.AsNoTracking().Include(a => a.Proveedor)
            .Where(a => a.Activo && a.StockMinimo > 0 && a.StockActual <= a.StockMinimo)
            .OrderBy(a => a.Referencia)
            .ToListAsync();
    }

    /// <summary>
    /// Crea el artículo. Si se indica un stock inicial &gt; 0, registra un movimiento de "Entrada".
    /// </summary>
    public async Task<Articulo> CrearAsync(Taller.Domain.Articulo articulo, int? usuarioId = null)
    {
        _db.Articulos.Add(articulo);
        // The first save generates articulo.Id, which the stock movement needs. That is why there
        // are two saves.
        await _db.SaveChangesAsync();

        // An initial stock of zero or less creates no movement.
        if (articulo.StockActual > 0)
        {
            // Previous stock 0 and resulting stock equal to the quantity, because the article has
            // just been created.
            _db.MovimientosStock.Add(_movRepo.Crear(articulo.Id, articulo.AlmacenId, TipoMovimiento.InventarioInicial,
                articulo.StockActual, 0m, articulo.StockActual, "Alta de artículo", null, usuarioId));
            await _db.SaveChangesAsync();
        }
        return articulo;
    }

    /// <summary>Edita los datos del artículo (no el stock). El stock se toca sólo con <see cref="AjustarStockAsync"/>. Control de concurrencia optimista.</summary>
    public async Task ActualizarAsync(Taller.Domain.Articulo articulo, int? versionOriginal = null)
    {
        _db.Articulos.Update(articulo);
        // StockActual is excluded from the UPDATE, so a form edit cannot overwrite stock changed
        // by movements in the meantime.
        _db.Entry(articulo).Property(a => a.StockActual).IsModified = false;
        // Para que EF arroje excepción si el campo Version en BD es distinto al de la lectura original
        if (versionOriginal != null)
        {
            // Without versionOriginal, the original value is the one carried by the entity passed
            // in.
            _db.Entry(articulo).Property(a => a.Version).OriginalValue = versionOriginal.Value;
        }
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Elimina el artículo si nunca ha movido stock. Si tiene movimientos, líneas de
    /// factura u OT, lo marca Inactivo en vez de borrarlo (no pierde el histórico contable).
    /// Devuelve true si se eliminó físicamente.
    /// </summary>
    public async Task<bool> EliminarAsync(int id)
    {
        var articulo = await _db.Articulos.FindAsync(id);
        if (articulo is null) return false;

        // Evaluated in order; the later queries are skipped as soon as one finds a use.
        bool enUso = await _db.MovimientosStock.AnyAsync(m => m.ArticuloId == id)
                  || await _db.LineasFactura.AnyAsync(l => l.ArticuloId == id)
                  || await _db.LineasOT.AnyAsync(l => l.ArticuloId == id);

        if (enUso)
        {
            articulo.Activo = false;
            await _db.SaveChangesAsync();
            // Deactivating returns false, the same as not found. The return value only signals a
            // physical delete.
            return false;
        }

        // Tolerar el caso en que otro proceso haya movido stock del artículo
        // entre la comprobación y el borrado (TOCTOU).
        try
        {
            _db.Articulos.Remove(articulo);
            await _db.SaveChangesAsync();
            return true;
        }
        catch (DbUpdateException)
        {
            // Una clave protegida (línea de OT, factura o pedido) impide el borrado: que decida el usuario.
            _db.ChangeTracker.Clear();
            throw new CascadaProtegidaException(
                "El artículo ya se usa en otros documentos y no se puede borrar. Marca el artículo como inactivo.");
        }
    }

    /// <summary>¿Aparece el artículo en alguna línea de orden de trabajo?</summary>
    public Task<bool> EstaUsadoEnOrdenesAsync(int articuloId) =>
        _db.LineasOT.AnyAsync(l => l.ArticuloId == articuloId);

    /// <summary>Lo marca inactivo: deja de listarse y venderse, y los documentos lo conservan.</summary>
    public async Task DesactivarAsync(int articuloId)
    {
        var articulo = await _db.Articulos.FindAsync(articuloId);
        if (articulo is null) return;
        articulo.Activo = false;
        await _db.SaveChangesAsync();
    }

    /// <summary>Reemplaza las aplicaciones (marca/modelo) del artículo.</summary>
    public async Task ReemplazarAplicacionesAsync(int articuloId, IEnumerable<(string Marca, string? Modelo)> aplicaciones)
    {
        // Old rows are removed and new ones added in a single SaveChanges. Blank brands are
        // skipped and a blank model is stored as null. Duplicate pairs are not merged.
        var existentes = await _db.AplicacionesArticulo.Where(a => a.ArticuloId == articuloId).ToListAsync();
        _db.AplicacionesArticulo.RemoveRange(existentes);
        foreach (var (marca, modelo) in aplicaciones)
        {
            if (string.IsNullOrWhiteSpace(marca)) continue;
            _db.AplicacionesArticulo.Add(new AplicacionArticulo
            {
                ArticuloId = articuloId,
                Marca = marca.Trim(),
                Modelo = string.IsNullOrWhiteSpace(modelo) ? null : modelo.Trim()
            });
        }
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Ajuste manual de stock. Devuelve null si el artículo no existe.
    /// </summary>
    public async Task<decimal?> AjustarStockAsync(int articuloId, decimal cantidad, string motivo, int? usuarioId = null)
    {
        // Checked first so that a missing article yields null. Zero counts as AjustePositivo.
        if (!await _db.Articulos.AnyAsync(a => a.Id == articuloId)) return null;
        return await _movRepo.AplicarCambioStockAsync(articuloId, cantidad,
            cantidad >= 0 ? TipoMovimiento.AjustePositivo : TipoMovimiento.AjusteNegativo, "Ajuste manual", motivo, usuarioId);
    }

    /// <summary>
    /// Genera un código QR en formato PNG y lo guarda
    /// en la carpeta de códigos QR de stock. Devuelve la ruta absoluta del fichero generado.
    /// </summary>
    public async Task<string> GenerarCodigoQRAsync(int articuloId)
    {
        var articulo = await _db.Articulos.FindAsync(articuloId);
        if (articulo is null) throw new InvalidOperationException("Artículo no encontrado.");

        using var generador = new QRCodeGenerator();
        // The text "ART:" + Referencia is what ObtenerPorReferenciaAsync accepts after stripping
        // the prefix.
        var qrData = generador.CreateQrCode($"ART:{articulo.Referencia}", QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(qrData).GetGraphic(pixelsPerModule: 10);

        // Eliminar caracteres inválidos en referencias para nombres de archivo relativos seguros
        var refSegura = string.Concat(articulo.Referencia.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var rutaQr = System.IO.Path.Combine(TallerDbContext.StockQRFolder(), $"{refSegura}.png");
        await EscrituraAtomica.EscribirBytesAsync(rutaQr, png);

        // Only set after the file write succeeds; if the write throws, CodigoQR stays unchanged.
        articulo.CodigoQR = $"ART:{articulo.Referencia}";
        await _db.SaveChangesAsync();
        return rutaQr;
    }
}
