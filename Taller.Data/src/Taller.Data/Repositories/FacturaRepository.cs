using System.Linq.Expressions;
using Taller.Domain;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Taller.Data;

public class FacturaRepository
{
    private readonly TallerDbContext _db;
    private readonly OrdenTrabajoRepository _otRepo;
    private readonly MovimientoStockRepository _movRepo;

    /// <summary>Límite de filas para listados de gestión (evita cargar miles de facturas enteras).</summary>
    public const int LimiteLista = 300;

    public FacturaRepository(TallerDbContext db, OrdenTrabajoRepository otRepo, MovimientoStockRepository movRepo)
    {
        _db = db;
        _otRepo = otRepo;
        _movRepo = movRepo;
    }

    private IQueryable<Factura> ConIncludes() => _db.Facturas
        .AsNoTracking()
        .Include(f => f.Cliente)
        .Include(f => f.Lineas)
        .Include(f => f.HistorialEstados)
        .Include(f => f.OrdenesTrabajo).ThenInclude(fot => fot.OrdenTrabajo).ThenInclude(o => o.Vehiculo);

    public async Task<List<Factura>> BuscarAsync(string? texto, EstadoFactura? estado, int limite = LimiteLista)
    {
        var q = ConIncludes();
        if (!string.IsNullOrWhiteSpace(texto))
        {
            var patron = BusquedaLike.Contiene(texto);
            q = q.Where(f => EF.Functions.Like(f.Numero, patron, BusquedaLike.Escape)
                          || (f.Cliente != null && EF.Functions.Like(f.Cliente.Nombre, patron, BusquedaLike.Escape)));
        }
        if (estado.HasValue) { var v = estado.Value; q = q.Where(f => f.Estado == v); }
        // El listado muestra las más recientes: el tope recorta siempre las más antiguas.
        return await q.OrderByDescending(f => f.FechaEmision).Take(limite).ToListAsync();
    }

    public async Task<Factura?> ObtenerAsync(int id) => await ConIncludes().FirstOrDefaultAsync(f => f.Id == id);

    /// <summary>Número de la rectificativa VIVA (no anulada) que reemite a esta factura, o null si no hay ninguna.</summary>
    public Task<string?> NumeroRectificativaDeAsync(int facturaId) => _db.Facturas
        .Where(f => f.FacturaRectificadaId == facturaId && f.Estado != EstadoFactura.Anulada)
        .Select(f => f.Numero)
        .FirstOrDefaultAsync();

    public async Task<Factura?> FacturaDeOrdenAsync(int ordenTrabajoId)
    {
        // Solo cuenta la factura viva (no anulada): si se anula, la OT debe poder re-facturarse.
        return await _db.FacturasOrdenesTrabajo
            .Where(fot => fot.OrdenTrabajoId == ordenTrabajoId && fot.Factura != null && fot.Factura.Estado != EstadoFactura.Anulada)
            .Include(fot => fot.Factura)
            .OrderByDescending(fot => fot.FacturaId)
            .Select(fot => fot.Factura)
            .FirstOrDefaultAsync();
    }

    public async Task<List<Factura>> BuscarPorClienteAsync(int clienteId)
        => await ConIncludes().Where(f => f.ClienteId == clienteId).OrderByDescending(f => f.FechaEmision).ToListAsync();

    public async Task<Factura> CrearDesdeOrdenesAsync(IEnumerable<int> ordenTrabajoIds, int clienteId,
        string? destinatario, List<LineaFactura> lineas, FormaPago formaPago, DateTime? fechaVencimiento,
        decimal porcentajeIRPF, string usuario, string? nifEmisor, bool permitirDuplicada = false,
        decimal? porcentajeIVA = null)
        => (await EmitirDesdeOrdenesAsync(ordenTrabajoIds, clienteId, destinatario, lineas, formaPago,
            fechaVencimiento, porcentajeIRPF, usuario, nifEmisor, permitirDuplicada, porcentajeIVA)).Factura;

    /// <summary>
    /// Registro de una emisión. Si <paramref name="EsNueva"/> es false, <paramref name="Factura"/> es la factura
    /// viva que ya existía para esa OT y no se ha creado nada: no es un fallo, es la red de la idempotencia.
    /// </summary>
    public record ResultadoEmision(Factura Factura, bool EsNueva, int? OrdenBloqueante);

    public async Task<ResultadoEmision> EmitirDesdeOrdenesAsync(IEnumerable<int> ordenTrabajoIds, int clienteId,
        string? destinatario, List<LineaFactura> lineas, FormaPago formaPago, DateTime? fechaVencimiento,
        decimal porcentajeIRPF, string usuario, string? nifEmisor, bool permitirDuplicada = false,
        decimal? porcentajeIVA = null)
    {
        LicenciaGate.ExigirPuedeCrear();
        // IDEMPOTENTE: si alguna de las OTs ya tiene factura viva no se crea otra (p. ej. un doble clic
        // en «Facturar»), salvo que se haya aprobado el duplicado.
        var ids = ordenTrabajoIds.Distinct().ToList();
        if (!permitirDuplicada)
        {
            foreach (var ordenId in ids)
            {
                var existente = await FacturaDeOrdenAsync(ordenId);
                if (existente != null) return new ResultadoEmision(existente, false, ordenId);
            }
        }

        var factura = new Factura
        {
            ClienteId = clienteId,
            Destinatario = destinatario,
            FormaPago = formaPago,
            FechaVencimiento = fechaVencimiento,
            PorcentajeIRPF = porcentajeIRPF,
            Lineas = lineas
        };
        if (porcentajeIVA.HasValue) factura.PorcentajeIVA = porcentajeIVA.Value;
        RecalcularTotales(factura);

        // Una factura a 0 € no se emite.
        if (factura.Total == 0m)
            throw new InvalidOperationException("La factura saldría a 0 €. Añade líneas con importe a la OT antes de facturarla.");

        factura.HistorialEstados.Add(new CambioEstadoFactura
        {
            Estado = factura.Estado,
            Fecha = DateTime.Now,
            Usuario = usuario
        });

        foreach (var id in ids)
            factura.OrdenesTrabajo.Add(new FacturaOrdenTrabajo { OrdenTrabajoId = id });

        // Con duplicado aprobado, los vínculos vivos anteriores de esas OTs dejan de estarlo antes de insertar la nueva.
        if (permitirDuplicada && ids.Count > 0)
        {
            var anteriores = await _db.FacturasOrdenesTrabajo
                .Where(fot => ids.Contains(fot.OrdenTrabajoId) && fot.Viva)
                .ToListAsync();
            foreach (var fot in anteriores) fot.Viva = false;
        }

        _db.Facturas.Add(factura);

        try
        {
            await GuardarConNumeroYHashAsync(factura, "FAC", nifEmisor);
        }
        catch (DbUpdateException ex) when (!permitirDuplicada && EsVinculoOtDuplicado(ex) && ids.Count > 0)
        {
            // Otro proceso ha vinculado ya la OT a una factura viva: se devuelve esa.
            // Si no aparece ninguna, el fallo es real y se relanza.
            _db.ChangeTracker.Clear();
            foreach (var ordenId in ids)
            {
                var ganadora = await FacturaDeOrdenAsync(ordenId);
                if (ganadora != null) return new ResultadoEmision(ganadora, false, ordenId);
            }
            throw;
        }

        foreach (var id in ids)
            await _otRepo.CambiarEstadoAsync(id, EstadoOT.Facturado, usuario);

        return new ResultadoEmision(factura, true, null);
    }

