using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Línea que el operario indica haber recibido de un pedido de proveedor.
/// La cantidad puede ser menor que la pedida (pieza en falta).
/// </summary>
public record LineaRecepcionEntrada(
    int LineaPedidoProveedorId,
    decimal Cantidad,
    List<string> NumerosSerie);

/// <summary>
/// Recortes holds one message per line where the entered quantity was cut down.
/// </summary>
public record RecepcionResultado(
    RecepcionMercancia Recepcion,
    int? OtDesbloqueada,
    IReadOnlyList<string>? Recortes = null);

public class RecepcionMercanciaRepository {
    private readonly TallerDbContext _db;
    private readonly MovimientoStockRepository _movRepo;
    public RecepcionMercanciaRepository(TallerDbContext db, MovimientoStockRepository movRepo) { _db=db; _movRepo=movRepo; }

    /// <summary>
    /// Registra la recepción de mercancía de un pedido de proveedor.
    ///
    /// La cantidad recibida NO se toma a ciegas de lo que escribe el operario: se recorta a lo
    /// que queda realmente pendiente de recibir de esa línea (CantidadPedida − CantidadRecibida).
    /// Así no se puede superar lo comprado, aunque el mismo pedido se reciba por dos puestos a
    /// la vez o se reintente tras un error: si la pieza ya entró antes, la segunda vez no suma nada.
    /// Los recortes devueltos permiten avisar en pantalla.
    /// </summary>
    public async Task<RecepcionResultado> CrearRecepcionAsync(int pedidoProveedorId,
        List<LineaRecepcionEntrada> lineasRecibidas, string usuario, int? usuarioId = null) {
        // The pedido is loaded tracked, because its lines, articles and state are modified and
        // saved below.
        var pedido = await _db.PedidosProveedor.Include(p=>p.Lineas).ThenInclude(l=>l.Articulo)
            .FirstOrDefaultAsync(p=>p.Id==pedidoProveedorId) ?? throw new InvalidOperationException("Pedido no encontrado.");

        if(pedido.Estado==EstadoPedidoProveedor.Cancelado)
            throw new InvalidOperationException("Este pedido está cancelado: no se puede recibir mercancía contra él. Crea un pedido nuevo si la mercancía llegó igualmente.");
        if(pedido.Estado==EstadoPedidoProveedor.Recibido)
            throw new InvalidOperationException("Este pedido ya está recibido por completo. Si ha llegado más material, crea un pedido nuevo.");

        // The number is read before saving. It may be replaced when a save collides.
        var recepcion=new RecepcionMercancia{ PedidoProveedorId=pedidoProveedorId, Numero=await GenerarNumeroAsync(), Usuario=usuario };
        var recortes=new List<string>();

        foreach(var entrada in lineasRecibidas) {
            var linea=pedido.Lineas.FirstOrDefault(l=>l.Id==entrada.LineaPedidoProveedorId);
            // Line ids that do not belong to this pedido are skipped without a message.
            if(linea==null)continue;
            // Solo lo que realmente falta de esta línea; lo demás era un reintento o un despiste.
            var pendiente=Math.Max(0,linea.CantidadPedida-linea.CantidadRecibida);
            var aRecibir=Math.Max(0,Math.Min(entrada.Cantidad,pendiente));
            if(entrada.Cantidad>aRecibir) {
                // Le contamos al usuario por qué no entró lo que ha indicado.
                var refArt=linea.Articulo?.Referencia??$"articulo #{linea.ArticuloId}";
                recortes.Add($"{refArt}: indicaste {entrada.Cantidad:0.##} y solo quedaban {aRecibir:0.##} pendientes.");
            }
            // Serial numbers on a skipped line are not recorded.
            if(aRecibir==0) continue;
            linea.CantidadRecibida+=aRecibir;

            // Entrada de stock: genera movimiento con cantidad POSITIVA y actualiza Articulo.StockActual
            var stockAnterior=linea.Articulo.StockActual;
            // This relies on Articulo being loaded by the Include above. The movement records
            // stock before and after the entry.
            linea.Articulo.StockActual+=aRecibir;
            _db.MovimientosStock.Add(_movRepo.Crear(
                linea.ArticuloId, linea.Articulo.AlmacenId,
                TipoMovimiento.EntradaCompra, aRecibir, stockAnterior, linea.Articulo.StockActual,
                "REC "+recepcion.Numero, null, usuarioId));

            // Precio de coste = precio unitario del pedido con el descuento aplicado.
            if(linea.PrecioUnitario>0) {
                // Example: 20 with 10% discount gives 18. A 100% discount gives 0 and leaves the
                // current cost unchanged.
                var costeNuevo=linea.PrecioUnitario*(1m-linea.DescuentoPorcentaje/100m);
                if(costeNuevo>0) linea.Articulo.PrecioCoste=costeNuevo;
            }

            recepcion.Lineas.Add(new LineaRecepcion{ LineaPedidoProveedorId=linea.Id, ArticuloId=linea.ArticuloId, CantidadRecibida=aRecibir });

            // Blank serials are ignored. Each remaining one is added as in stock for this article.
            foreach(var sn in entrada.NumerosSerie.Where(n=>!string.IsNullOrWhiteSpace(n))) {
                _db.NumerosSerie.Add(new NumeroSerie {
                    ArticuloId=linea.ArticuloId, Numero=sn,
                    Estado=EstadoNumeroSerie.EnStock });
            }
        }

        // This is thrown before anything is saved, when every line was already fully received or
        // unknown.
        if(recepcion.Lineas.Count==0)
            throw new InvalidOperationException(
                "Ninguna de las cantidades indicadas queda pendiente en este pedido: puede que otro puesto lo haya recibido ya. Refresca y comprueba qué falta.");

        // Actualizar estado del pedido
        var completo=pedido.Lineas.All(l=>l.CantidadRecibida>=l.CantidadPedida);
        var parcial=pedido.Lineas.Any(l=>l.CantidadRecibida>0);
        // Complete becomes Recibido and any receipt becomes ParcialmenteRecibido. The state never
        // returns to Pendiente here.
        pedido.Estado=completo?EstadoPedidoProveedor.Recibido:parcial?EstadoPedidoProveedor.ParcialmenteRecibido:pedido.Estado;

        // Auto-desbloquear OT: si se recibió el pedido entero, la OT que estaba esperando esta pieza
        // deja de estarlo.
        int? otDesbloqueada=null;
        // The OT is only released when the whole pedido is complete, not on a partial receipt.
        if(pedido.Estado==EstadoPedidoProveedor.Recibido&&pedido.OrdenTrabajoId is int otId) {
            var ot=await _db.OrdenesTrabajo.FirstOrDefaultAsync(o=>o.Id==otId);
            if(ot!=null&&ot.EsperandoPieza) {
                ot.EsperandoPieza=false;
                ot.NotaEsperaPieza=null;
                ot.DesdeEsperaPieza=null;
                otDesbloqueada=ot.Id;
            }
        }

        _db.RecepcionesMercancia.Add(recepcion);

        // Dos recepciones a la vez pueden leer el mismo último número y chocar contra el
        // índice único de la tabla. Ante ese choque se reintenta con uno nuevo.
        var intento=1;
        // There are at most 8 attempts. After each collision a new number is generated and saved
        // again.
        while(true) {
            try { await _movRepo.GuardarReaplicandoStockAsync(); break; }
            catch(DbUpdateException ex) when(EsNumeroDuplicado(ex) && intento<8) {
                await Task.Delay(40*intento);
                recepcion.Numero=await GenerarNumeroAsync();
            }
            intento++;
        }
        return new RecepcionResultado(recepcion, otDesbloqueada, recortes);
    }

    private static bool EsNumeroDuplicado(DbUpdateException ex) {
        var m=(ex.InnerException?.Message??ex.Message);
        return m.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
            || m.Contains("duplicate", StringComparison.OrdinalIgnoreCase)
            || m.Contains("2601")||m.Contains("2627");
    }

    /// <summary>
    /// This uses the same REC-year-sequence scheme as the pedido numbers, with the year from the
    /// local clock.
    /// </summary>
    private async Task<string> GenerarNumeroAsync() {
        var anio=DateTime.Now.Year;
        var prefijoAnio=$"REC-{anio}-";
        // Se toma el máximo numérico y no el orden de texto, para que los números de más
        // de cuatro cifras no se repitan.
        var ult=(await _db.RecepcionesMercancia.Where(r=>r.Numero.StartsWith(prefijoAnio)).Select(r=>r.Numero).ToListAsync())
            .Select(n=>int.TryParse(n.Split('-').Last(), out var v)?v:0).DefaultIfEmpty(0).Max();
        return $"{prefijoAnio}{(ult+1):D4}";
    }
}
