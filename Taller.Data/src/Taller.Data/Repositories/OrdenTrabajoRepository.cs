using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Taller.Domain;
using System.ComponentModel;
using System.Reflection;

namespace Taller.Data;

/// <summary>
/// Repositorio de órdenes de trabajo. Además de las operaciones básicas, es quien decide
/// cuándo una línea (materiales o mano de obra) descuenta o devuelve stock.
/// </summary>
public class OrdenTrabajoRepository
{
    private readonly TallerDbContext _db;
    private readonly MovimientoStockRepository _movRepo;

    public const int LimiteLista = 300;

    public OrdenTrabajoRepository(TallerDbContext db, MovimientoStockRepository movRepo)
    {
        _db = db;
        _movRepo = movRepo;
    }

    /// <summary>
    /// Tracked variant: used where the order may be modified and by the PDF generators.
    /// </summary>
    private IQueryable<OrdenTrabajo> ConIncludes()
        => _db.OrdenesTrabajo
           .Include(o => o.Vehiculo).ThenInclude(v => v!.Cliente)
           .Include(o => o.Operarios).ThenInclude(oto => oto.Operario)
           .Include(o => o.HistorialEstados)
           .Include(o => o.Imagenes)
           .Include(o => o.Lineas).ThenInclude(l => l.Articulo);

    /// <summary>Variante <c>AsNoTracking</c> de <see cref="ConIncludes"/> para las vistas de LISTA
    /// (sin edición de entidades): evita el track de miles de entidades en listas grandes. No usar
    /// donde se modifican las órdenes devueltas.</summary>
    private IQueryable<OrdenTrabajo> ConIncludesNoTracking()
        => _db.OrdenesTrabajo.AsNoTracking()
           .Include(o => o.Vehiculo).ThenInclude(v => v!.Cliente)
           .Include(o => o.Operarios).ThenInclude(oto => oto.Operario)
           .Include(o => o.HistorialEstados)
           .Include(o => o.Imagenes)
           .Include(o => o.Lineas).ThenInclude(l => l.Articulo);

    public Task<List<OrdenTrabajo>> BuscarAsync(string? texto, EstadoOT? filtroEstado,
                                                int? soloOperarioId = null, int limite = LimiteLista)
    {
        // Read-only list: the returned orders are not tracked and must not be edited and saved.
        var q = ConIncludesNoTracking();

        if (!string.IsNullOrWhiteSpace(texto))
        {
            // Búsqueda por subcadena con los comodines del texto escapados ('\' como carácter de escape).
            var patron = BusquedaLike.Contiene(texto);
            q = q.Where(o => EF.Functions.Like(o.Descripcion, patron, BusquedaLike.Escape)
                          || (o.Vehiculo != null && EF.Functions.Like(o.Vehiculo.Matricula, patron, BusquedaLike.Escape))
                          || (o.Vehiculo != null && o.Vehiculo.Cliente != null
                              && EF.Functions.Like(o.Vehiculo.Cliente.Nombre, patron, BusquedaLike.Escape)));
        }
        if (filtroEstado.HasValue)
            q = q.Where(o => o.Estado == filtroEstado);
        // "Mis tareas" (portal Operario): solo las OT donde figura ese operario (por su Id
        // de Operario, no por usuario).
        if (soloOperarioId.HasValue)
        {
            var opId = soloOperarioId.Value;
            // The value is copied to a local so the query captures an int, not the nullable
            // parameter.
            q = q.Where(o => o.Operarios.Any(op => op.OperarioId == opId));
        }

        // La lista se carga ACOTADA a los más recientes y SIN tracking (solo es lectura).
        // `ObtenerAsync` sigue rastreando la orden concreta al entrar al detalle.
        return q.OrderByDescending(o => o.FechaCreacion).Take(limite).ToListAsync();
    }

    public async Task<OrdenTrabajo?> ObtenerAsync(int id)
        => await ConIncludes().FirstOrDefaultAsync(o => o.Id == id);

    public async Task<OrdenTrabajo> CrearAsync(OrdenTrabajo orden, string usuario)
    {
        LicenciaGate.ExigirPuedeCrear();
        // Creation leaves the first history entry with the initial state.
        orden.HistorialEstados.Add(new CambioEstadoOT
        {
            Estado = orden.Estado,
            Fecha = DateTime.Now,
            Usuario = usuario
        });
        _db.OrdenesTrabajo.Add(orden);
        await _db.SaveChangesAsync();
        return orden;
    }

    /// <summary>
    /// Crea la OT como <see cref="CrearAsync"/>, dentro de la transacción que ya abrió el llamador
    /// (pasar un presupuesto a OT), y descuenta del stock cada línea de material ligada a un
    /// artículo como lo hace <see cref="AgregarLineaAsync"/>.
    /// </summary>
    public async Task<OrdenTrabajo> CrearConTransaccionAsync(OrdenTrabajo orden, string usuario)
    {
        // CrearAsync saves first so the order has its Id before the stock references "OT #id" are
        // built.
        await CrearAsync(orden, usuario);
        // Lines that are not material, or have no article, are skipped inside
        // DescontarMaterialAsync.
        foreach (var linea in orden.Lineas) await DescontarMaterialAsync(orden.Id, linea, null);
        return orden;
    }