    /// <summary>
    /// ¿Es el duplicado del vínculo OT-factura (índice único) y no el del número? Se distingue por la tabla
    /// que nombra el mensaje de la base de datos.
    /// </summary>
    private static bool EsVinculoOtDuplicado(DbUpdateException ex)
    {
        var sql = ex.InnerException?.Message ?? ex.Message;
        return sql.Contains("FacturasOrdenesTrabajo", StringComparison.OrdinalIgnoreCase)
            && (sql.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
                || sql.Contains("duplicate", StringComparison.OrdinalIgnoreCase)
                || sql.Contains("2601") || sql.Contains("2627"));
    }

    public async Task<Factura> FacturarOrdenAsync(int ordenTrabajoId, string usuario, string? nifEmisor, FormaPago? formaPago = null)
        => (await EmitirOrdenAsync(ordenTrabajoId, usuario, nifEmisor, formaPago)).Factura;

    /// <summary>
    /// Emite la factura de UNA orden con sus líneas, el cliente del vehículo, su forma de pago, su plazo
    /// de vencimiento y su retención. Idempotente: si la OT ya tiene factura viva, se devuelve esa.
    /// </summary>
    public async Task<ResultadoEmision> EmitirOrdenAsync(int ordenTrabajoId, string usuario, string? nifEmisor,
        FormaPago? formaPago = null)
    {
        LicenciaGate.ExigirPuedeCrear();
        // IDEMPOTENTE: si la OT ya tiene factura viva no se busca el cliente ni se recalcula nada.
        var existente = await FacturaDeOrdenAsync(ordenTrabajoId);
        if (existente != null) return new ResultadoEmision(existente, false, ordenTrabajoId);

        var orden = await _db.OrdenesTrabajo
            .Include(o => o.Lineas)
            .Include(o => o.Vehiculo).ThenInclude(v => v!.Cliente)
            .FirstOrDefaultAsync(o => o.Id == ordenTrabajoId)
            ?? throw new InvalidOperationException("OT no encontrada.");

        var cliente = orden.Vehiculo?.Cliente
            ?? throw new InvalidOperationException("La OT no tiene cliente para facturar.");

        var clienteId = cliente.Id;

        // La OT que sale de un presupuesto se cobra con la forma de pago de ese presupuesto.
        var fp = formaPago ?? await _db.Presupuestos.Where(p => p.OrdenTrabajoId == ordenTrabajoId)
            .Select(p => (FormaPago?)p.FormaPago).FirstOrDefaultAsync() ?? cliente.FormaPago;
                    DateTime? vencimiento = cliente.PlazoPagoDias > 0
                ? DateTime.Today.AddDays(cliente.PlazoPagoDias)
                : null;

        var descuentoCliente = orden.Vehiculo?.Cliente?.DescuentoPorcentaje ?? 0m;
        var siguienteOrden = 0; // contador interno de orden

        LineaFactura LineaDesdeOT(LineaOT l)
        {
            return new LineaFactura
            {
                Descripcion = l.Descripcion,
                Cantidad = l.Cantidad,
                PrecioUnitario = l.PrecioUnitario,
                DescuentoPorcentaje = l.DescuentoPorcentaje ?? descuentoCliente,
                TipoIVALinea = l.TipoIVALinea,  // propagar 0% de la OT a la línea de factura
                ArticuloId = null,              // sin ArticuloId: no descuenta stock de nuevo
                Orden = siguienteOrden++               // orden secuencial propio
            };
        }

        // Se facturan las líneas de la OT; sin líneas no hay factura.
        List<LineaFactura> lineas;
        if (orden.Lineas.Count > 0)
        {
            lineas = orden.Lineas.OrderBy(l => l.Orden).Select(l => LineaDesdeOT(l)).ToList();
        }
        else
        {
            throw new InvalidOperationException($"La OT #{orden.Id} no tiene líneas con importe: añádelas antes de facturarla.");
        }

        // Si todas las líneas con tipo propio comparten el mismo IVA, ese es el de la cabecera.
        var ivasOT = lineas
            .Select(l => l.TipoIVALinea)
            .Where(t => t.HasValue)
            .Select(t => t!.Value)
            .Distinct()
            .ToList();

        decimal? porcentajeIVAOT = ivasOT.Count == 1 ? ivasOT[0] : null;

        return await EmitirDesdeOrdenesAsync(
            [orden.Id], clienteId, destinatario: null, lineas, fp, vencimiento,
            cliente.PorcentajeIRPF, usuario, nifEmisor, porcentajeIVA: porcentajeIVAOT);
    }

    /// <summary>
    /// Factura simplificada tipo «ticket» para venta directa en mostrador (artículo al cliente, sin OT),
    /// en la serie «TKT»: descuenta stock y queda pagada al emitir, con su cobro registrado en el acto.
    /// </summary>
    public async Task<Factura> CrearSimplificadaAsync(string? destinatario, List<LineaFactura> lineas,
        decimal porcentajeIVA, decimal porcentajeIRPF, FormaPago formaPago, string usuario, string? nifEmisor,
        int? usuarioId = null)
    {
        LicenciaGate.ExigirPuedeCrear();
        foreach (var l in lineas)
            l.TipoIVALinea ??= porcentajeIVA;

        // El IVA de cada tipo sale de SUS líneas; la cabecera lleva el tipo común si solo hay uno.
        var tiposDistintos = lineas.Select(l => l.TipoIVALinea!.Value).Distinct().ToList();

        var factura = new Factura
        {
            ClienteId    = null,
            Destinatario = string.IsNullOrWhiteSpace(destinatario) ? null : destinatario,
            TipoFactura  = TipoFactura.Simplificada,
            FormaPago    = formaPago,
            PorcentajeIVA = tiposDistintos.Count == 1 ? tiposDistintos[0] : porcentajeIVA,
            PorcentajeIRPF = porcentajeIRPF,
            Lineas       = lineas
        };
        RecalcularTotales(factura);

        // Una factura simplificada no admite contraprestación > 3.000 € y no se emite a 0.
        if (factura.Total <= 0m)
            throw new InvalidOperationException("El ticket sale a 0 €: revisa los precios de las líneas antes de cobrar.");
        if (factura.Total > 3000m)
            throw new InvalidOperationException(
                $"Una factura simplificada no puede superar los 3.000 € (este ticket suma {factura.Total:0.00} €). " +
                "Emite una factura completa con los datos del cliente desde Facturación.");

        // En mostrador la simplificada se paga y se cierra al emitir.
        factura.Estado         = EstadoFactura.Pagada;
        factura.ImportePagado  = factura.Total;
        factura.FechaPago      = DateTime.Now;
        factura.HistorialEstados.Add(new CambioEstadoFactura
        {
            Estado = factura.Estado,
            Fecha  = DateTime.Now,
            Usuario = usuario
        });

        _db.Facturas.Add(factura);

        // Cobro en la misma transacción que la factura.
        _db.CobrosFactura.Add(new CobroFactura
        {
            Factura = factura,
            Fecha = factura.FechaPago.Value,
            Importe = factura.Total,
            FormaPago = formaPago,
            Usuario = usuario
        });

        await using var tx = await _db.Database.BeginTransactionAsync();
        // Factura, cobro y movimientos de stock se confirman juntos o no se confirma nada.
        await GuardarConNumeroYHashAsync(factura, "TKT", nifEmisor);

        foreach (var l in factura.Lineas.Where(l => l.ArticuloId.HasValue))
        {
            await _movRepo.AplicarCambioStockAsync(l.ArticuloId!.Value, -l.Cantidad,
                TipoMovimiento.SalidaFactura, $"TKT {factura.Numero}", null, usuarioId);

            await _movRepo.MarcarSeriesConsumidasAsync(l.ArticuloId!.Value, l.Cantidad,
                null, $"TKT {factura.Numero}");
        }

        await tx.CommitAsync();
        return factura;
    }

