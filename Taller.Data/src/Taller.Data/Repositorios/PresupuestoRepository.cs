using System.IO;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// CRUD y ciclo de vida de los presupuestos. Calcula totales, genera su número
/// (PRE-AAAA-NNNN) y traza cada cambio de estado en el historial. Si lo
/// convierten en OT, reutiliza los datos cargados en la fila (estado Aceptado)
/// y vincula el presupuesto con la OT resultante dentro de una transacción.
/// </summary>
public class PresupuestoRepository
{
    private readonly TallerDbContext _db;
    private readonly OrdenTrabajoRepository _otRepo;
    private readonly MovimientoStockRepository _movRepo;

    public PresupuestoRepository(TallerDbContext db,
        OrdenTrabajoRepository otRepo, MovimientoStockRepository? movRepo = null)
    {
        _db = db;
        _otRepo = otRepo;
        _movRepo = movRepo ?? new MovimientoStockRepository(db);
    }

    private IQueryable<Presupuesto> ConIncludes() => _db.Presupuestos
        .Include(p => p.Cliente)
        .Include(p => p.Vehiculo)
        .Include(p => p.OrdenTrabajo)
        .Include(p => p.Lineas)
        .Include(p => p.HistorialEstados);

    // Igual que el anterior pero SOLO-LECTURA: sin change-tracking, la lista
    // solo muestra. Los cambios entran por Crear/Actualizar/EliminarAsync.
    private IQueryable<Presupuesto> ConIncludesNoTracking() => _db.Presupuestos
        .AsNoTracking()
        .Include(p => p.Cliente)
        .Include(p => p.Vehiculo)
        .Include(p => p.OrdenTrabajo)
        .Include(p => p.Lineas)
        .Include(p => p.HistorialEstados);

    /// <summary>Como mucho <see cref="LimiteLista"/>; recientes primero.</summary>
    public async Task<List<Presupuesto>> BuscarAsync(string? texto, EstadoPresupuesto? estado, int limite = LimiteLista)
    {
        var q = ConIncludesNoTracking();
        if (!string.IsNullOrWhiteSpace(texto))
        {
            var patron = BusquedaLike.Contiene(texto);
            q = q.Where(p =>
                EF.Functions.Like(p.Numero, patron, BusquedaLike.Escape) ||
                (p.Cliente != null && EF.Functions.Like(p.Cliente.Nombre, patron, BusquedaLike.Escape)) ||
                (p.Vehiculo != null && EF.Functions.Like(p.Vehiculo.Matricula, patron, BusquedaLike.Escape)));
        }
        if (estado.HasValue)
            q = q.Where(p => p.Estado == estado.Value);
        return await q.OrderByDescending(p => p.FechaEmision).Take(limite).ToListAsync();
    }

    /// <summary>Nº máximo que se muestra como lista.</summary>
    public const int LimiteLista = 300;

    public async Task<Presupuesto?> ObtenerAsync(int id) =>
        await ConIncludes().FirstOrDefaultAsync(p => p.Id == id);

    /// <summary>Guarda un presupuesto nuevo asignándole su número.</summary>
    public async Task<Presupuesto> CrearAsync(Presupuesto presupuesto, string usuario)
    {
        LicenciaGate.ExigirPuedeCrear();
        RecalcularTotales(presupuesto);
        presupuesto.HistorialEstados.Add(new CambioEstadoPresupuesto
        {
            Estado = presupuesto.Estado, Fecha = DateTime.Now, Usuario = usuario
        });

        // Si otro guardado se llevó el mismo número, se reintenta con uno nuevo,
        // esperando cada vez un poco más para no volver a chocar a la vez.
        _db.Presupuestos.Add(presupuesto);
        for (var intento = 1; ; intento++)
        {
            presupuesto.Numero = await GenerarNumeroAsync("PRE");
            try
            {
                await _db.SaveChangesAsync();
                return presupuesto;
            }
            catch (DbUpdateException ex) when (EsNumeroDuplicado(ex) && intento < 8)
            {
                await Task.Delay(40 * intento);
            }
        }
    }