    /// <summary>
    /// Guarda los cambios de una orden (datos, km de entrada, etc.). Si se pasa
    /// <paramref name="versionOriginal"/> (la <see cref="OrdenTrabajo.Version"/> que había al
    /// abrir la ficha), el guardado es SEGURO ante ediciones concurrentes: si otro puesto
    /// modificó la orden entre medias, se lanza <see cref="DbUpdateConcurrencyException"/> y la
    /// ficha lo comunica. Sin él, comportamiento de siempre (last-write-wins), para las rutas
    /// que no editan datos concurrentemente.
    /// </summary>
    public async Task ActualizarAsync(OrdenTrabajo orden, int? versionOriginal = null)
    {
        // Update() tracks the order and the entities reachable from it as modified, so every
        // column is written, not only the changed ones.
        _db.OrdenesTrabajo.Update(orden);
        if (versionOriginal.HasValue)
            _db.Entry(orden).Property(o => o.Version).OriginalValue = versionOriginal.Value;
        await _db.SaveChangesAsync();
    }

    /// <summary>Cambia el estado de una OT y registra la transición en el historial.</summary>
    /// <param name="requiereAprobacionAlFinalizar">Solo aplica al pasar a Finalizado: si es true,
    ///     marca la OT como "Pendiente" de aprobación hasta que su encargado la acepte (visto bueno
    ///     a la mano de obra).</param>
    public async Task<bool> CambiarEstadoAsync(int ordenTrabajoId, EstadoOT nuevoEstado,
                                               string usuario, bool requiereAprobacionAlFinalizar = false)
    {
        var orden = await _db.OrdenesTrabajo.FindAsync(ordenTrabajoId);
        if (orden == null) return false;
        // Asking for the current state succeeds without adding a history entry.
        if (orden.Estado == nuevoEstado) return true;

        // Solo se pasa a Facturado si la OT tiene una factura no anulada, y una OT facturada no
        // puede abandonar Facturado salvo hacia Entregado. El camino legítimo para reabrirla es
        // anular/eliminar la FACTURA.
        if (nuevoEstado == EstadoOT.Facturado)
        {
            if (!await EstaFacturadaAsync(ordenTrabajoId)) return false;
        }
        if (orden.Estado == EstadoOT.Facturado
            && nuevoEstado != EstadoOT.Entregado && nuevoEstado != EstadoOT.Facturado)
        {
            // Leaving Facturado is refused only while a non-annulled invoice exists. If every
            // invoice is annulled, any transition is allowed.
            if (await EstaFacturadaAsync(ordenTrabajoId)) return false;
        }

        orden.Estado = nuevoEstado;
        // The flag is only set here; it is cleared only by AceptarOrdenAsync.
        if (nuevoEstado == EstadoOT.Finalizado && requiereAprobacionAlFinalizar)
            orden.PendienteAprobacion = true;

        _db.CambiosEstadoOT.Add(new CambioEstadoOT
        {
            OrdenTrabajoId = ordenTrabajoId,
            Estado = nuevoEstado,
            Fecha = DateTime.Now,
            Usuario = usuario
        });
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Da el visto bueno a una OT pendiente de aprobación: quita la marca, guarda quién y cuándo
    /// la aprobó y deja constancia en el historial (sin cambiar el estado).
    /// </summary>
    public async Task<bool> AceptarOrdenAsync(int ordenTrabajoId, string usuario)
    {
        var orden = await _db.OrdenesTrabajo.FindAsync(ordenTrabajoId);
        if (orden == null) return false;
        // No check is made that the order was pending. Accepting again overwrites the approver and
        // the date.
        orden.PendienteAprobacion = false;
        orden.AprobadaPor = usuario;
        orden.FechaAprobacion = DateTime.Now;

        // The state is unchanged; the suffix on Usuario is what marks this entry as a visto bueno.
        _db.CambiosEstadoOT.Add(new CambioEstadoOT
        {
            OrdenTrabajoId = ordenTrabajoId,
            Estado = orden.Estado,
            Fecha = DateTime.Now,
            Usuario = usuario + " (visto bueno del trabajo)"
        });
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Marca una orden como "esperando pieza" con una nota opcional (p.ej. qué pieza falta).
    /// NO cambia el estado de la OT (no se registra en el historial de estados: es un aviso
    /// suelto), solo activa la bandera visible en la pizarra y el centro de aviso.
    /// </summary>
    public async Task<bool> MarcarEsperandoPiezaAsync(int ordenTrabajoId, string? nota)
    {
        var orden = await _db.OrdenesTrabajo.FindAsync(ordenTrabajoId);
        if (orden == null) return false;
        // Marking an order that is already waiting resets DesdeEsperaPieza to now and replaces the
        // note.
        orden.EsperandoPieza = true;
        var n = nota?.Trim();
        // A blank or whitespace-only note is stored as null. Example: a 250-character note keeps
        // its first 200 characters.
        orden.NotaEsperaPieza = string.IsNullOrEmpty(n) ? null
            : n.Length > 200 ? n[..200] : n; // acorde al [MaxLength(200)] de la entidad
        orden.DesdeEsperaPieza = DateTime.Now;
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Quita la marca "esperando pieza" (se ha entregado lo pedido o se retoma el trabajo) y
    /// limpia la nota y el momento del aviso. Tampoco cambia el estado de la OT: la orden sigue
    /// donde estaba (típicamente "En reparación").
    /// </summary>
    public async Task<bool> QuitarEsperandoPiezaAsync(int ordenTrabajoId)
    {
        var orden = await _db.OrdenesTrabajo.FindAsync(ordenTrabajoId);
        if (orden == null) return false;
        orden.EsperandoPieza = false;
        orden.NotaEsperaPieza = null;
        orden.DesdeEsperaPieza = null;
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>Habilita (la primera vez) y devuelve el token del portal público de estado
    /// del cliente (FASE 25). Idempotente: si ya tiene token, lo conserva — así el enlace que
    /// se pasó al cliente no se invalida por reimprimir la ficha.</summary>
    public async Task<string> ObtenerOAsignarTokenSeguimientoAsync(int ordenTrabajoId)
    {
        var orden = await _db.OrdenesTrabajo.FindAsync(ordenTrabajoId)
                    ?? throw new InvalidOperationException("Orden de trabajo no encontrada.");
        // A whitespace-only token counts as absent and is replaced.
        if (!string.IsNullOrWhiteSpace(orden.TokenSeguimiento)) return orden.TokenSeguimiento!;
        orden.TokenSeguimiento = Guid.NewGuid().ToString("N"); // 32 hex, sin guiones
        await _db.SaveChangesAsync();
        return orden.TokenSeguimiento!;
    }

    public async Task AsignarOperariosAsync(int ordenTrabajoId, IEnumerable<(int OperarioId, decimal HorasEstimadas)> operarios)
    {
        // Se sustituyen las asignaciones actuales de la orden por las recibidas.
        List<OrdenTrabajoOperario> actuales = await _db.OrdenesTrabajoOperarios
            .Where(oto => oto.OrdenTrabajoId == ordenTrabajoId).ToListAsync();
        // Removal and insertion go in the same save. An empty sequence leaves the order with no
        // assigned workers.
        _db.OrdenesTrabajoOperarios.RemoveRange(actuales);

        // Defensa: si llega el mismo operario dos veces se fusiona en vez de romper el save por
        // clave primaria duplicada.
        foreach ((int operarioId, decimal horas) in operarios
                     .GroupBy(o => o.OperarioId)
                     .Select(g => g.First()))
        {
            _db.OrdenesTrabajoOperarios.Add(new OrdenTrabajoOperario
            {
                OrdenTrabajoId = ordenTrabajoId,
                OperarioId = operarioId,
                HorasEstimadas = horas
            });
        }
        await _db.SaveChangesAsync();
    }

    public async Task<ImagenOT> AgregarImagenAsync(int ordenTrabajoId, string rutaOrigen)
    {
        var carpeta = TallerDbContext.ImagenesOTFolder(ordenTrabajoId);
        // The GUID name avoids collisions between uploads. If the source has no extension, the
        // copy has none either.
        var nombre = $"{Guid.NewGuid()}{Path.GetExtension(rutaOrigen)}";
        var rutaDestino = Path.Combine(carpeta, nombre);
        // Copia atómica: un corte a mitad de copia no deja un archivo truncado.
        EscrituraAtomica.Generar(rutaDestino, temporal => File.Copy(rutaOrigen, temporal, overwrite: true));

        var imagen = new ImagenOT
        {
            OrdenTrabajoId = ordenTrabajoId,
            RutaArchivo = CarpetaDatos.ARelativa(rutaDestino),
            FechaSubida = DateTime.Now
        };
        _db.ImagenesOT.Add(imagen);
        await _db.SaveChangesAsync();
        return imagen;
    }

    /// <summary>
    /// FASE 42: adjunta una imagen a la OT a partir de los bytes ya en memoria (p.ej. cuando
    /// solo se dispone de un stream). Guarda la foto en la carpeta de imágenes de la OT igual
    /// que ``AgregarImagenAsync``.
    /// </summary>
    public async Task<ImagenOT> AgregarImagenBytesAsync(int ordenTrabajoId, byte[] datos, string extension)
    {
        var carpeta = TallerDbContext.ImagenesOTFolder(ordenTrabajoId);

        // The extension must include its leading dot; "png" without it becomes ".jpg".
        if (string.IsNullOrWhiteSpace(extension) || !extension.StartsWith('.'))
            extension = ".jpg";

        var rutaDestino = Path.Combine(carpeta, $"{Guid.NewGuid()}{extension}");
        await EscrituraAtomica.EscribirBytesAsync(rutaDestino, datos); // atómica (.part + Move)

        var imagen = new ImagenOT
        {
            OrdenTrabajoId = ordenTrabajoId,
            RutaArchivo = CarpetaDatos.ARelativa(rutaDestino),
            FechaSubida = DateTime.Now
        };
        _db.ImagenesOT.Add(imagen);
        await _db.SaveChangesAsync();
        return imagen;
    }

    /// <summary>
    /// Guarda la firma de entrega del cliente (PNG ya renderizado por la UI de la firma)
    /// en ``firma_&lt;guid&gt;.png`` dentro de la carpeta de imágenes de la OT y enlaza la ruta
    /// a la OT, junto con el nombre del firmante.
    /// </summary>
    public async Task GuardarFirmaEntregaAsync(int ordenTrabajoId, byte[] png, string? nombreFirmante)
    {
        var orden = await _db.OrdenesTrabajo.FindAsync(ordenTrabajoId);
        // A missing order returns before any file is written.
        if (orden == null) return;

        var carpeta = TallerDbContext.ImagenesOTFolder(ordenTrabajoId);
        var ruta = Path.Combine(carpeta, $"firma_{Guid.NewGuid():N}.png");
        await EscrituraAtomica.EscribirBytesAsync(ruta, png);

        orden.FirmaEntregaRuta = ruta;
        orden.FechaFirmaEntrega = DateTime.Now;
        orden.NombreFirmante = string.IsNullOrWhiteSpace(nombreFirmante) ? null : nombreFirmante.Trim();
        await _db.SaveChangesAsync();
    }

    public async Task EliminarImagenAsync(int imagenId)
    {
        var imagen = await _db.ImagenesOT.FindAsync(imagenId);
        if (imagen == null) return;

        var rutaCompleta = CarpetaDatos.AAbsoluta(imagen.RutaArchivo);
        // The file is removed only if it exists. The record is deleted either way.
        if (File.Exists(rutaCompleta)) File.Delete(rutaCompleta);

        _db.ImagenesOT.Remove(imagen);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Añade una línea a la OT. Si la línea de material está ligada a un artículo,
    /// descuenta automáticamente la cantidad usada del inventario —
    /// así al "ejecutar" una orden el stock se descuenta solo, sin pasos manuales.
    /// Las líneas de tipo ManoDeObra nunca tocan el stock.
    /// </summary>
    public async Task<bool> AgregarLineaAsync(int ordenTrabajoId, LineaOT linea, int? usuarioId = null)
    {
        // Una OT facturada está cerrada: no se le pueden añadir líneas.
        if (await EstaFacturadaAsync(ordenTrabajoId)) return false;

        linea.OrdenTrabajoId = ordenTrabajoId;
        // A null discount counts as 0 %. Example: 2 × 15.50 × (1 − 10/100) = 27.90 before
        // rounding.
        linea.Subtotal = Impuestos.Redondear(linea.Cantidad * linea.PrecioUnitario * (1 - ((linea.DescuentoPorcentaje ?? 0m) / 100m)));

        // Coste vigente del material en el momento de ligar la línea: si la línea no trae un
        // coste explícito, se copia el precio de coste del artículo (solo si es > 0).
        if (linea.PrecioCosteMomento == null && linea.ArticuloId is int artId)
        {
            var costeArticulo = await _db.Articulos.Where(a => a.Id == artId).Select(a => a.PrecioCoste).FirstOrDefaultAsync();
            if (costeArticulo is > 0) linea.PrecioCosteMomento = costeArticulo;
        }

        // Siguiente número de orden: el máximo actual (0 si la OT aún no tiene líneas) + 1.
        int maxOrden = await _db.LineasOT.Where(l => l.OrdenTrabajoId == ordenTrabajoId)
                                         .MaxAsync(l => (int?)l.Orden) ?? 0;
        linea.Orden = maxOrden + 1;

        _db.LineasOT.Add(linea);
        await _db.SaveChangesAsync();

        // Runs after the line is saved, so the line already exists when the stock movement is
        // written.
        await DescontarMaterialAsync(ordenTrabajoId, linea, usuarioId);
        return true;
    }

    /// <summary>Una línea de material ligada a un artículo saca del stock lo que usa la OT.</summary>
    private async Task DescontarMaterialAsync(int ordenTrabajoId, LineaOT linea, int? usuarioId)
    {
        // Labour lines and material lines without an article never change stock.
        if (linea.Tipo == TipoLineaOT.Material && linea.ArticuloId is int idArticulo)
        {
            // Pasar siempre por el repositorio de stock: así, si alguna vez el stock
            // pasa a estar derivado de los movimientos, aquí no hay que tocar nada.
            await _movRepo.AplicarCambioStockAsync(idArticulo, -linea.Cantidad,
                TipoMovimiento.SalidaOT, $"OT #{ordenTrabajoId}", usuarioId: usuarioId);

            // Si el material lleva gestión por unidad (núm. serie/chasis), se marcan como
            // consumidas tantas series como unidades consume este uso.
            await _movRepo.MarcarSeriesConsumidasAsync(idArticulo, linea.Cantidad, ordenTrabajoId: ordenTrabajoId);
        }
    }

    /// <summary>¿La OT tiene alguna factura no anulada ligada? Una OT cuya factura está anulada no cuenta.</summary>
    private async Task<bool> EstaFacturadaAsync(int ordenTrabajoId)
        => await _db.FacturasOrdenesTrabajo.AnyAsync(fot =>
            fot.OrdenTrabajoId == ordenTrabajoId && fot.Factura != null && fot.Factura.Estado != EstadoFactura.Anulada);

    /// <summary>
    /// Quita las líneas de mano de obra que el sistema genera sola desde las horas imputadas
    /// ("Mano de obra — X.XX h · N ops"). Pone la OT en limpio para que se recalcule la
    /// mano de obra cruzando los registros de tiempo con los precios del operario.
    /// </summary>
    public async Task<bool> EliminarLineasManoObraAutoAsync(int ordenTrabajoId)
    {
        // Una OT con factura asociada queda cerrada: se respeta el bloqueo en el borrado de líneas.
        if (await EstaFacturadaAsync(ordenTrabajoId)) return false;

        // The prefix must match exactly, including the em dash and trailing space. Labour lines
        // with any other description are kept.
        List<LineaOT> aEliminar = await _db.LineasOT
            .Where(l => l.OrdenTrabajoId == ordenTrabajoId
                        && l.Tipo == TipoLineaOT.ManoDeObra
                        && l.Descripcion.StartsWith("Mano de obra — "))
            .ToListAsync();
        if (aEliminar.Count > 0)
        {
            _db.LineasOT.RemoveRange(aEliminar);
            await _db.SaveChangesAsync();
        }
        // Returns true even when there was nothing to delete; false only means the order is
        // invoiced.
        return true;
    }

    /// <summary>
    /// Borra una línea y, si era de material, devuelve al inventario la cantidad
    /// que la OT había descontado (no tiene sentido conservar stock de una línea eliminada).
    /// </summary>
    public async Task<bool> EliminarLineaAsync(int lineaId, int? usuarioId = null)
    {
        var linea = await _db.LineasOT.FindAsync(lineaId);
        if (linea is null) return false;

        // Una OT con factura asociada queda cerrada frente a ediciones y al borrado de líneas.
        if (await EstaFacturadaAsync(linea.OrdenTrabajoId)) return false;

        // Only material lines tied to an article give stock back. If the article no longer exists,
        // the line is still deleted.
        if (linea.Tipo == TipoLineaOT.Material && linea.ArticuloId is int idArticulo)
        {
            var articulo = await _db.Articulos.FindAsync(idArticulo);
            if (articulo != null)
            {
                // Devolver SOLO lo que esta OT haya descontado de verdad y aún no repuesto
                // (salidas "OT #id" menos devoluciones), para no sumar stock de más si parte
                // ya se había devuelto antes.
                decimal neto = await NetoDescontadoOtAsync(articulo.Id, linea.OrdenTrabajoId);
                // Never returns more than the line's quantity or more than the order still has
                // out. Example: a line of 4 whose order already had 2 returned (net 2) puts back
                // only 2.
                decimal devolver = Math.Min(linea.Cantidad, neto);
                if (devolver > 0)
                {
                    decimal anterior = articulo.StockActual;
                    articulo.StockActual += devolver;  // directo + traza en una pasada (mismo patrón que EliminarAsync)
                    _db.MovimientosStock.Add(_movRepo.Crear(articulo.Id, articulo.AlmacenId,
                        TipoMovimiento.DevolucionOT, devolver, anterior, articulo.StockActual,
                        $"OT #{linea.OrdenTrabajoId} (devolución)", usuarioId: usuarioId));
                    // Exactly as many serial numbers are reverted as units are returned.
                    await _movRepo.RevertirSeriesConsumidasOtAsync(articulo.Id, devolver, linea.OrdenTrabajoId);
                }
            }
        }

        _db.LineasOT.Remove(linea);
        // One save covers the line removal, the stock change and the movement.
        await _movRepo.GuardarReaplicandoStockAsync();
        return true;
    }

    /// <summary>
    /// Cantidad neta de un artículo que esta OT ha descontado del stock y aún no ha repuesto.
    /// Suma los `Salida` de referencia "OT #ID" y resta las "Entrada" de referencia
    /// "OT #ID (devolución)" o "OT #ID (borrada)". Tope natural para devolver al inventario al
    /// borrar la línea o la OT entera.
    /// </summary>
    private async Task<decimal> NetoDescontadoOtAsync(int articuloId, int otId)
    {
        // These strings must match exactly the references written by DescontarMaterialAsync,
        // EliminarLineaAsync and EliminarAsync. Changing one format without the others breaks the
        // net calculation.
        string refSalida = $"OT #{otId}";
        string refDevolucion = $"OT #{otId} (devolución)";
        string refBorrada = $"OT #{otId} (borrada)";
        var movs = await _db.MovimientosStock.AsNoTracking()
            .Where(m => m.ArticuloId == articuloId
                && (m.Referencia == refSalida
                    || m.Referencia == refDevolucion
                    || m.Referencia == refBorrada))
            .Select(m => new { m.Tipo, m.Cantidad })
            .ToListAsync();
        // "(borrada)" movements are created with type DevolucionOT, so they count as returned here
        // even though only the reference differs. Lines with any other type that match a reference
        // are ignored.
        decimal consumido = movs.Where(m => m.Tipo == TipoMovimiento.SalidaOT).Sum(m => m.Cantidad);
        decimal devuelto = movs.Where(m => m.Tipo == TipoMovimiento.DevolucionOT).Sum(m => m.Cantidad);
        // Clamped at zero so an excess of returns never produces a negative amount to give back.
        return Math.Max(0m, consumido - devuelto);
    }

    /// <summary>
    /// Borra una orden de trabajo completa. Su configuración (operarios y horas
    /// imputadas) se borra sola por cascada; lo que no quedaría coherente se
    /// limpia aquí antes: el stock consumido por las líneas vuelve al inventario. <br/>
    /// <b>Bloqueado:</b> la orden no puede estar ligada a ninguna factura, ni siquiera
    /// anulada (son el rastro legal del trabajo).
    /// </summary>
    public async Task EliminarAsync(int id)
    {
        var orden = await _db.OrdenesTrabajo.Include(o => o.Lineas).FirstOrDefaultAsync(o => o.Id == id);
        if (orden is null) return;

        // Stricter than EstaFacturadaAsync: here even an annulled invoice blocks the deletion.
        bool tieneFacturas = await _db.FacturasOrdenesTrabajo.AnyAsync(fot => fot.OrdenTrabajoId == id);
        if (tieneFacturas)
            throw new InvalidOperationException(
                "No se puede borrar la orden porque tiene facturas asociadas (aunque estén anuladas, " +
                "son el rastro legal del trabajo). Solo desaparecería borrando esas facturas.");

        // Acumulado por artículo: varias líneas del mismo material no deben superar lo
        // gastado realmente (p. ej. tras una devolución previa de stock).
        var devueltoPorArticulo = new Dictionary<int, decimal>();

        foreach (LineaOT linea in orden.Lineas.Where(l => l.Tipo == TipoLineaOT.Material && l.ArticuloId != null))
        {
            // Lines whose article no longer exists are skipped and return nothing.
            Articulo? art = await _db.Articulos.FindAsync((int)linea.ArticuloId!);
            if (art is null) continue;

            // Several lines can share an article, so the amount already returned in this loop is
            // subtracted from the net. Example: net 5, two lines of 3 each. The first returns
            // min(3, 5) = 3; the second sees 5 − 3 = 2 and returns min(3, 2) = 2. The total is 5,
            // never 6.
            decimal neto = await NetoDescontadoOtAsync(art.Id, id)
                - devueltoPorArticulo.GetValueOrDefault(art.Id);
            decimal devolver = Math.Min(linea.Cantidad, Math.Max(0m, neto));
            if (devolver <= 0) continue;

            devueltoPorArticulo[art.Id] = devueltoPorArticulo.GetValueOrDefault(art.Id) + devolver;

            decimal anterior = art.StockActual;
            // The stock and its movement are written in the same save that removes the order.
            art.StockActual += devolver; // directo, sin pasar por AplicarCambioStockAsync: así
            // sale una "Entrada" explícita con referencia informativa y todo queda en
            // la MISMA transacción (sin un SaveChanges intermedio que deje el stock
            // desacoplado si después fallara el borrado de la orden).
            _db.MovimientosStock.Add(_movRepo.Crear(
                art.Id, art.AlmacenId,
                TipoMovimiento.DevolucionOT, devolver,
                anterior, art.StockActual,
                $"OT #{id} (borrada)"));

            await _movRepo.RevertirSeriesConsumidasOtAsync(art.Id, devolver, id);
        }

        // The removal and all the stock returns above are persisted together by the single call
        // below.
        _db.OrdenesTrabajo.Remove(orden);
        await _movRepo.GuardarReaplicandoStockAsync();
    }

    /// <summary>
    /// El "parte de trabajo" del operario: una ficha resumida pensada para imprimirse en el
    /// taller (sin historial de estados) con la descripción, los operarios asignados, el
    /// detalle de las horas imputadas y los materiales y trabajos.
    /// </summary>
    public async Task<string> GenerarParteAsync(int ordenTrabajoId, DatosTaller? taller = null)
    {
        var orden = await ObtenerAsync(ordenTrabajoId)
                    ?? throw new InvalidOperationException("Orden de trabajo no encontrada.");
        var registrosTiempo = await _db.RegistrosTiempo.AsNoTracking()
            .Include(r => r.Operario)
            .Where(r => r.OrdenTrabajoId == ordenTrabajoId)
            .OrderBy(r => r.Fecha)
            .ToListAsync();

        // QuestPDF requires a license type to be set before a document is generated.
        QuestPDF.Settings.License = LicenseType.Community;
        var rutaPdf = Path.Combine(TallerDbContext.DocumentosFolder(),
            $"Parte_{orden.Id}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

        // PDF generation is synchronous work, so it runs on the thread pool to keep the caller
        // free.
        await Task.Run(() => EscrituraAtomica.Generar(rutaPdf, temporalPdf => Document.Create(documento =>
        {
            documento.Page(pagina =>
            {
                pagina.Margin(30);

                pagina.Header().Column(h =>
                {
                    if (taller is not null)
                        h.Item().Text(taller.Nombre).Bold().FontSize(13);
                    h.Item().Text($"Parte de Trabajo — OT #{orden.Id}").Bold().FontSize(16);
                    var vehiculoTexto = $"{orden.Vehiculo?.Matricula} — {orden.Vehiculo?.Marca} {orden.Vehiculo?.Modelo}";
                    if (!string.IsNullOrWhiteSpace(orden.Vehiculo?.Bastidor))
                        vehiculoTexto += $"  |  VIN: {orden.Vehiculo!.Bastidor}";
                    h.Item().Text(vehiculoTexto).FontSize(11);
                    h.Item().Text($"Cliente: {orden.Vehiculo?.Cliente?.Nombre}   |   Fecha: {orden.FechaCreacion:dd/MM/yyyy}").FontSize(11);
                });

                pagina.Content().Column(columna =>
                {
                    columna.Item().PaddingTop(8).Text("Descripción del trabajo:").Bold();
                    columna.Item().Text(orden.Descripcion);

                    // Operarios asignados
                    if (orden.Operarios.Count > 0)
                    {
                        columna.Item().PaddingTop(8).Text("Operarios asignados:").Bold();
                        foreach (var oto in orden.Operarios)
                        {
                            // Real hours are summed per assigned worker. Time records from workers
                            // not assigned appear only in the table below.
                            var horasReales = registrosTiempo
                                .Where(r => r.OperarioId == oto.OperarioId)
                                .Sum(r => r.HorasCalculadas);
                            // Without recorded hours only the estimate is shown. Example: " — 3 h
                            // estimadas / 2.5 h reales".
                            var detalle = horasReales > 0
                                ? $" — {oto.HorasEstimadas:0.##} h estimadas / {horasReales:0.##} h reales"
                                : $" — {oto.HorasEstimadas:0.##} h estimadas";
                            columna.Item().Text($"  • {oto.Operario?.Nombre}{detalle}");
                        }
                    }

                    // Detalle de los tiempos reales registrados (solo las horas).
                    if (registrosTiempo.Count > 0)
                    {
                        columna.Item().PaddingTop(8).Text("Tiempos reales registrados:").Bold();
                        columna.Item().Table(tabla =>
                        {
                            tabla.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(2); // Operario
                                cols.ConstantColumn(75); // Fecha
                                cols.ConstantColumn(55); // Horas
                                cols.RelativeColumn(3); // Descripción
                            });
                            tabla.Header(header =>
                            {
                                header.Cell().Text("Operario").Bold().FontSize(10);
                                header.Cell().Text("Fecha").Bold().FontSize(10);
                                header.Cell().AlignRight().Text("Horas").Bold().FontSize(10);
                                header.Cell().Text("Descripción").Bold().FontSize(10);
                            });
                            foreach (var r in registrosTiempo)
                            {
                                tabla.Cell().Text(r.Operario?.Nombre ?? "—").FontSize(10);
                                tabla.Cell().Text(r.Fecha.ToString("dd/MM/yyyy")).FontSize(10);
                                tabla.Cell().AlignRight().Text($"{r.HorasCalculadas:0.##} h").FontSize(10);
                                tabla.Cell().Text(r.Descripcion ?? string.Empty).FontSize(10);
                            }
                        });
                        // This total includes records from every worker, assigned or not.
                        decimal totalHorasReales = registrosTiempo.Sum(r => r.HorasCalculadas);
                        columna.Item().PaddingTop(2).AlignRight().Text($"Total horas reales: {totalHorasReales:0.##} h").Bold().FontSize(10);
                    }

                    // Lista de materiales y servicios
                    if (orden.Lineas.Count > 0)
                    {
                        columna.Item().PaddingTop(10).Text("Materiales y trabajos:").Bold();
                        columna.Item().Table(tabla =>
                        {
                            tabla.ColumnsDefinition(cols =>
                            {
                                cols.ConstantColumn(85); // Tipo
                                cols.RelativeColumn(1);  // Descripción
                                cols.ConstantColumn(55); // Cantidad
                                cols.ConstantColumn(75); // Precio
                                cols.ConstantColumn(75); // Subtotal
                            });

                            tabla.Header(header =>
                            {
                                header.Cell().Text("Tipo").Bold();
                                header.Cell().Text("Descripción").Bold();
                                header.Cell().AlignRight().Text("Cant.").Bold();
                                header.Cell().AlignRight().Text("Precio").Bold();
                                header.Cell().AlignRight().Text("Subtotal").Bold();
                            });

                            foreach (var linea in orden.Lineas.OrderBy(l => l.Orden))
                            {
                                tabla.Cell().Text(linea.Tipo.ToString());
                                tabla.Cell().Text(linea.Descripcion);
                                tabla.Cell().AlignRight().Text($"{linea.Cantidad:0.##}");
                                tabla.Cell().AlignRight().Text($"{linea.PrecioUnitario:0.00} €");
                                tabla.Cell().AlignRight().Text($"{linea.Subtotal:0.00} €");
                            }
                        });

                        // Sums the stored subtotals; nothing is recomputed from quantity and
                        // price.
                        decimal total = orden.Lineas.Sum(l => l.Subtotal);
                        columna.Item().PaddingTop(4).AlignRight().Text($"Total parte: {total:0.00} €").Bold();
                    }
                });
            });
        })!.GeneratePdf(temporalPdf)));

        return rutaPdf;
    }

    public async Task<string> GenerarPdfAsync(int ordenTrabajoId, DatosTaller? taller = null)
    {
        var orden = await ObtenerAsync(ordenTrabajoId)
                    ?? throw new InvalidOperationException("Orden de trabajo no encontrada.");

        QuestPDF.Settings.License = LicenseType.Community;
        var rutaPdf = Path.Combine(
            TallerDbContext.DocumentosFolder(),
            $"OT_{orden.Id}.pdf");

        await Task.Run(() => EscrituraAtomica.Generar(rutaPdf, temporalPdf => Document.Create(documento =>
        {
            documento.Page(pagina =>
            {
                pagina.Margin(30);

                pagina.Header().Column(h =>
                {
                    if (taller is not null)
                        h.Item().Text(taller.Nombre).Bold().FontSize(13);
                    h.Item().Text($"Orden de Trabajo #{orden.Id}").Bold().FontSize(16);
                });

                pagina.Content().Column(columna =>
                {
                    columna.Item().PaddingTop(8).Text($"Vehículo: {orden.Vehiculo?.Matricula} — {orden.Vehiculo?.Marca} {orden.Vehiculo?.Modelo}");
                    if (!string.IsNullOrWhiteSpace(orden.Vehiculo?.Bastidor))
                        columna.Item().Text($"VIN/Bastidor: {orden.Vehiculo.Bastidor}").FontSize(10);
                    columna.Item().Text($"Cliente: {orden.Vehiculo?.Cliente?.Nombre}");
                    columna.Item().Text($"Fecha de creación: {orden.FechaCreacion:dd/MM/yyyy}");
                    if (orden.FechaEntregaEstimada.HasValue)
                        columna.Item().Text($"Entrega estimada: {orden.FechaEntregaEstimada:dd/MM/yyyy}");
                    columna.Item().Text("Estado actual: " + EnumDesc(orden.Estado));

                    columna.Item().PaddingTop(10).Text("Descripción:").Bold();
                    columna.Item().Text(orden.Descripcion);

                    // Operarios asignados
                    if (orden.Operarios.Count > 0)
                    {
                        columna.Item().PaddingTop(10).Text("Operarios asignados:").Bold();
                        foreach (var oto in orden.Operarios)
                            columna.Item().Text($"- {oto.Operario?.Nombre} ({oto.HorasEstimadas:0.##} h estimadas)");
                    }

                    // Historial de estados
                    if (orden.HistorialEstados.Count > 0)
                    {
                        columna.Item().PaddingTop(10).Text("Historial de estados:").Bold();
                        foreach (var h in orden.HistorialEstados.OrderBy(h => h.Fecha))
                            columna.Item().Text($"- {EnumDesc(h.Estado)} el {h.Fecha:dd/MM/yyyy HH:mm} ({h.Usuario})");
                    }
                });
            });
        })!.GeneratePdf(temporalPdf)));

        return rutaPdf;
    }

    /// <summary>
    /// Nota de entrega formal: el documento que se le da al cliente cuando retira su vehículo.
    /// Cabecera de taller, datos del vehículo y cliente, detalle de materiales y servicios
    /// realizados, espacio para firma del cliente y sello/firma del taller.
    /// Si hay firma digital guardada se incluye; si no, queda el espacio para firmar a mano.
    /// </summary>
    public async Task<string> GenerarNotaEntregaAsync(int ordenTrabajoId, DatosTaller? taller = null)
    {
        var orden = await ObtenerAsync(ordenTrabajoId)
                    ?? throw new InvalidOperationException("Orden de trabajo no encontrada.");

        QuestPDF.Settings.License = LicenseType.Community;
        var rutaPdf = Path.Combine(
            TallerDbContext.DocumentosFolder(),
            $"NotaEntrega_{orden.Id}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

        await Task.Run(() => EscrituraAtomica.Generar(rutaPdf, temporalPdf => Document.Create(doc =>
        {
            doc.Page(pagina =>
            {
                pagina.Margin(35);

                pagina.Header().Column(h =>
                {
                    if (taller is not null)
                        h.Item().Text(taller.Nombre).Bold().FontSize(13);
                    h.Item().Text($"NOTA DE ENTREGA — OT #{orden.Id}").Bold().FontSize(16);
                    // This is the print date, not FechaFirmaEntrega.
                    h.Item().Text($"Fecha de entrega: {DateTime.Today:dd/MM/yyyy}").FontSize(11);
                    h.Item().PaddingTop(6).LineHorizontal(1);
                });

                pagina.Content().PaddingTop(12).Column(col =>
                {
                    // ── Datos del vehículo ───────────────────────────────────
                    col.Item().Text("DATOS DEL VEHÍCULO").Bold().FontSize(11).Underline();
                    col.Item().PaddingTop(4).Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1); // etiqueta
                            c.RelativeColumn(1); // valor
                        });
                        static void fila(TableDescriptor t, string label, string valor)
                        {
                            t.Cell().Text(label).SemiBold().FontSize(10);
                            t.Cell().Text(valor).FontSize(10);
                        }
                        fila(t, "Matrícula:", orden.Vehiculo?.Matricula ?? "—");
                        fila(t, "Vehículo:", $"{orden.Vehiculo?.Marca} {orden.Vehiculo?.Modelo}");
                        fila(t, "VIN/Bastidor:", orden.Vehiculo?.Bastidor ?? "—");
                        fila(t, "Km a la entrega:", orden.KmEntrada.HasValue ? $"{orden.KmEntrada:N0} km" : "—");
                        fila(t, "Cliente:", orden.Vehiculo?.Cliente?.Nombre ?? "—");
                        fila(t, "NIF/CIF:", orden.Vehiculo?.Cliente?.NifCif ?? "—");
                    });

                    // ── Trabajos realizados ──────────────────────────────────
                    col.Item().PaddingTop(12).Text("TRABAJOS REALIZADOS").Bold().FontSize(11).Underline();
                    col.Item().PaddingTop(4).Text(orden.Descripcion ?? "—").FontSize(10);

                    // Tabla de líneas: descripción, cantidad y precio unitario.
                    if (orden.Lineas.Any())
                    {
                        col.Item().PaddingTop(8).Table(t =>
                        {
                            t.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(3); // Descripción
                                c.RelativeColumn(1); // Cantidad
                                c.RelativeColumn(1); // Precio
                            });
                            t.Header(h =>
                            {
                                h.Cell().Background("#EEEEEE").Padding(4).Text("Descripción").Bold().FontSize(10);
                                h.Cell().Background("#EEEEEE").Padding(4).Text("Cant.").Bold().FontSize(10);
                                h.Cell().Background("#EEEEEE").Padding(4).Text("P. Unit.").Bold().FontSize(10);
                            });
                            foreach (var l in orden.Lineas.OrderBy(l => l.Orden))
                            {
                                t.Cell().BorderBottom(0.5f).BorderColor("#E0E0E0").Padding(3).Text(l.Descripcion).FontSize(10);
                                t.Cell().BorderBottom(0.5f).BorderColor("#E0E0E0").Padding(3).Text($"{l.Cantidad:0.##}").FontSize(10);
                                t.Cell().BorderBottom(0.5f).BorderColor("#E0E0E0").Padding(3).Text($"{l.PrecioUnitario:0.00} €").FontSize(10);
                            }
                        });
                    }

                    // ── Conformidad y firma ──────────────────────────────────
                    col.Item().PaddingTop(20).Text("CONFORMIDAD DEL CLIENTE").Bold().FontSize(11).Underline();
                    col.Item().PaddingTop(8).Text("El abajo firmante declara haber recibido el vehículo en conformidad con los trabajos descritos.").FontSize(10);

                    // Firma digital del cliente si existe; si no, espacio para firma a mano.
                    bool hayFirma = !string.IsNullOrWhiteSpace(orden.FirmaEntregaRuta)
                                    && File.Exists(orden.FirmaEntregaRuta);
                    col.Item().PaddingTop(24).Row(row =>
                    {
                        row.RelativeItem(1).Column(f =>
                        {
                            f.Item().Text("Firma del cliente:").SemiBold().FontSize(10);
                            if (hayFirma)
                            {
                                f.Item().PaddingTop(4).Height(60).Image(orden.FirmaEntregaRuta!).FitHeight();
                                f.Item().LineHorizontal(1);
                                // Without a stored name the placeholder text is printed under the
                                // signature.
                                var pieFirma = orden.NombreFirmante ?? "Nombre y apellidos";
                                if (orden.FechaFirmaEntrega.HasValue)
                                    pieFirma += $"  ·  {orden.FechaFirmaEntrega:dd/MM/yyyy HH:mm}";
                                f.Item().Text(pieFirma).Italic().FontSize(9);
                            }
                            else
                            {
                                f.Item().PaddingTop(30).LineHorizontal(1);
                                f.Item().Text("Nombre y apellidos").Italic().FontSize(9);
                            }
                        });
                        // Fixed 60-point gap between the two signature blocks.
                        row.ConstantItem(60);
                        row.RelativeItem(1).Column(f =>
                        {
                            f.Item().Text("Sello y firma del taller:").SemiBold().FontSize(10);
                            f.Item().PaddingTop(30).LineHorizontal(1);
                        });
                    });
                });

                pagina.Footer().AlignCenter().Text(t =>
                {
                    t.Span($"OT #{orden.Id} — Emitido {DateTime.Now:dd/MM/yyyy HH:mm}  ·  Pág. ").FontSize(8);
                    t.CurrentPageNumber().FontSize(8);
                });
            });
        })!.GeneratePdf(temporalPdf)));

        return rutaPdf;
    }

    /// <summary>
    /// Returns the Description attribute if present, otherwise the enum name. A value that is not a
    /// defined member has no field, so ToString() is used.
    /// </summary>
    private static string EnumDesc(System.Enum e)
    {
        System.Reflection.FieldInfo? fi = e.GetType().GetField(e.ToString());
        return fi?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? e.ToString();
    }
}