    /// <summary>
    /// Cambia el estado de una factura y registra la transición en el historial. Al anularla, sus OTs
    /// dejan de estar facturadas en ella (se pueden volver a facturar) y un ticket devuelve su stock.
    /// </summary>
    public async Task<bool> CambiarEstadoAsync(int facturaId, EstadoFactura nuevoEstado, string usuario)
    {
        var factura = await _db.Facturas.Include(f => f.Lineas).Include(f => f.OrdenesTrabajo)
            .FirstOrDefaultAsync(f => f.Id == facturaId);
        if (factura == null) return false;
        if (factura.Estado == nuevoEstado) return true;

        await using var tx = await _db.Database.BeginTransactionAsync();
        factura.Estado = nuevoEstado;
        factura.HistorialEstados.Add(new CambioEstadoFactura { Estado = nuevoEstado, Fecha = DateTime.Now, Usuario = usuario });
        if (nuevoEstado == EstadoFactura.Anulada)
        {
            foreach (var fot in factura.OrdenesTrabajo) fot.Viva = false;
            await _db.SaveChangesAsync();
            foreach (var l in factura.Lineas.Where(l => l.ArticuloId.HasValue))
            {
                var pendiente = await NetoDescontadoTicketAsync(l.ArticuloId!.Value, factura.Numero);
                if (pendiente > 0m)
                    await _movRepo.AplicarCambioStockAsync(l.ArticuloId!.Value, pendiente,
                        TipoMovimiento.DevolucionFactura, factura.Numero + " (anulación)", null, null);
            }
        }
        await _db.SaveChangesAsync();
        await tx.CommitAsync();
        return true;
    }

    /// <summary>Unidades de un artículo que un ticket ha descontado y aún no se han devuelto por anulación.</summary>
    private async Task<decimal> NetoDescontadoTicketAsync(int articuloId, string numeroFactura)
    {
        var refSalida = "TKT " + numeroFactura;
        var refDevolucion = numeroFactura + " (anulación)";
        var movs = await _db.MovimientosStock.AsNoTracking()
            .Where(m => m.ArticuloId == articuloId && (m.Referencia == refSalida || m.Referencia == refDevolucion))
            .Select(m => new { m.Tipo, m.Cantidad })
            .ToListAsync();
        var salidas = movs.Where(m => m.Tipo == TipoMovimiento.SalidaFactura).Sum(m => m.Cantidad);
        var devueltas = movs.Where(m => m.Tipo == TipoMovimiento.DevolucionFactura).Sum(m => m.Cantidad);
        return Math.Max(0m, salidas - devueltas);
    }

    /// <summary>
    /// Registra un cobro: suma al importe pagado sin rebasar el total (no se cobra de más)
    /// y la factura pasa a pagada cuando lo cobrado cubre el total.
    /// </summary>
    public async Task<ResultadoCobro> RegistrarCobroAsync(int facturaId, DateTime fecha, decimal importe, string usuario,
        FormaPago? medioDeCobro = null)
    {
        if (importe <= 0m) return ResultadoCobro.ImporteNoValido;   // además de no avanzar nada, ensuciaría el cierre de caja.
        var intento = 1;
        while (true)
        {
            var factura = await _db.Facturas.FindAsync(facturaId);
            if (factura == null) return ResultadoCobro.FacturaNoEncontrada;
            if (factura.Estado == EstadoFactura.Anulada) return ResultadoCobro.FacturaAnulada;
            var pendiente = factura.Total - (factura.ImportePagado ?? 0m);
            if (pendiente <= 0m) return ResultadoCobro.YaEstabaSaldada;
            var aplicable = Math.Min(importe, pendiente);
            factura.ImportePagado = (factura.ImportePagado ?? 0m) + aplicable;
            factura.FechaPago = fecha;
            var cobro = new CobroFactura { FacturaId = facturaId, Fecha = fecha, Importe = aplicable,
                FormaPago = medioDeCobro ?? factura.FormaPago, Usuario = usuario };
            _db.CobrosFactura.Add(cobro);
            CambioEstadoFactura? cambio = null;
            if ((factura.ImportePagado ?? 0m) >= factura.Total && factura.Estado != EstadoFactura.Pagada)
            {
                factura.Estado = EstadoFactura.Pagada;
                cambio = new CambioEstadoFactura { FacturaId = facturaId, Estado = EstadoFactura.Pagada,
                    Fecha = DateTime.Now, Usuario = usuario };
                _db.CambiosEstadoFactura.Add(cambio);
            }
            try
            {
                await _db.SaveChangesAsync();
                return ResultadoCobro.Registrado;
            }
            catch (DbUpdateConcurrencyException) when (intento < 5)
            {
                // Otro proceso actualizó la factura entre nuestro Find() y el SaveChangesAsync():
                // se descartan estos cambios de tracking y se relee el importe actual antes de reintentar.
                _db.Entry(cobro).State = EntityState.Detached;
                if (cambio != null) _db.Entry(cambio).State = EntityState.Detached;
                await _db.Entry(factura).ReloadAsync();
                await Task.Delay(30 * intento);
            }
            intento++;
        }
    }

