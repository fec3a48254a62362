using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

/// <summary>
/// Lado servidor del módulo "App para técnicos" (v1.9.0).
///
/// Es el modo INVERSO al de <see cref="ClienteTallerService"/>: ahí la oficina
/// hace de cliente de la PC del cliente; acá la oficina publica lo mínimo en una
/// tabla cloud que la app Android (Blazor) lee y actualiza.
///
/// Flujo:
///  • <see cref="SincronizarCatalogoAsync"/>: sube (PUT) un JSON con los artículos
///    activos del taller (referencia, descripción, precio, stock, código QR),
///    primero los que tienen stock, hasta 1500 ítems.
///  • <see cref="SincronizarFotosOrdenesAsync"/>: baja (GET) los ids de fotos ya
///    espejadas y le sube (POST) miniaturas JPEG 480px de las órdenes
///    vigentes (Pendiente/EnCurso/Finalizado) que todavía no están.
/// </summary>
public partial class AppSyncService
{
    #region Catálogo de artículos → nube

    /// <summary>
    /// Sube el catálogo de artículos activos (primero los que tienen stock,
    /// hasta 1500) a <c>/app-sync/{clave}/catalogo</c> mediante PUT.
    /// Lanza excepción si hay error de red o de servidor.
    /// </summary>
    public async Task SincronizarCatalogoAsync(TallerDbContext db, string clave)
    {
        // Ordering by the boolean puts items in stock first, and Take runs after that ordering, so
        // the 1500 cap drops out-of-stock items before any in-stock one. Within each group the
        // items go alphabetically by description.
        var items = await db.Articulos.AsNoTracking()
            .Where(a => a.Activo)
            .OrderByDescending(a => a.StockActual > 0).ThenBy(a => a.Descripcion).Take(1500)
            .Select(a => new { referencia = a.Referencia, descripcion = a.Descripcion,
                precio = a.PrecioVenta, stock = a.StockActual, codigoQR = "ART:" + a.Referencia })
            .ToListAsync();

        var json = JsonSerializer.Serialize(items);
        var url = $"{_urlBase}/app-sync/{clave}/catalogo";
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        await SyncHttpAsync(HttpMethod.Put, url, content);
    }

    #endregion

    #region Fotos de órdenes vigentes → nube

    /// <summary>
    /// Sube miniaturas de fotos de órdenes vigentes que la nube todavía NO tiene:
    /// GET de los ids ya espejados → seleccionar de lo local lo que falte
    /// hasta 15 → POST de los ids vigentes y del lote en Base64 JPEG 480px.
    /// </summary>
    public async Task SincronizarFotosOrdenesAsync(TallerDbContext db, string clave)
    {
        List<EstadoOT> estadosActivos = new() { EstadoOT.Pendiente, EstadoOT.EnCurso, EstadoOT.Finalizado }; // lista: un array se traduce a ReadOnlySpan y EF no lo entiende

        // 1) Traer lo local (orden vigente): proyección Id/OrdenTrabajoId/RutaArchivo
        var locales = await db.ImagenesOT.AsNoTracking()
            .Join(db.OrdenesTrabajo.AsNoTracking(), img => img.OrdenTrabajoId, ot => ot.Id, (img, ot) => new { img, ot })
            .Where(h => estadosActivos.Contains(h.ot.Estado))
            .Select(h => new { h.img.Id, h.img.OrdenTrabajoId, h.img.RutaArchivo })
            .ToListAsync();

        // 2) Pedir a la nube los que ya tiene
        var respuesta = await SyncHttpAsync(HttpMethod.Get, $"{_urlBase}/app-sync/{clave}/ordenes-fotos", null);
        // Declared outside the try so the set is still available after the response has been
        // disposed.
        HashSet<int> enNube;
        try
        {
            // If the GET fails, the method returns without posting anything. The finally block
            // still disposes the response.
            if (!respuesta.IsSuccessStatusCode) return;
            var txt = await respuesta.Content.ReadAsStringAsync();
            // A JSON body of "null" gives an empty list, so every local photo is then treated as
            // missing.
            var idsNube = JsonSerializer.Deserialize<List<int>>(txt) ?? new List<int>();
            enNube = new HashSet<int>(idsNube);
        }
        finally { respuesta.Dispose(); }

        // 3) Calcular qué falta y preparar el lote (tope 15)
        var idsVigentes = locales.Select(i => i.Id).ToList();
        var lote = new List<object>();
        foreach (var loc in locales)
        {
            // Photos already in the cloud are skipped before the cap is checked, so they never use
            // up any of the 15 places.
            if (enNube.Contains(loc.Id)) continue;
            // Only photos that were actually added count toward 15. A photo whose thumbnail comes
            // back null is skipped and does not use a place.
            if (lote.Count >= 15) break;
            var bytes = MiniaturaJpeg(CarpetaDatos.AAbsoluta(loc.RutaArchivo), 480);
            if (bytes is not null)
                lote.Add(new { ordenTrabajoId = loc.OrdenTrabajoId, imagenId = loc.Id, fotoBase64 = Convert.ToBase64String(bytes) });
        }

        // idsVigentes carries every current local image id, not only the ids in this batch.
        var payload = new { idsVigentes, fotos = lote };
        var json = JsonSerializer.Serialize(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        await SyncHttpAsync(HttpMethod.Post, $"{_urlBase}/app-sync/{clave}/ordenes-fotos", content);
    }
    #endregion
}