    /// <summary>
    /// "Hay otro documento con ese nº" (UNIQUE de SQLite / 2601-2627 de SQL
    /// Server): la escritura nos perdió la carrera. No es un error del usuario,
    /// así que no se enseña; <c>CrearAsync</c> se reintenta con un numerador
    /// fresco. Cualquier otro error de BD sigue propagándose.
    /// </summary>
    private static bool EsNumeroDuplicado(DbUpdateException ex)
    {
        var msg = ex.InnerException?.Message ?? ex.Message;
        return msg.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("duplicate", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("2601") || msg.Contains("2627");
    }

    /// <summary>Actualiza un presupuesto editable (no convertido en OT ni aceptado/rechazado).</summary>
    /// <param name="versionOriginal">Versión que cargó quien guarda (control optimista).</param>
    /// <returns>
    /// <c>true</c> guardado; <c>false</c> presupuesto no encontrado o no editable;
    /// <see cref="DbUpdateConcurrencyException"/> si otro lo cambió antes.
    /// </returns>
    public async Task<bool> ActualizarAsync(int presupuestoId, Presupuesto cambios, int? versionOriginal = null)
    {
        var actual = await _db.Presupuestos.Include(p => p.Lineas)
            .FirstOrDefaultAsync(p => p.Id == presupuestoId);
        if (actual == null) return false;

        if (actual.Estado is EstadoPresupuesto.Aceptado or EstadoPresupuesto.Rechazado ||
            actual.OrdenTrabajoId != null)
            return false;

        actual.ClienteId = cambios.ClienteId;
        actual.VehiculoId = cambios.VehiculoId;
        actual.FechaValidez = cambios.FechaValidez;
        actual.FormaPago = cambios.FormaPago;
        actual.PorcentajeIVA = cambios.PorcentajeIVA;
        actual.Observaciones = cambios.Observaciones;

        // Las líneas nuevas vienen sin Id; se reemplazan en bloque.
        _db.LineasPresupuesto.RemoveRange(actual.Lineas);
        actual.Lineas = cambios.Lineas;
        RecalcularTotales(actual);

        // Los enlaces de aprobación pendientes quedan reemplazados: mostrarían un
        // presupuesto que ya no es el que se envió al cliente.
        var tokensPendientes = await _db.AprobacionTokens
            .Where(t => t.PresupuestoId == presupuestoId && t.Estado == EstadoAprobacion.Pendiente)
            .ToListAsync();
        foreach (var t in tokensPendientes) t.Estado = EstadoAprobacion.Caducado;

        if (versionOriginal != null)
            _db.Entry(actual).Property(p => p.Version).OriginalValue = versionOriginal.Value;
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>Cambia el estado de un presupuesto dejando traza en el historial.</summary>
    public async Task<bool> CambiarEstadoAsync(int presupuestoId, EstadoPresupuesto nuevoEstado, string usuario)
    {
        var p = await _db.Presupuestos.FindAsync(presupuestoId);
        if (p == null) return false;
        p.Estado = nuevoEstado;
        _db.CambiosEstadoPresupuesto.Add(new CambioEstadoPresupuesto
        {
            PresupuestoId = presupuestoId, Estado = nuevoEstado, Fecha = DateTime.Now, Usuario = usuario
        });
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Convierte un presupuesto (normalmente Aceptado) en una Orden de Trabajo, copiando su
    /// vehículo (y con él su cliente) y líneas, y lo marca como Aceptado vinculado a esa OT;
    /// por ese vínculo, la factura de la OT toma la forma de pago del presupuesto.
    /// La OT se guarda dentro de una transacción explícita junto con la vinculación del
    /// presupuesto, de modo que un fallo no deje la OT creada sin vínculo. Devuelve la OT.
    /// </summary>
    public async Task<OrdenTrabajo> ConvertirEnOTAsync(int presupuestoId, string usuario)
    {
        LicenciaGate.ExigirPuedeCrear();
        var p = await _db.Presupuestos.Include(x => x.Lineas)
            .FirstOrDefaultAsync(x => x.Id == presupuestoId)
            ?? throw new InvalidOperationException("Presupuesto no encontrado.");

        if (p.OrdenTrabajoId != null)
            return await _otRepo.ObtenerAsync(p.OrdenTrabajoId.Value)
                   ?? throw new InvalidOperationException("La OT vinculada ya no existe.");

        // La OT y la vinculación del presupuesto se guardan en la misma transacción.
        await using var tx = await _db.Database.BeginTransactionAsync();
        var ot = new OrdenTrabajo
        {
            // El cliente de la OT es el de su vehículo.
            VehiculoId = p.VehiculoId
                ?? throw new InvalidOperationException("El presupuesto no tiene vehículo: asígnale uno antes de pasarlo a OT."),
            Lineas = p.Lineas
                .Select((l, i) => new LineaOT
                {
                    Tipo = l.Tipo, ArticuloId = l.ArticuloId, Descripcion = l.Descripcion,
                    Cantidad = l.Cantidad, PrecioUnitario = l.PrecioUnitario,
                    TipoIVALinea = l.TipoIVALinea ?? p.PorcentajeIVA,
                    DescuentoPorcentaje = l.DescuentoPorcentaje, Subtotal = l.Subtotal, Orden = i
                })
                .ToList()
        };

        await _otRepo.CrearConTransaccionAsync(ot, usuario);

        p.OrdenTrabajoId = ot.Id;
        p.Estado = EstadoPresupuesto.Aceptado;
        p.HistorialEstados.Add(new CambioEstadoPresupuesto
        {
            Estado = EstadoPresupuesto.Aceptado, Fecha = DateTime.Now,
            Usuario = usuario + " (convertido en Orden de Trabajo)"
        });
        await _db.SaveChangesAsync();
        await tx.CommitAsync();
        return ot;
    }

    /// <summary>
    /// Elimina un presupuesto (y sus líneas e historial, en cascada). Solo se permite
    /// borrar presupuestos en borrador que todavía no se hayan convertido en OT;
    /// el resto se conserva como documento y únicamente puede rechazarse.
    /// </summary>
    public async Task<bool> EliminarAsync(int id)
    {
        var p = await _db.Presupuestos.FindAsync(id);
        if (p == null) return true;

        if (p.Estado != EstadoPresupuesto.Borrador || p.OrdenTrabajoId != null)
            return false;

        _db.Presupuestos.Remove(p);
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Caduca los presupuestos que siguen en borrador cuya fecha de validez ya pasó:
    /// pasan a Caducado con su traza en el historial. Devuelve cuántos ha marcado.
    /// </summary>
    public async Task<int> CaducarVencidosAsync(string usuario)
    {
        var hoy = DateTime.Today;
        var vencidos = await _db.Presupuestos
            .Where(p => p.Estado == EstadoPresupuesto.Borrador
                        && p.FechaValidez != null && p.FechaValidez < hoy)
            .ToListAsync();

        foreach (var p in vencidos)
        {
            p.Estado = EstadoPresupuesto.Caducado;
            _db.CambiosEstadoPresupuesto.Add(new CambioEstadoPresupuesto
            {
                PresupuestoId = p.Id, Estado = EstadoPresupuesto.Caducado,
                Fecha = DateTime.Now, Usuario = usuario
            });
        }

        if (vencidos.Count > 0)
            await _db.SaveChangesAsync();

        return vencidos.Count;
    }

    /// <summary>
    /// Crea un presupuesto nuevo copiando cliente, vehículo, forma de pago
    /// y líneas del original. Queda en borrador, listo para ajustarlo y entregarlo.
    /// Devuelve el duplicado guardado o null si no existe el original.
    /// </summary>
    public async Task<Presupuesto?> DuplicarAsync(int id, string usuario)
    {
        var original = await ObtenerAsync(id);
        if (original == null) return null;

        var duplicado = new Presupuesto
        {
            ClienteId = original.ClienteId,
            VehiculoId = original.VehiculoId,
            FechaEmision = DateTime.Now,
            // Misma vigencia que el original, contada desde hoy.
            FechaValidez = original.FechaValidez.HasValue
                ? DateTime.Today.AddDays(Math.Max(1, (original.FechaValidez.Value - original.FechaEmision).Days))
                : null,
            FormaPago = original.FormaPago,
            PorcentajeIVA = original.PorcentajeIVA,
            Observaciones = original.Observaciones,
            Estado = EstadoPresupuesto.Borrador,
            Lineas = original.Lineas.OrderBy(l => l.Orden).Select((l, i) => new LineaPresupuesto
            {
                Tipo = l.Tipo,
                ArticuloId = l.ArticuloId,
                Descripcion = l.Descripcion,
                Cantidad = l.Cantidad,
                PrecioUnitario = l.PrecioUnitario,
                DescuentoPorcentaje = l.DescuentoPorcentaje,
                TipoIVALinea = l.TipoIVALinea,
                Orden = i
            }).ToList()
        };

        return await CrearAsync(duplicado, usuario);
    }

    /// <summary>Genera el PDF del presupuesto y devuelve la ruta del fichero.</summary>
    public async Task<string> GenerarPdfAsync(int presupuestoId, DatosTaller? taller = null)
    {
        var presupuesto = await ObtenerAsync(presupuestoId)
            ?? throw new InvalidOperationException("Presupuesto no encontrado.");

        QuestPDF.Settings.License = LicenseType.Community;

        // El PDF se genera sobre un fichero temporal que EscrituraAtomica deja en rutaPdf.
        var rutaPdf = Path.Combine(TallerDbContext.DocumentosFolder(), $"Presupuesto_{presupuesto.Numero}.pdf");
        await Task.Run(() => EscrituraAtomica.Generar(rutaPdf, temporal =>
        {
        Document.Create(documento =>
        {
            documento.Page(pagina =>
            {
                pagina.Margin(30);
                pagina.Header().Column(h =>
                {
                    // Datos del taller a la izquierda y logo a la derecha; debajo, el nº del presupuesto.
                    h.Item().Row(fila =>
                    {
                        fila.RelativeItem().Column(izq =>
                        {
                            if (taller != null)
                            {
                                izq.Item().Text(taller.Nombre).Bold().FontSize(14);
                                if (!string.IsNullOrWhiteSpace(taller.NifCif)) izq.Item().Text($"NIF/CIF: {taller.NifCif}").FontSize(10);
                                if (!string.IsNullOrWhiteSpace(taller.Direccion)) izq.Item().Text(taller.Direccion).FontSize(10);
                                if (!string.IsNullOrWhiteSpace(taller.Telefono)) izq.Item().Text($"Tel: {taller.Telefono}").FontSize(10);
                            }
                        });
                        if (taller?.LogoPath != null && File.Exists(taller.LogoPath))
                            fila.ConstantItem(80).Image(taller.LogoPath);
                    });
                    h.Item().PaddingTop(6).Text($"PRESUPUESTO  {presupuesto.Numero}").Bold().FontSize(16).FontColor(Colors.Grey.Darken2);
                });

                pagina.Content().Column(columna =>
                {
                    columna.Item().PaddingTop(10).Row(fila =>
                    {
                        fila.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Cliente:").FontSize(10).Bold();
                            c.Item().Text(presupuesto.Cliente?.Nombre ?? string.Empty);
                            if (presupuesto.Vehiculo != null)
                                c.Item().Text($"Vehículo: {presupuesto.Vehiculo.Matricula} — {presupuesto.Vehiculo.Marca} {presupuesto.Vehiculo.Modelo}").FontSize(10);
                        });
                        fila.RelativeItem().Column(c =>
                        {
                            c.Item().Text($"Fecha: {presupuesto.FechaEmision:dd/MM/yyyy}").FontSize(10);
                            if (presupuesto.FechaValidez.HasValue)
                                c.Item().Text($"Válido hasta: {presupuesto.FechaValidez:dd/MM/yyyy}").FontSize(10);
                            c.Item().Text($"Forma de pago: {presupuesto.FormaPago}").FontSize(10);
                        });
                    });

                    columna.Item().PaddingTop(12).Table(tabla =>
                    {
                        tabla.ColumnsDefinition(columnas =>
                        {
                            columnas.RelativeColumn(4);
                            columnas.RelativeColumn(1);
                            columnas.RelativeColumn(1);
                            columnas.ConstantColumn(45);
                            columnas.RelativeColumn(1);
                        });

                        tabla.Header(enc =>
                        {
                            enc.Cell().Text("Descripción").Bold();
                            enc.Cell().AlignRight().Text("Cantidad").Bold();
                            enc.Cell().AlignRight().Text("Precio").Bold();
                            enc.Cell().AlignRight().Text("Dto.%").Bold();
                            enc.Cell().AlignRight().Text("Subtotal").Bold();
                        });

                        foreach (var l in presupuesto.Lineas.OrderBy(l => l.Orden))
                        {
                            tabla.Cell().Text(l.Descripcion);
                            tabla.Cell().AlignRight().Text(l.Cantidad.ToString("0.##"));
                            tabla.Cell().AlignRight().Text(l.PrecioUnitario.ToString("0.00"));
                            tabla.Cell().AlignRight().Text(l.DescuentoPorcentaje > 0 ? l.DescuentoPorcentaje.ToString("0.##") + "%" : "—");
                            tabla.Cell().AlignRight().Text(l.Subtotal.ToString("0.00") + " €");
                        }
                    });

                    columna.Item().PaddingTop(10).AlignRight().Text($"Subtotal: {presupuesto.Subtotal:0.00} €");
                    // Una cuota por tipo de IVA distinto (ver Impuestos.Desglosar).
                    foreach (var grupo in Impuestos.Desglosar(presupuesto.Lineas, presupuesto.PorcentajeIVA))
                        columna.Item().AlignRight().Text($"IVA ({grupo.Tipo:0.##}%) sobre {grupo.BaseImponible:0.00} €: {grupo.Cuota:0.00} €");
                    columna.Item().AlignRight().Text($"TOTAL: {presupuesto.Total:0.00} €").Bold().FontSize(14);
                });
            });
        }).GeneratePdf(temporal);
        }));

        return rutaPdf;
    }

    /// <summary>Número siguiente con formato PRE-AAAA-NNNN, tomando el máximo real del año.</summary>
    private async Task<string> GenerarNumeroAsync(string prefijo)
    {
        var anio = DateTime.Now.Year;
        var prefijoAnio = $"{prefijo}-{anio}-";
        var numeros = await _db.Presupuestos.Where(p => p.Numero.StartsWith(prefijoAnio)).Select(p => p.Numero).ToListAsync();
        var max = numeros.Select(n => int.TryParse(n.Split('-').Last(), out var v) ? v : 0).DefaultIfEmpty(0).Max();
        return $"{prefijoAnio}{(max + 1):D4}";
    }

    /// <summary>
    /// Calcula el subtotal de cada línea y las cuotas de IVA por tipo con el mismo
    /// cálculo que los informes (<see cref="Impuestos"/>). <c>PorcentajeIVA</c> es el
    /// tipo que se aplica a las líneas sin tipo propio.
    /// </summary>
    private static void RecalcularTotales(Presupuesto presupuesto)
    {
        foreach (var l in presupuesto.Lineas)
            l.Subtotal = Impuestos.SubtotalLinea(l);
        presupuesto.Subtotal = presupuesto.Lineas.Sum(l => l.Subtotal);
        presupuesto.TotalIVA = Impuestos.Desglosar(presupuesto.Lineas, presupuesto.PorcentajeIVA).Sum(d => d.Cuota);
        presupuesto.Total = presupuesto.Subtotal + presupuesto.TotalIVA;
    }
}