    /// <summary>Genera el PDF de la factura en la carpeta de facturas.</summary>
    public async Task<string> GenerarPdfAsync(int facturaId, DatosTaller? taller = null)
    {
        var factura = await ObtenerAsync(facturaId) ?? throw new InvalidOperationException("Factura no encontrada.");
        QuestPDF.Settings.License = LicenseType.Community;

        var rutaPdf = Path.Combine(TallerDbContext.FacturasFolder(), $"{factura.Numero}.pdf");
        await Task.Run(() =>
        {
            // Escritura atómica: el PDF se genera en un temporal y solo entonces ocupa su ruta definitiva.
            EscrituraAtomica.Generar(rutaPdf, temporalPdf => Document.Create(documento =>
                {
                    documento.Page(pagina =>
                    {
                        pagina.Margin(30);

                        // ── CABECERA: logotipo + datos del taller + tipo de factura ──
                        pagina.Header().Column(h =>
                        {
                            h.Item().Row(fila =>
                            {
                                fila.RelativeItem().Column(izq =>
                                {
                                    if (taller is not null)
                                    {
                                        izq.Item().Text(taller.Nombre).FontSize(16).Bold();
                                        if (!string.IsNullOrWhiteSpace(taller.NifCif))
                                            izq.Item().Text($"NIF/CIF: {taller.NifCif}").FontSize(10);
                                        if (!string.IsNullOrWhiteSpace(taller.Direccion))
                                            izq.Item().Text(taller.Direccion).FontSize(10);
                                        if (!string.IsNullOrWhiteSpace(taller.Telefono))
                                            izq.Item().Text($"Tel: {taller.Telefono}").FontSize(10);
                                    }
                                });
                                if (taller?.LogoPath is not null && File.Exists(taller.LogoPath))
                                    fila.ConstantItem(80).Image(taller.LogoPath);
                            });
                            var tituloFactura = factura.TipoFactura switch
                            {
                                TipoFactura.Rectificativa => $"FACTURA RECTIFICATIVA  {factura.Numero}",
                                TipoFactura.Simplificada => $"FACTURA SIMPLIFICADA  {factura.Numero}",
                                _ => $"FACTURA  {factura.Numero}"
                            };
                            h.Item().PaddingTop(6).Text(tituloFactura).FontSize(18).Bold().FontColor(Colors.Grey.Darken2);
                        });

                        // ── CONTENIDO: destinatario, fechas, líneas, importes ──
                        pagina.Content().Column(columna =>
                        {
                            columna.Item().PaddingTop(10).Row(fila =>
                            {
                                fila.RelativeItem().Column(c =>
                                {
                                    if (factura.TipoFactura == TipoFactura.Simplificada)
                                    {
                                        // Simplificada (ticket): el destinatario es opcional y no se imprime el NIF del cliente.
                                        if (!string.IsNullOrWhiteSpace(factura.Destinatario))
                                            c.Item().Text(factura.Destinatario).FontSize(11);
                                        else
                                            c.Item().Text("(Factura simplificada — sin datos de cliente)").FontSize(10).Italic();
                                    }
                                    else
                                    {
                                        c.Item().Text("Cliente:").FontSize(10).Bold();
                                        c.Item().Text(factura.Cliente?.Nombre ?? string.Empty);
                                        if (!string.IsNullOrWhiteSpace(factura.Cliente?.NifCif))
                                            c.Item().Text($"NIF/CIF: {factura.Cliente.NifCif}").FontSize(10);
                                        if (!string.IsNullOrWhiteSpace(factura.Destinatario))
                                            c.Item().Text($"Destinatario cobro: {factura.Destinatario}").FontSize(10);
                                    }
                                });
                                fila.RelativeItem().Column(c =>
                                {
                                    c.Item().Text($"Fecha: {factura.FechaEmision:dd/MM/yyyy}").FontSize(10);
                                    if (factura.FechaVencimiento.HasValue)
                                        c.Item().Text($"Vencimiento: {factura.FechaVencimiento:dd/MM/yyyy}").FontSize(10);
                                    c.Item().Text($"Forma de pago: {factura.FormaPago}").FontSize(10);
                                    // Sin la matrícula el cliente no identifica su coche. Una factura
                                    // puede agrupar varias OT, así que se listan todos los vehículos distintos.
                                    var vehiculos = factura.OrdenesTrabajo
                                        .Select(fot => fot.OrdenTrabajo?.Vehiculo)
                                        .Where(v => v is not null)
                                        .Select(v => $"{v!.Matricula} — {v.Marca} {v.Modelo}")
                                        .Distinct()
                                        .ToList();
                                    if (vehiculos.Count > 0)
                                    {
                                        c.Item().PaddingTop(4).Text("Vehículo(s):").FontSize(10).Bold();
                                        foreach (var v in vehiculos)
                                            c.Item().Text(v).FontSize(10);
                                    }
                                });
                            });

                            // ── TABLA DE LÍNEAS ──
                            columna.Item().PaddingTop(12).Table(tabla =>
                            {
                                tabla.ColumnsDefinition(columnas =>
                                {
                                    columnas.RelativeColumn(4); // Descripción
                                    columnas.RelativeColumn(1); // Cantidad
                                    columnas.RelativeColumn(1); // Precio
                                    columnas.ConstantColumn(45); // Dto%
                                    columnas.RelativeColumn(1); // Subtotal
                                });

                                tabla.Header(enc =>
                                {
                                    enc.Cell().Text("Descripción").Bold();
                                    enc.Cell().AlignRight().Text("Cantidad").Bold();
                                    enc.Cell().AlignRight().Text("Precio").Bold();
                                    enc.Cell().AlignRight().Text("Dto.%").Bold();
                                    enc.Cell().AlignRight().Text("Subtotal").Bold();
                                });

                                foreach (var l in factura.Lineas.OrderBy(l => l.Orden))
                                {
                                    tabla.Cell().Text(l.Descripcion);
                                    tabla.Cell().AlignRight().Text(l.Cantidad.ToString("0.##"));
                                    tabla.Cell().AlignRight().Text(l.PrecioUnitario.ToString("0.00"));
                                    tabla.Cell().AlignRight().Text(l.DescuentoPorcentaje > 0 ? l.DescuentoPorcentaje.ToString("0.##") + "%" : "—");
                                    tabla.Cell().AlignRight().Text(l.Subtotal.ToString("0.00") + " €");
                                }
                            });

                            // ── PIE: TOTAL ──
                            columna.Item().PaddingTop(10).AlignRight().Text($"Subtotal: {factura.Subtotal:0.00} €");
                            // Una línea de IVA por tipo, desde el desglose de las líneas.
                            foreach (var d in Impuestos.Desglosar(factura.Lineas, factura.PorcentajeIVA))
                                columna.Item().AlignRight().Text($"IVA ({d.Tipo:0.##}%) sobre {d.BaseImponible:0.00} €: {d.Cuota:0.00} €");
                            if (factura.PorcentajeIRPF > 0)
                                columna.Item().AlignRight().Text($"IRPF (-{factura.PorcentajeIRPF}%): -{factura.TotalIRPF:0.00} €").FontColor(Colors.Red.Medium);

                            columna.Item().AlignRight().Text($"TOTAL: {factura.Total:0.00} €").FontSize(14).Bold();

                            if (!string.IsNullOrWhiteSpace(factura.CodigoQR) && File.Exists(factura.CodigoQR))
                                columna.Item().PaddingTop(12).Width(100).Image(factura.CodigoQR);

                            // Leyenda Veri*Factu según el estado del envío a la AEAT.
                            var leyenda = LeyendaVerifactu(factura);
                            if (!string.IsNullOrEmpty(leyenda))
                                columna.Item().PaddingTop(8).Text(leyenda).FontSize(8).Italic();
                        });
                    });
                }).GeneratePdf(temporalPdf));
        });

        return rutaPdf;
    }

