using System.IO;
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Consultas agregadas de solo lectura para los informes de gestión. Todos usan
/// <see cref="EntityFrameworkQueryableExtensions.AsNoTracking{TEntity}(IQueryable{TEntity})"/>:
/// son vistas nuevas de datos ya persistidos y no se editan nunca desde aquí.
/// </summary>
/// <remarks>
/// Qué cuenta cada informe (decisiones):
/// - Facturación y rentabilidad excluyen las facturas anuladas: anular genera
///   siempre el abono correspondiente, y considerar válidas facturas y abonos a la vez
///   duplicaría las cifras (doble cómputo).
/// - Rentabilidad usa una estimación: mano de obra = Σ horas × coste/hora del técnico;
///   materiales = Σ cantidad × coste congelado de la línea (o, si falta, el coste del artículo).
/// </remarks>
public class InformesRepository
{
    private readonly TallerDbContext _db;

    /// <summary>
    /// Fin (exclusivo) del día <paramref name="hasta"/>.
    /// </summary>
    private static DateTime FinDelDia(DateTime? hasta) => hasta?.Date.AddDays(1) ?? DateTime.MaxValue;

    public InformesRepository(TallerDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Un renglón por factura (excluye anuladas). <paramref name="operarioId"/> filtra las que
    /// incluyan alguna OT en la que haya trabajado ese operario. Con <paramref name="incluirHistoricas"/>
    /// = false (por defecto) se ocultan las marcadas como históricas.
    /// </summary>
    public async Task<List<FilaFacturacion>> ObtenerInformeFacturacionAsync(
        DateTime? desde, DateTime? hasta, int? clienteId, int? operarioId, bool incluirHistoricas = false)
    {
        // Se materializa en memoria: el filtro y el orden por operario requieren una
        // proyección con colecciones y EF no sabe traducirla.
        var facturas = await _db.Facturas
            .AsNoTracking()
            .Include(f => f.Cliente)
            // Split query explícito: sin él los ThenInclude sobre colecciones generan joins
            // cartesianos que multiplican las filas por factura.
            .AsSplitQuery()
            .Include(f => f.OrdenesTrabajo)           // líneas asociadas (OT o suplidos)
                .ThenInclude(fot => fot.OrdenTrabajo) // la OT, para el operario
                    .ThenInclude(o => o.Operarios)    // operarios que han tocado esa OT
                        .ThenInclude(oto => oto.Operario)
            // Excluye anuladas: anular ya genera siempre el abono correspondiente, y si
            // el informe contara válidas + abonos a la vez cada documento se computaría
            // dos veces (doble cómputo). Las cifras deben reflejar la facturación neta.
            // Las históricas se excluyen por defecto.
            .Where(f =>
                (desde == null || f.FechaEmision >= desde) &&
                (hasta == null || f.FechaEmision < FinDelDia(hasta)) &&
                (clienteId == null || f.ClienteId == clienteId) &&
                (incluirHistoricas || !f.EsHistorica) &&
                f.Estado != EstadoFactura.Anulada)
            .ToListAsync();

        // For each invoice, this collects the distinct operator ids and a comma-joined list of
        // distinct, non-blank names. A line with no loaded OT adds nothing. Names are
        // de-duplicated by text, so two operators with the same name show once.
        var filas = facturas.Select(f =>
        {
            // Operarios distintos de todas las OTs de la factura.
            var operariosIds = f.OrdenesTrabajo
                .SelectMany(fot => fot.OrdenTrabajo?.Operarios ?? new())
                .Select(oto => oto.OperarioId)
                .Distinct()
                .ToList();
            var nombres = string.Join(", ", f.OrdenesTrabajo
                .SelectMany(fot => fot.OrdenTrabajo?.Operarios ?? new())
                .Select(oto => oto.Operario?.Nombre)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct());
            return new { f, operariosIds, nombres };
        });

        // The operator filter runs in memory after loading. Only the date, client, historic and
        // cancelled filters limit how many rows come from the database.
        if (operarioId.HasValue)
            filas = filas.Where(x => x.operariosIds.Contains(operarioId.Value));

        // Rows are sorted newest first. A missing client gives an empty name, not null.
        return filas
            .OrderByDescending(x => x.f.FechaEmision)
            .Select(x => new FilaFacturacion(
                x.f.Numero, x.f.FechaEmision, x.f.Cliente?.Nombre ?? string.Empty,
                x.nombres, x.f.Total, x.f.EsHistorica))
            .ToList();
    }

    /// <summary>
    /// Listado de OT de un rango de fechas (por fecha de creación de la OT).
    /// Todos los campos son null = sin filtrar.
    /// </summary>
    public async Task<List<FilaListadoOT>> ObtenerListadoOTAsync(
        DateTime? desde, DateTime? hasta, EstadoOT? estado, int? vehiculoId)
    {
        // This uses the same half-open date range as the invoicing report, applied to the OT
        // creation date.
        var ots = await _db.OrdenesTrabajo
            .AsNoTracking()
            .Include(o => o.Vehiculo).ThenInclude(v => v!.Cliente)
            .Where(o =>
                (desde == null || o.FechaCreacion >= desde) &&
                (hasta == null || o.FechaCreacion < FinDelDia(hasta)) &&
                (estado == null || o.Estado == estado) &&
                (vehiculoId == null || o.VehiculoId == vehiculoId))
            .OrderByDescending(o => o.FechaCreacion)
            .ToListAsync();

        // A missing vehicle or client gives empty strings, so rows never carry nulls in those
        // columns.
        return ots.Select(o => new FilaListadoOT(
            o.Id, o.Vehiculo?.Matricula ?? string.Empty, o.Vehiculo?.Cliente?.Nombre ?? string.Empty,
            o.Descripcion, o.Estado, o.FechaCreacion)).ToList();
    }

    /// <summary>Artículos activos o con stock > 0, valorados a coste.</summary>
    public async Task<List<FilaStockValorado>> ObtenerStockValoradoAsync()
    {
        // Inactive articles still appear while they hold positive stock, so stock value is not
        // hidden by deactivating an article.
        var articulos = await _db.Articulos
            .AsNoTracking()
            .Where(a => a.Activo || a.StockActual > 0m)
            .OrderBy(a => a.Referencia)
            .ToListAsync();

        // Value is rounded per row. A sum of the rows can differ from the rounded total of stock ×
        // cost.
        return articulos.Select(a => new FilaStockValorado(
            a.Referencia, a.Descripcion, a.StockActual, a.PrecioCoste,
            Impuestos.Redondear(a.StockActual * a.PrecioCoste))).ToList();
    }

    /// <summary>
    /// Rentabilidad por OT: mano de obra estimada (horas × coste/hora del técnico) +
    /// materiales a coste, frente a lo facturado al cliente. La query principal carga las
    /// líneas de las OT del rango para sumar los materiales; horas y facturas se cargan aparte.
    /// </summary>
    public async Task<List<FilaRentabilidad>> ObtenerRentabilidadTallerAsync(DateTime? desde, DateTime? hasta)
    {
        // Only the creation date of the OT is filtered. Time records and invoice lines for these
        // OTs are loaded whatever their own dates.
        var ots = await _db.OrdenesTrabajo
            .AsNoTracking()
            .Include(o => o.Vehiculo)
            .Include(o => o.Lineas).ThenInclude(l => l.Articulo)
            .AsSplitQuery()
            .Where(o =>
                (desde == null || o.FechaCreacion >= desde) &&
                (hasta == null || o.FechaCreacion < FinDelDia(hasta)))
            .ToListAsync();

        var otIds = ots.Select(o => o.Id).ToList();

        // Horas × coste/hora del operario por OT, a partir de los registros de tiempo del rango.
        var registrosTiempo = await _db.RegistrosTiempo
            .AsNoTracking()
            .Include(r => r.Operario)
            .Where(r => otIds.Contains(r.OrdenTrabajoId))
            .ToListAsync();

        // Each record's hours are multiplied by its own operator's rate. A missing operator costs
        // 0.
        var costeOperarioPorOt = registrosTiempo
            .GroupBy(r => r.OrdenTrabajoId)
            .ToDictionary(
                g => g.Key,
                g => g.Sum(r => r.HorasCalculadas * (r.Operario?.CostoHora ?? 0m)));

        // Facturado por OT = Σ subtotal de las facturas NO anuladas con línea viva de esa OT.
        // Una OT puede aparecer en varias facturas.
        var lineas = await _db.FacturasOrdenesTrabajo
            .AsNoTracking()
            .Include(fot => fot.Factura)
            .Where(fot => otIds.Contains(fot.OrdenTrabajoId) && fot.Viva)
            .ToListAsync();

        // Each live line adds the whole subtotal of its invoice. An invoice with subtotal 300 that
        // groups two OTs shows 300 on both. The shared-invoice flag at the end marks those rows.
        var facturadoPorOt = lineas
            .Where(fot => fot.Factura != null && fot.Factura.Estado != EstadoFactura.Anulada)
            .GroupBy(fot => fot.OrdenTrabajoId)
            .ToDictionary(g => g.Key, g => g.Sum(fot => fot.Factura!.Subtotal));

        // Número de OT (líneas vivas) por factura: una factura puede agrupar varias OT.
        var lineasPorFactura = await _db.FacturasOrdenesTrabajo
            .AsNoTracking()
            .Where(fot => otIds.Contains(fot.OrdenTrabajoId) && fot.Viva)
            .ToListAsync();

        var numeroOtsPorFactura = lineasPorFactura
            .GroupBy(fot => fot.FacturaId)
            .ToDictionary(g => g.Key, g => g.Count());

        // Primera factura de cada OT.
        var lineasPorOt = await _db.FacturasOrdenesTrabajo
            .AsNoTracking()
            .Where(fot => otIds.Contains(fot.OrdenTrabajoId) && fot.Viva)
            .ToListAsync();

        // One invoice per OT is kept. It is only used to decide the shared-invoice flag.
        var facturaPorOt = lineasPorOt
            .GroupBy(fot => fot.OrdenTrabajoId)
            .ToDictionary(g => g.Key, g => g.First().FacturaId);

        var filas = new List<FilaRentabilidad>();
        foreach (var o in ots)
        {
            // An OT with no time records has zero labour cost. The check below treats that as
            // unreliable if it has labour lines.
            var horasCoste = costeOperarioPorOt.GetValueOrDefault(o.Id, decimal.Zero);
            // Materiales: líneas de tipo Material de la OT por su PrecioCosteMomento (coste
            // congelado); a falta de él, el coste actual del artículo.
            var lineasMaterial = o.Lineas.Where(l => l.Tipo == TipoLineaOT.Material).ToList();
            // The cost order is: frozen line cost, then the article's current cost, then 0.
            // Example: 2 units, no frozen cost, article at 12.50 gives 25.00.
            var materiales = lineasMaterial.Sum(l => l.Cantidad * (l.PrecioCosteMomento ?? l.Articulo?.PrecioCoste ?? 0m));
            // Margen no fiable si algún material queda sin coste, o si hay líneas de mano de
            // obra pero ningún coste de horas registrado.
            var faltaCongelado = lineasMaterial.Any(l => (l.PrecioCosteMomento ?? l.Articulo?.PrecioCoste ?? 0m) <= 0m)
                                 || (horasCoste == 0m && o.Lineas.Any(l => l.Tipo == TipoLineaOT.ManoDeObra));
            var facturado = facturadoPorOt.GetValueOrDefault(o.Id, decimal.Zero);

            // The margin is rounded from unrounded parts. It can differ by a cent from the rounded
            // invoiced amount minus the rounded costs.
            filas.Add(new FilaRentabilidad(
                o.Id,
                o.Vehiculo?.Matricula ?? string.Empty,
                Impuestos.Redondear(horasCoste),
                Impuestos.Redondear(materiales),
                Impuestos.Redondear(facturado),
                Impuestos.Redondear(facturado - horasCoste - materiales),
                faltaCongelado,
                // Factura compartida: la factura de la OT agrupa más de una OT.
                facturaPorOt.TryGetValue(o.Id, out var facturaId) && numeroOtsPorFactura.GetValueOrDefault(facturaId, 1) > 1));
        }

        return filas;
    }

    /// <summary>
    /// Escribe un PDF de tabla simple (título + cabeceras + filas) y devuelve su ruta, para
    /// abrirlo con el visor del sistema. Documento generado de cero con QuestPDF (licencia
    /// comunitaria), no volcado de pantalla.
    /// </summary>
    public Task<string> GenerarPdfTablaAsync(string titulo, string[] encabezados, List<string[]> filas, string nombreArchivo)
        => Task.Run(() => GenerarPdfTabla(titulo, encabezados, filas, nombreArchivo));

    /// <summary>
    /// Synchronous version. The Community licence is set on every call, before QuestPDF renders
    /// anything. The file name carries the time to the second.
    /// </summary>
    public string GenerarPdfTabla(string titulo, string[] encabezados, List<string[]> filas, string nombreArchivo)
    {
        QuestPDF.Settings.License = LicenseType.Community;

        var ruta = Path.Combine(TallerDbContext.InformesFolder(), $"{nombreArchivo}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        // The document is rendered into the path the helper supplies, not directly into ruta.
        EscrituraAtomica.Generar(ruta, temporalPdf =>
        {
            Document.Create(documento =>
            {
                documento.Page(pagina =>
                {
                    pagina.Margin(30);
                    pagina.Header().Text(titulo).FontSize(18).Bold();
                    pagina.Content().Table(tabla =>
                    {
                        tabla.ColumnsDefinition(columnas =>
                        {
                            // There is one equal-width column per header. Cells fill the table in
                            // order, so every row needs exactly as many cells as headers or later
                            // rows shift.
                            foreach (var _ in encabezados) columnas.RelativeColumn();
                        });
                        tabla.Header(encabezado =>
                        {
                            // QuestPDF repeats the table header on each page.
                            foreach (var h in encabezados) encabezado.Cell().Text(h).Bold();
                        });
                        foreach (var fila in filas)
                            foreach (var celda in fila) tabla.Cell().Text(celda);
                    });
                });
            }).GeneratePdf(temporalPdf);
        });
        return ruta;
    }
}