    /// <summary>
    /// Albarán de entrega: las líneas de la factura sin importes ni IVA, para entregar el material al cliente.
    /// No toca el stock ni la numeración fiscal.
    /// </summary>
    public async Task<string> GenerarAlbaranPdfAsync(int facturaId, DatosTaller? taller = null)
    {
        var factura = await ObtenerAsync(facturaId) ?? throw new InvalidOperationException("Factura no encontrada.");
        QuestPDF.Settings.License = LicenseType.Community;

        var rutaPdf = Path.Combine(TallerDbContext.DocumentosFolder(), $"Albaran_{factura.Numero}.pdf");
        await Task.Run(() =>
        {
            // Escritura atómica, como en GenerarPdfAsync.
            EscrituraAtomica.Generar(rutaPdf, temporalPdf => Document.Create(documento =>
                {
                    documento.Page(pagina =>
                    {
                        pagina.Margin(30);

                        pagina.Header().Column(h =>
                        {
                            if (taller is not null)
                                h.Item().Text(taller.Nombre).FontSize(13).Bold();
                            h.Item().Text($"Albarán de entrega — Ref. {factura.Numero}").FontSize(16).Bold();
                        });

                        pagina.Content().Column(columna =>
                        {
                            columna.Item().Text($"Cliente: {factura.Cliente?.Nombre}");
                            // Se listan todos los vehículos distintos de las OT de la factura.
                            foreach (var v in factura.OrdenesTrabajo
                                         .Select(fot => fot.OrdenTrabajo?.Vehiculo)
                                         .Where(v => v is not null)
                                         .Select(v => $"{v!.Matricula} — {v.Marca} {v.Modelo}")
                                         .Distinct())
                                columna.Item().Text($"Vehículo: {v}").FontSize(10);
                            columna.Item().Text($"Fecha: {factura.FechaEmision:dd/MM/yyyy}");

                            columna.Item().PaddingTop(15).Table(tabla =>
                            {
                                tabla.ColumnsDefinition(columnas =>
                                {
                                    columnas.RelativeColumn(3);
                                    columnas.RelativeColumn(1);
                                });

                                tabla.Header(encabezado =>
                                {
                                    encabezado.Cell().Text("Descripción").Bold();
                                    encabezado.Cell().Text("Cantidad").Bold();
                                });

                                foreach (var l in factura.Lineas.OrderBy(l => l.Orden))
                                {
                                    tabla.Cell().Text(l.Descripcion);
                                    tabla.Cell().Text(l.Cantidad.ToString("0.##"));
                                }
                            });

                            columna.Item().PaddingTop(15).Text("Documento de entrega sin valor fiscal. No incluye desglose de importes ni IVA.").FontSize(9).Italic();
                        });
                    });
                }).GeneratePdf(temporalPdf));
        });

        return rutaPdf;
    }

    /// <summary>Rectificativa de abono: copia en negativo de las líneas de la original.</summary>
    public async Task<Factura> EmitirRectificativaAsync(int facturaOriginalId, string usuario, string? nifEmisor)
    {
        LicenciaGate.ExigirPuedeCrear();
        var original = await ObtenerAsync(facturaOriginalId) ?? throw new InvalidOperationException("Factura no encontrada.");

        // IDEMPOTENTE: no se rectifica una anulada ni una rectificativa, ni se emiten
        // dos abonos vivos de la misma original.
        if (original.Estado == EstadoFactura.Anulada)
            throw new InvalidOperationException("Esta factura está ANULADA: ya no tiene efecto fiscal y no se puede rectificar.");
        if (original.TipoFactura == TipoFactura.Rectificativa)
            throw new InvalidOperationException("No se puede rectificar una rectificativa. Emite una factura nueva si hace falta corregir el abono.");
        // Solo cuenta la rectificativa VIVA (no anulada): si se anula, se puede emitir otra.
        if (await _db.Facturas.AnyAsync(f => f.FacturaRectificadaId == facturaOriginalId && f.Estado != EstadoFactura.Anulada))
            throw new InvalidOperationException("Esta factura ya tiene una rectificativa emitida. Anula aquella antes de emitir otra.");

        var rectificativa = new Factura
        {
            TipoFactura = TipoFactura.Rectificativa,
            FacturaRectificadaId = facturaOriginalId,
            ClienteId = original.ClienteId,
            Destinatario = original.Destinatario,
            FormaPago = original.FormaPago,
            PorcentajeIVA = original.PorcentajeIVA,
            PorcentajeIRPF = original.PorcentajeIRPF,
            Estado = EstadoFactura.Emitida,
            Lineas = original.Lineas.Select((l, i) => new LineaFactura
            {
                Descripcion = l.Descripcion,
                Cantidad = -l.Cantidad,   // La rectificativa abona la línea: cantidad negativa.
                PrecioUnitario = l.PrecioUnitario,
                DescuentoPorcentaje = l.DescuentoPorcentaje,
                TipoIVALinea = l.TipoIVALinea,   // el abono respeta el IVA de cada línea.
                Orden = i
            }).ToList(),
            HistorialEstados = new List<CambioEstadoFactura> { new() { Estado = EstadoFactura.Emitida, Fecha = DateTime.Now, Usuario = usuario } }
        };
        RecalcularTotales(rectificativa);

        _db.Facturas.Add(rectificativa);
        await GuardarConNumeroYHashAsync(rectificativa, "R", nifEmisor);
        return rectificativa;
    }

    private async Task GuardarConNumeroYHashAsync(Factura factura, string prefijo, string? nifEmisor)
    {
        // Eslabón de la cadena global de registros, guardado junto con la factura.
        var eslabon = new Taller.Domain.RegistroCadena { Tipo = Taller.Domain.TipoRegistroCadena.Alta };
        _db.RegistrosCadena.Add(eslabon);

        TipoFactura? tipoOriginal = null;
        if (factura.TipoFactura == TipoFactura.Rectificativa && factura.FacturaRectificadaId is int origId)
            tipoOriginal = await _db.Facturas.Where(f => f.Id == origId).Select(f => (TipoFactura?)f.TipoFactura).FirstOrDefaultAsync();

        // Reintento ante colisión en el número: en cada intento se recalculan número, cadena y huella.
        string? qrAnterior = null;
        for (var intento = 1; ; intento++)
        {
            factura.Numero = await GenerarNumeroAsync(prefijo, factura.FechaEmision.Year);

            // Estado de la cadena ANTES de insertar este registro: es lo que firma la huella.
            var tipActual = await CadenaVerifactu.ObtenerTipAsync(_db);
            factura.HashAnterior = tipActual?.Huella;
            factura.NumeroAnterior = tipActual?.Numero;
            factura.FechaAnterior = tipActual?.Fecha;
            factura.SecuenciaCadena = (tipActual?.Secuencia ?? 0L) + 1L;
            eslabon.Secuencia = factura.SecuenciaCadena;

            // El instante de generación del registro nunca queda por detrás del último ya encadenado.
            var ahora = DateTimeOffset.Now;
            var ultimoRegistrado = await _db.Facturas
                .Where(f => f.FechaGeneracionRegistro != null && f.SecuenciaCadena != null)
                .OrderByDescending(f => f.SecuenciaCadena)
                .Select(f => f.FechaGeneracionRegistro)
                .FirstOrDefaultAsync();
            if (ultimoRegistrado.HasValue && ahora <= ultimoRegistrado.Value)
                ahora = ultimoRegistrado.Value.AddSeconds(1);
            factura.FechaGeneracionRegistro = ahora;
            var fechaGenFirma = ahora.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);

            // Importe del registro: el total antes de la retención de IRPF.
            var totalRegistro = factura.Total + factura.TotalIRPF;
            factura.HashActual = Verifactu.CalcularHuella(
                nifEmisor, factura.Numero, factura.FechaEmision,
                Verifactu.TipoFacturaCodigo(factura.TipoFactura, tipoOriginal),
                factura.TotalIVA, totalRegistro, factura.HashAnterior, fechaGenFirma);

            // El QR del intento anterior se borra para no dejar PNG huérfanos.
            if (qrAnterior != null)
            {
                try { File.Delete(qrAnterior); } catch { /* el PNG huérfano no bloquea la emisión */ }
            }
            factura.CodigoQR = GenerarCodigoQR(factura, nifEmisor, totalRegistro);
            qrAnterior = factura.CodigoQR;

            try
            {
                await _db.SaveChangesAsync();
                break;
            }
            catch (DbUpdateException ex) when (EsNumeroDuplicado(ex) && !EsVinculoOtDuplicado(ex) && intento < 8)
            {
                // Espera creciente (40, 80, … ms) para que el otro proceso confirme su factura
                // y GenerarNumeroAsync recalcule el siguiente número libre.
                await Task.Delay(40 * intento);
            }
        }
    }

    public Task<bool> HayFacturasConRegistroAsync() =>
        _db.Facturas.AnyAsync(f => !f.EsHistorica && f.HashActual != null);

    /// <summary>¿La base de datos ha rechazado el guardado por un valor duplicado en un índice único?</summary>
    private static bool EsNumeroDuplicado(DbUpdateException ex)
    {
        var sql = ex.InnerException?.Message ?? ex.Message;
        return sql.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
            || sql.Contains("duplicate", StringComparison.OrdinalIgnoreCase)
            || sql.Contains("2601") || sql.Contains("2627");
    }


    private async Task<string> GenerarNumeroAsync(string prefijo, int anio)
    {
        var prefijoAnio = $"{prefijo}-{anio}-";
        var ultimos = await _db.Facturas.Where(f => f.Numero.StartsWith(prefijoAnio)).Select(f => f.Numero).ToListAsync();
        var max = ultimos.Select(n => int.TryParse(n.Split('-').Last(), out var x) ? x : 0).DefaultIfEmpty(0).Max();
        return $"{prefijoAnio}{(max + 1):D4}";
    }

    private static void RecalcularTotales(Factura factura)
    {
        foreach (var l in factura.Lineas)
            l.Subtotal = Impuestos.SubtotalLinea(l);
        factura.Subtotal = factura.Lineas.Sum(l => l.Subtotal);
        // TotalIVA = suma de las cuotas del desglose por tipo de las líneas.
        factura.TotalIVA = Impuestos.Desglosar(factura.Lineas, factura.PorcentajeIVA).Sum(d => d.Cuota);
        factura.TotalIRPF = Impuestos.Redondear(factura.Subtotal * factura.PorcentajeIRPF / 100m);
        factura.Total = factura.Subtotal + factura.TotalIVA - factura.TotalIRPF;
    }

    /// <summary>Leyenda Veri*Factu de la factura según el estado de su envío a la AEAT.</summary>
    /// <remarks>Las facturas históricas no llevan leyenda.</remarks>
    internal static string LeyendaVerifactu(Factura factura)
    {
        if (factura.EsHistorica)
        {
            return string.Empty;
        }

        return factura.EstadoEnvioAEAT switch
        {
            EstadoEnvioAEAT.Enviado or EstadoEnvioAEAT.AceptadoConErrores =>
                "VERI*FACTU — Factura verificable en la sede electrónica de la AEAT.",
            EstadoEnvioAEAT.Pendiente =>
                "Veri*Factu: registro emitido con huella digital encadenada, pendiente de remisión a la AEAT.",
            _ =>
                "Veri*Factu: registro preparado con huella digital encadenada. "
                + "El envío a la AEAT requiere certificado digital del taller (no configurado)."
        };
    }

    private static string GenerarCodigoQR(Factura factura, string? nifEmisor, decimal importeTotalRegistro)
    {
        // El QR de cotejo usa el mismo importe del registro que la huella.
        var url = Verifactu.UrlValidacionQR(
            nifEmisor, factura.Numero, factura.FechaEmision, importeTotalRegistro);

        using var generador = new QRCoder.QRCodeGenerator();
        var qr = new QRCoder.PngByteQRCode(generador.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.Q));

        // Escritura atómica del PNG; el Guid evita pisar el QR de un intento anterior con el mismo número.
        var bytes = qr.GetGraphic(10);
        var rutaImagen = Path.Combine(TallerDbContext.FacturasFolder(),
            $"{factura.Numero}_{Guid.NewGuid():N}_qr.png");
        EscrituraAtomica.Generar(rutaImagen, temporal => File.WriteAllBytes(temporal, bytes));
        return rutaImagen;
    }

    /// <summary>Exporta una factura en formato Facturae (XML) a la carpeta de documentos.</summary>
    public async Task<string> ExportarFacturaEAsync(int facturaId, Taller.Domain.DatosTaller taller)
    {
        var factura = await ConIncludes()
            .FirstOrDefaultAsync(f => f.Id == facturaId)
            ?? throw new InvalidOperationException("Factura no encontrada.");
        var xml = FacturaEGenerator.Generar(factura, taller);
        var ruta = Path.Combine(TallerDbContext.DocumentosFolder(), $"FacturaE_{factura.Numero}.xml");
        // Escritura atómica, como el PDF de la factura: un corte a medias no deja un XML truncado.
        await EscrituraAtomica.GenerarAsync(ruta, temporal => File.WriteAllTextAsync(temporal, xml, System.Text.Encoding.UTF8));
        return ruta;
    }

    /// <summary>Libro de facturas (ventas) como CSV para la gestoría: una línea por factura emitida en el
    /// periodo, con bases y cuotas por tipo de IVA, total y forma de pago.</summary>
    public async Task<string> ExportarLibroContabilidadAsync(int anio, int? trimestre)
    {
        var desde = trimestre is { } q ? new DateTime(anio, (q - 1) * 3 + 1, 1) : new DateTime(anio, 1, 1);
        var hasta = trimestre.HasValue ? desde.AddMonths(3) : new DateTime(anio + 1, 1, 1);
        var facturas = await ConIncludes()
            .Where(f => f.FechaEmision >= desde && f.FechaEmision < hasta && f.Estado != EstadoFactura.Anulada)
            .OrderBy(f => f.FechaEmision).ThenBy(f => f.Numero)
            .ToListAsync();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Clave;Número factura;Fecha;NIF/CIF receptor;Nombre receptor;Base 21%;Cuota 21%;Base 10%;Cuota 10%;Base 4%;Cuota 4%;Base 0%;Total IVA;Total factura;Forma pago;Tipo factura");
        foreach (var f in facturas)
        {
            // Clave de operación de la gestoría: F1 normal emitida, F4 es la rectificativa.
            var clave = f.TipoFactura == TipoFactura.Rectificativa ? "F4" : "F1";
            // Bases y cuotas por tipo de IVA, desde el desglose de las líneas.
            decimal b21 = 0, c21 = 0, b10 = 0, c10 = 0, b4 = 0, c4 = 0, b0 = 0;
            foreach (var d in Impuestos.Desglosar(f.Lineas, f.PorcentajeIVA))
            {
                switch (d.Tipo)
                {
                    case 21m: b21 = d.BaseImponible; c21 = d.Cuota; break;
                    case 10m: b10 = d.BaseImponible; c10 = d.Cuota; break;
                    case 4m: b4 = d.BaseImponible; c4 = d.Cuota; break;
                    default: b0 += d.BaseImponible; break; // tipo 0 (o cualquier tipo no estándar)
                }
            }
            sb.AppendLine(string.Join(";",
                clave, f.Numero, f.FechaEmision.ToString("dd/MM/yyyy"), Esc(f.Cliente?.NifCif ?? ""), Esc(f.Cliente?.Nombre ?? f.Destinatario ?? ""),
                b21.ToString("0.00"), c21.ToString("0.00"), b10.ToString("0.00"), c10.ToString("0.00"), b4.ToString("0.00"), c4.ToString("0.00"), b0.ToString("0.00"),
                f.TotalIVA.ToString("0.00"), f.Total.ToString("0.00"),
                f.FormaPago.ToString(), f.TipoFactura.ToString()));
        }
        var sufijo = trimestre is { } tq ? $"T{tq}-{anio}" : $"{anio}";
        var ruta = Path.Combine(TallerDbContext.DocumentosFolder(), $"LibroFacturas_{sufijo}.csv");
        await EscrituraAtomica.GenerarAsync(ruta, temporal => File.WriteAllTextAsync(temporal, sb.ToString(), System.Text.Encoding.UTF8));
        return ruta;
    }

    private static string Esc(string v) => v.Contains(';') || v.Contains('"') ? $"\"{v.Replace("\"", "\"\"")}\"" : v;

    public async Task<string> ExportarLibroFacturasExcelAsync(int anio, int? trimestre, ExcelExportService excel)
    {
        var desde = trimestre is { } q ? new DateTime(anio, (q - 1) * 3 + 1, 1) : new DateTime(anio, 1, 1);
        var hasta = trimestre.HasValue ? desde.AddMonths(3) : new DateTime(anio + 1, 1, 1);
        var facturas = await ConIncludes()
            .Where(f => f.FechaEmision >= desde && f.FechaEmision < hasta && f.Estado != EstadoFactura.Anulada)
            .OrderBy(f => f.FechaEmision).ThenBy(f => f.Numero)
            .ToListAsync();

        var columnas = new[] { "Clave", "Número", "Fecha", "NIF/CIF", "Cliente", "Base 21%", "Cuota 21%", "Base 10%", "Cuota 10%", "Base 4%", "Cuota 4%", "Base 0%", "Total IVA", "IRPF %", "Cuota IRPF", "Total", "Forma pago", "Tipo" };
        var sufijo = trimestre is { } tq ? $"T{tq}-{anio}" : $"{anio}";
        return excel.Exportar<Factura>(facturas, columnas, f =>
        {
            // Bases y cuotas por tipo de IVA, desde el desglose de las líneas.
            decimal b21 = 0, c21 = 0, b10 = 0, c10 = 0, b4 = 0, c4 = 0, b0 = 0;
            foreach (var d in Impuestos.Desglosar(f.Lineas, f.PorcentajeIVA))
            {
                switch (d.Tipo)
                {
                    case 21m: b21 = d.BaseImponible; c21 = d.Cuota; break;
                    case 10m: b10 = d.BaseImponible; c10 = d.Cuota; break;
                    case 4m: b4 = d.BaseImponible; c4 = d.Cuota; break;
                    default: b0 += d.BaseImponible; break;
                }
            }
            return new object[] { f.TipoFactura == TipoFactura.Rectificativa ? "F4" : "F1", f.Numero,
                f.FechaEmision.ToString("dd/MM/yyyy"), f.Cliente?.NifCif ?? "", f.Cliente?.Nombre ?? f.Destinatario ?? "",
                b21, c21, b10, c10, b4, c4, b0, f.TotalIVA, f.PorcentajeIRPF, f.TotalIRPF, f.Total, f.FormaPago.ToString(), f.TipoFactura.ToString() };
        }, $"LibroFacturas_{sufijo}");
    }

    /// <summary>Asientos de VENTAS para la gestoría: por cada factura emitida del periodo, un asiento con
    /// Debe/Haber en las cuentas indicadas para clientes, retenciones, ventas e IVA repercutido.</summary>
    public async Task<string> ExportarAsientosContablesAsync(int anio, int? trimestre, CuentasContables cuentas)
    {
        var desde = trimestre is { } q ? new DateTime(anio, (q - 1) * 3 + 1, 1) : new DateTime(anio, 1, 1);
        var hasta = trimestre.HasValue ? desde.AddMonths(3) : new DateTime(anio + 1, 1, 1);
        var facturas = await ConIncludes()
            .Where(f => f.FechaEmision >= desde && f.FechaEmision < hasta && f.Estado != EstadoFactura.Anulada)
            .OrderBy(f => f.FechaEmision).ThenBy(f => f.Numero)
            .ToListAsync();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Fecha;Asiento;Cuenta;Concepto;Debe;Haber;Documento");
        int asiento = 1;
        // Los importes se asientan en valor absoluto; el lado (Debe/Haber) lo decide si la factura es un abono.
        static decimal Imp(decimal importe) => Math.Abs(importe);

        foreach (var f in facturas)
        {
            var fecha = f.FechaEmision.ToString("dd/MM/yyyy");
            var concepto = Esc($"Fra {f.Numero} {f.Cliente?.Nombre ?? f.Destinatario ?? ""}".Trim());
            var doc = Esc(f.Numero);

            var esAbono = f.Total < 0m;
            PorCliente(cuentas.Clientes, f.Total);
            PorCliente(cuentas.Retenciones, f.TotalIRPF);
            PorVenta(cuentas.Ventas, f.Subtotal);
            PorVenta(cuentas.IvaRepercutido, f.TotalIVA);
            asiento++;

            void Linea(string cuenta, decimal debe, decimal haber) =>
                sb.AppendLine(string.Join(";", fecha, asiento, cuenta, concepto,
                    debe.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    haber.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), doc));

            // Clientes y retenciones van al Debe (al Haber en un abono); ventas e IVA, al revés.
            void PorCliente(string cuenta, decimal importe)
            { if (importe == 0m) return; if (esAbono) Linea(cuenta, 0m, Imp(importe)); else Linea(cuenta, Imp(importe), 0m); }
            void PorVenta(string cuenta, decimal importe)
            { if (importe == 0m) return; if (esAbono) Linea(cuenta, Imp(importe), 0m); else Linea(cuenta, 0m, Imp(importe)); }
        }
        var sufijo = trimestre is { } tq ? $"T{tq}-{anio}" : $"{anio}";
        var ruta = Path.Combine(TallerDbContext.DocumentosFolder(), $"Asientos_{sufijo}.csv");
        await EscrituraAtomica.GenerarAsync(ruta, temporal => File.WriteAllTextAsync(temporal, sb.ToString(), System.Text.Encoding.UTF8));
        return ruta;
    }

    /// <summary>Resumen en PDF del IVA repercutido y soportado del trimestre, como ayuda para el modelo 303.</summary>
    public async Task<string> GenerarPdfModelo303Async(int anio, int trimestre, DatosTaller? taller = null)
    {
        // Trimestre como rango semiabierto [desde, hasta).
        var desde = new DateTime(anio, (trimestre - 1) * 3 + 1, 1);
        var hasta = desde.AddMonths(3);

        var lineas = await _db.LineasFactura.AsNoTracking().Include(l => l.Factura)
            .Where(l => l.Factura.FechaEmision >= desde && l.Factura.FechaEmision < hasta && l.Factura.Estado != EstadoFactura.Anulada)
            .ToListAsync();

        // Desglose por tipo de IVA de cada factura, acumulado en las casillas del 303.
        decimal b21 = 0, c21 = 0, b10 = 0, c10 = 0, b4 = 0, c4 = 0, b0 = 0;
        foreach (var grupo in lineas.GroupBy(l => l.FacturaId))
        {
            var porcentajeIVA = grupo.First().Factura.PorcentajeIVA;
            foreach (var d in Impuestos.Desglosar(grupo, porcentajeIVA))
            {
                switch (d.Tipo)
                {
                    case 21m: b21 += d.BaseImponible; c21 += d.Cuota; break;
                    case 10m: b10 += d.BaseImponible; c10 += d.Cuota; break;
                    case 4m: b4 += d.BaseImponible; c4 += d.Cuota; break;
                    default: b0 += d.BaseImponible; break;
                }
            }
        }
        var totalBase = b21 + b10 + b4 + b0;
        var totalCuota = c21 + c10 + c4;

        // Facturas de proveedor registradas en el período: generan IVA a deducir.
        var soportadas = await _db.FacturasProveedor.AsNoTracking()
            .Where(f => f.FechaEmision >= desde && f.FechaEmision < hasta)
            .Select(f => new { f.BaseImponible, f.CuotaIVA })
            .ToListAsync();

        // IVA soportado (deducible): suma de Base/Cuota de facturas de proveedor en el período
        var baseSoportada = Impuestos.Redondear(soportadas.Sum(f => f.BaseImponible));
        var cuotaSoportada = Impuestos.Redondear(soportadas.Sum(f => f.CuotaIVA));
        var resultado = Impuestos.Redondear(totalCuota - cuotaSoportada);

        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

        // Fila de una casilla del modelo 303 en el PDF.
        static void FilaModelo303(QuestPDF.Fluent.ColumnDescriptor c, string num, string concepto,
            decimal? base_, decimal? cuota)
        {
            c.Item().Table(t =>
            {
                t.ColumnsDefinition(cd => { cd.ConstantColumn(50); cd.RelativeColumn(); cd.ConstantColumn(120); cd.ConstantColumn(120); });
                t.Cell().Background("#E3F2FD").Padding(4).Text("[" + num + "]").FontSize(10).Bold();
                t.Cell().Background("#F5F5F5").Padding(4).Text(concepto).FontSize(10);
                t.Cell().Background("#FFF9C4").AlignRight().Padding(4).Text(base_.HasValue ? $"{base_.Value:0.00} €" : "—").FontSize(10);
                t.Cell().Background("#FFF3E0").AlignRight().Padding(4).Text(cuota.HasValue ? $"{cuota.Value:0.00} €" : "—").FontSize(10).Bold();
            });
            c.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
        }

        var rutaPdf = Path.Combine(TallerDbContext.InformesFolder(), $"ResumenIVA_T{trimestre}-{anio}.pdf");
        await Task.Run(() =>
        {
            // Escritura atómica, como en GenerarPdfAsync.
            EscrituraAtomica.Generar(rutaPdf, temporalPdf => Document.Create(doc =>
                {
                    doc.Page(p =>
                    {
                        p.Margin(35);
                        p.Header().Column(h =>
                        {
                            if (taller is not null)
                                h.Item().Text(taller.Nombre).FontSize(11).Bold();
                            if (!string.IsNullOrWhiteSpace(taller?.NifCif))
                                h.Item().Text($"NIF/CIF: {taller.NifCif}  ·  {taller.Direccion}").FontSize(10);
                            h.Item().PaddingTop(4).Text($"RESUMEN IVA REPERCUTIDO — T{trimestre}/{anio}  ({desde:dd/MM/yyyy} – {hasta.AddDays(-1):dd/MM/yyyy})").FontSize(14).Bold();
                            h.Item().Text("(Datos para cumplimentar el Modelo 303 — casillas IVA devengado)").FontSize(10).Italic();
                            h.Item().PaddingTop(6).LineHorizontal(1);
                        });
                        p.Content().PaddingTop(12).Column(col =>
                        {
                            // DEVENGADO: bases y cuotas por tipo del 303.
                            col.Item().Table(t =>
                            {
                                t.ColumnsDefinition(cd => { cd.ConstantColumn(50); cd.RelativeColumn(); cd.ConstantColumn(120); cd.ConstantColumn(120); });
                                t.Cell().Padding(4).Text("Casilla").FontSize(10).Bold();
                                t.Cell().Padding(4).Text("Concepto").FontSize(10).Bold();
                                t.Cell().AlignRight().Padding(4).Text("Base imponible").FontSize(10).Bold();
                                t.Cell().AlignRight().Padding(4).Text("Cuota IVA").FontSize(10).Bold();
                            });
                            col.Item().LineHorizontal(1);
                            col.Item().PaddingTop(4).Text("IVA DEVENGADO (ventas/servicios)").FontSize(11).Bold();
                            col.Item().PaddingBottom(4).LineHorizontal(0.5f);
                            if (b21 > 0 || c21 > 0)
                                FilaModelo303(col, "07/08", "Régimen general — tipo 21 %", b21, c21);
                            if (b10 > 0 || c10 > 0)
                                FilaModelo303(col, "04/05", "Régimen general — tipo 10 %", b10, c10);
                            if (b4 > 0 || c4 > 0)
                                FilaModelo303(col, "01/02", "Régimen general — tipo 4 %", b4, c4);
                            if (b0 > 0)
                                FilaModelo303(col, "—", "Operaciones exentas / tipo 0 %", b0, null);
                            col.Item().PaddingTop(8).LineHorizontal(1);
                            col.Item().Table(t =>
                            {
                                t.ColumnsDefinition(cd => { cd.ConstantColumn(50); cd.RelativeColumn(); cd.ConstantColumn(120); cd.ConstantColumn(120); });
                                t.Cell().Padding(4).Text("[27]").FontSize(10).Bold();
                                t.Cell().Padding(4).Text("TOTAL IVA DEVENGADO").FontSize(10).Bold();
                                t.Cell().AlignRight().Padding(4).Text($"{totalBase:0.00} €").FontSize(10).Bold();
                                t.Cell().Background("#FFCCBC").AlignRight().Padding(4).Text($"{totalCuota:0.00} €").FontSize(11).Bold();
                            });

                            // SOPORTADO: IVA deducible de facturas de proveedor.
                            col.Item().PaddingTop(12).Text("IVA SOPORTADO (deducible)").FontSize(11).Bold();
                            col.Item().PaddingBottom(4).LineHorizontal(0.5f);
                            FilaModelo303(col, "28/29", "Cuotas soportadas en operaciones interiores corrientes (facturas de proveedores registradas)", baseSoportada, cuotaSoportada);
                            col.Item().PaddingTop(8).LineHorizontal(1);
                            col.Item().Table(t =>
                            {
                                t.ColumnsDefinition(cd => { cd.ConstantColumn(50); cd.RelativeColumn(); cd.ConstantColumn(120); cd.ConstantColumn(120); });
                                t.Cell().Padding(4).Text("[71]").FontSize(10).Bold();
                                t.Cell().Padding(4).Text("RESULTADO (devengado − soportado)").FontSize(10).Bold();
                                t.Cell().Padding(4).Text("");
                                t.Cell().Background(resultado >= 0 ? "#FFCCBC" : "#C8E6C9").AlignRight().Padding(4).Text($"{resultado:0.00} €").FontSize(11).Bold();
                            });
                            col.Item().PaddingTop(10).Border(1).BorderColor(Colors.Orange.Medium).Background("#FFF8E1").Padding(8)
                                .Text("⚠ El IVA soportado sale de las facturas de proveedores REGISTRADAS en el programa (pestaña Compras → Facturas de proveedor). Otras deducciones (importaciones, bienes de inversión, prorrata…) no están contempladas: revísalo con tu asesor fiscal.").FontSize(9);

                            col.Item().PaddingTop(12).Text($"Total facturas incluidas: {lineas.Select(l => l.FacturaId).Distinct().Count()}").FontSize(10).Italic();
                        });
                        p.Footer().AlignRight().Text($"Generado el {System.DateTime.Now:dd/MM/yyyy HH:mm} — Solo orientativo, no sustituye a la declaración oficial").FontSize(8).Italic();
                    });
                }).GeneratePdf(temporalPdf));
        });

        return rutaPdf;
    }
}
