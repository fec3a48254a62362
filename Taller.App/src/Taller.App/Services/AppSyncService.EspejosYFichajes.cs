/*
 * Builds the read-only snapshots that the mobile API sends as JSON, and handles the operators'
 * time-clock actions. The client mirror and the work-order list both call
 * HistorialPorVehiculoAsync, which returns a map from vehicle Id to short summaries of that
 * vehicle's past closed jobs. FicharAsync toggles an operator's clock-in on a work order and
 * closes another open entry first. ConsolidarFichajesAsync closes every open entry at once, and
 * both of these go through CerrarFichaje to set the end time and hours. Read queries use
 * AsNoTracking, while the clocking methods load tracked RegistroTiempo rows so that
 * SaveChangesAsync persists their edits.
 */
using Microsoft.EntityFrameworkCore;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

/// <summary>
/// Lee las tablas necesarias para la API móvil y devuelve objetos anónimos serializables a JSON.
/// </summary>
public partial class AppSyncService
{
    // ──────────────────────────────────────────────
    // VEHICULOS
    // ──────────────────────────────────────────────
    public static async Task<object[]> ConstruirEspejoClientesAsync(TallerDbContext db)
    {
        // Every vehicle is loaded, not only those of some clients, so the history below is fetched
        // for the whole fleet in one query.
        var lista = await db.Vehiculos.AsNoTracking()
            .Select(v => new { v.Id, v.ClienteId, v.Matricula, v.Marca, v.Modelo, v.Anio, v.Km })
            .ToListAsync();

        // Vehicles with no closed jobs get no key in the returned dictionary, so lookups below
        // fall back to an empty array.
        var historial = await HistorialPorVehiculoAsync(db, lista.Select(v => v.Id).ToList());

        // Clients are sorted by name in the database, and the returned array keeps that order.
        var clientes = await db.Clientes.AsNoTracking()
            .Select(c => new { c.Id, c.Nombre, c.Telefono, c.Email })
            .OrderBy(c => c.Nombre)
            .ToListAsync();

        // Groups vehicles by owner for lookup while building each client; a client with no
        // vehicles has no key.
        var cochesPorCliente = lista.GroupBy(v => v.ClienteId)
            .ToDictionary(g => g.Key, g => g.ToArray());

        // The cast to object lets the two branches of the conditional have different array types;
        // clients without vehicles get an empty array.
        return clientes.Select(c => new
        {
            c.Id,
            c.Nombre,
            c.Telefono,
            c.Email,
            Vehiculos = cochesPorCliente.TryGetValue(c.Id, out var v)
                ? v.Select(x => new {
                    x.Id, x.Matricula, x.Marca, x.Modelo, x.Anio, x.Km,
                    TrabajosAnteriores = historial.TryGetValue(x.Id, out var h) ? h : Array.Empty<TrabajoAnteriorResumen>()
                }).ToArray()
                : (object)Array.Empty<object>()
        }).ToArray<object>();
    }

    // ──────────────────────────────────────────────
    // ORDENES DE TRABAJO
    // ──────────────────────────────────────────────
    public static async Task<object> OrdenesTrabajoTodasAsync(TallerDbContext db)
    {
        // Only the 1000 most recently created orders are returned. Vehicle, client, assigned
        // operators and lines with their article are loaded eagerly because ArmarOtParaApp reads
        // all of them.
        var lista = await db.OrdenesTrabajo
            .AsNoTracking()
            .Include(o => o.Vehiculo).ThenInclude(v => v!.Cliente)
            .Include(o => o.Operarios).ThenInclude(oo => oo.Operario)
            .Include(o => o.Lineas).ThenInclude(l => l.Articulo)
            .OrderByDescending(o => o.FechaCreacion)
            .Take(1000)
            .ToListAsync();

        // Histories for all listed vehicles come from one query rather than one query per order.
        var vehiculoIds = lista.Select(o => o.VehiculoId).Distinct().ToList();
        var historialPorVehiculo = await HistorialPorVehiculoAsync(db, vehiculoIds);

        var otIds = lista.Select(o => o.Id).ToList();

        // Fichajes: mapa OT → IDs de operarios que han fichado + mapa OT → [(operarioId, desde)] de sesiones activas
        var fichajesRaw = (await db.RegistrosTiempo
            .AsNoTracking()
            .Where(f => otIds.Contains(f.OrdenTrabajoId) && f.HoraInicio != null)
            .Select(f => new { f.OrdenTrabajoId, f.OperarioId, f.Fecha, f.HoraInicio, f.HoraFin })
            .ToListAsync())
            .Select(f => new { f.OrdenTrabajoId, f.OperarioId, Desde = f.Fecha.Date + f.HoraInicio!.Value, Hasta = f.HoraFin });
        // Distinct collapses repeated entries, so an operator who clocked in three times on one
        // order appears once in FichadoPorIds.
        var fichajesPorOt = fichajesRaw.Select(f => new { f.OrdenTrabajoId, f.OperarioId }).Distinct()
            .GroupBy(x => x.OrdenTrabajoId).ToDictionary(g => g.Key, g => g.Select(x => x.OperarioId).ToArray());
        // Entries with no end time are sessions still open. Their start is rebuilt as Fecha at
        // midnight plus HoraInicio; for example, HoraInicio 08:30 gives 08:30 on that day.
        var fichajesDesdePorOt = fichajesRaw.Where(f => f.Hasta == null)
            .GroupBy(x => x.OrdenTrabajoId)
            .ToDictionary(g => g.Key, g => g.Select(x => new FichajeEnCurso(x.OperarioId, x.Desde)).ToArray());

        // Nombres de operarios para mostrar en la app
        var operariosIds = lista.SelectMany(o => o.Operarios.Select(x => x.OperarioId)).Distinct().ToList();
        // Names are fetched only for operators assigned to the orders, so someone who clocked in
        // without being assigned shows in FichadoPorIds but not in OperariosNombres.
        var nombres = await db.Operarios
            .AsNoTracking()
            .Where(x => operariosIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Nombre })
            .ToDictionaryAsync(x => x.Id, x => x.Nombre);

        return lista.Select(o => ArmarOtParaApp(o, nombres, historialPorVehiculo, fichajesPorOt, fichajesDesdePorOt)).ToList();
    }

    /// <summary>La OT tal como la lee la app del móvil.</summary>
    private static object ArmarOtParaApp(OrdenTrabajo o, Dictionary<int, string> nombres,
        Dictionary<int, TrabajoAnteriorResumen[]> historialPorVehiculo, Dictionary<int, int[]> fichajesPorOt,
        Dictionary<int, FichajeEnCurso[]> fichajesDesdePorOt)
    {
        // History drops the order itself and keeps at most five of the vehicle's ten summaries.
        // FichadoDesde is null, not empty, when nobody is clocked in. Total is zero for an order
        // with no lines, and OperariosNombres skips operators whose name was not found.
        return new
        {
            o.Id,
            Estado = o.Estado.ToString(),
            o.Descripcion,
            o.NotasInternas,
            TipoTrabajo = o.TipoTrabajo.ToString(),
            o.EsGarantia,
            o.EsperandoPieza,
            o.PendienteAprobacion,
            TrabajosAnteriores = historialPorVehiculo.TryGetValue(o.VehiculoId, out var h)
                ? h.Where(x => x.Id != o.Id).Take(5).Select(x => new { x.Id, x.Fecha, x.DescripcionCorta, x.ImporteTotal }).ToArray()
                : Array.Empty<object>(),
            o.NotaEsperaPieza,
            o.DesdeEsperaPieza,
            Matricula          = o.Vehiculo?.Matricula,
            MarcaModelo        = o.Vehiculo?.MarcaModelo,
            KmEntrada          = o.KmEntrada,
            KmVehiculo         = o.Vehiculo?.Km,
            ClienteNombre      = o.Vehiculo?.Cliente?.Nombre,
            ClienteTelefono    = o.Vehiculo?.Cliente?.Telefono,
            o.FechaCreacion,
            o.FechaEntregaEstimada,
            Total       = o.Lineas.Sum(l => l.Subtotal),
            OperarioIds = o.Operarios.Select(x => x.OperarioId).ToArray(),
            FichadoPorIds = fichajesPorOt.TryGetValue(o.Id, out var fp) ? fp : Array.Empty<int>(),
            FichadoDesde  = fichajesDesdePorOt.TryGetValue(o.Id, out var fd) ? fd : null,
            OperariosNombres = string.Join(", ",
                o.Operarios.Select(x => nombres.TryGetValue(x.OperarioId, out var n) ? n : "").Where(n => !string.IsNullOrEmpty(n))),
            Lineas = o.Lineas.OrderBy(l => l.Id).Select(l => new
            {
                l.Descripcion,
                Referencia = l.Articulo?.Referencia,
                l.Cantidad,
                l.PrecioUnitario
            }).ToArray()
        };
    }

    // ──────────────────────────────────────────────
    // FICHAR — el operario marca su entrada o salida
    // ──────────────────────────────────────────────
    public static async Task<object> FicharAsync(TallerDbContext db, int operarioId, int ordenTrabajoId)
    {
        // A missing operator or order throws InvalidOperationException before anything is written.
        var operario = await db.Operarios.AsNoTracking().FirstOrDefaultAsync(o => o.Id == operarioId);
        if (operario == null) throw new InvalidOperationException("El operario no existe.");

        var ot = await db.OrdenesTrabajo.AsNoTracking().FirstOrDefaultAsync(o => o.Id == ordenTrabajoId);
        if (ot == null) throw new InvalidOperationException("La OT no existe.");

        // ¿Tiene fichaje abierto en esta OT?
        var abierto = await db.RegistrosTiempo
            .FirstOrDefaultAsync(f => f.OperarioId == operarioId
                                   && f.OrdenTrabajoId == ordenTrabajoId
                                   && f.HoraInicio != null && f.HoraFin == null);

        // If there is no open entry on this order, the call is a clock-in and returns estado
        // false. Otherwise it is a clock-out and returns estado true.
        if (abierto == null)
        {
            // Entrada: si está fichado en otra OT, cerrarla automáticamente
            var otroAbierto = await db.RegistrosTiempo
                .FirstOrDefaultAsync(f => f.OperarioId == operarioId && f.HoraInicio != null && f.HoraFin == null);
            // The query can only match another order here, since none is open on this one. The row
            // is tracked, so the SaveChangesAsync below also stores its closing.
            if (otroAbierto != null)
                CerrarFichaje(otroAbierto, DateTime.Now);

            var ahora = DateTime.Now;
            // Date and time of day are stored separately, and readers rebuild the start as Fecha
            // plus HoraInicio.
            db.RegistrosTiempo.Add(new RegistroTiempo { OperarioId = operarioId, OrdenTrabajoId = ordenTrabajoId, Fecha = ahora.Date, HoraInicio = ahora.TimeOfDay });

            // Pasar la OT a EnCurso si estaba en Pendiente
            if (ot.Estado is EstadoOT.Pendiente)
            {
                // The order was read without tracking, so a tracked copy is loaded to change its
                // state.
                var otEnMemoria = await db.OrdenesTrabajo.FirstOrDefaultAsync(o => o.Id == ordenTrabajoId);
                if (otEnMemoria != null)
                {
                    otEnMemoria.Estado = EstadoOT.EnCurso;
                    db.OrdenesTrabajo.Update(otEnMemoria);
                }
            }

            // One save persists the closed entry, the new entry and the state change together.
            await db.SaveChangesAsync();
            return new { operario = operario.Nombre, estado = false };
        }
        else
        {
            // Salida: cerrar fichaje
            CerrarFichaje(abierto, DateTime.Now);
            await db.SaveChangesAsync();

            return new { operario = operario.Nombre, estado = true };
        }
    }

    // ──────────────────────────────────────────────
    // CONSOLIDAR — cerrar los fichajes del móvil y dejar sus horas en el RegistroTiempo
    // ──────────────────────────────────────────────
    public static async Task<object> ConsolidarFichajesAsync(TallerDbContext db)
    {
        // Cerrar fichajes abiertos antes de consolidar
        var abiertos = await db.RegistrosTiempo.Where(f => f.HoraInicio != null && f.HoraFin == null).ToListAsync();
        // A single timestamp is used for every close, so all entries end at the same moment and
        // the source label carries that day.
        var ahora = DateTime.Now;
        foreach (var f in abiertos) CerrarFichaje(f, ahora);

        var fuente = $"Fichado móvil {ahora:dd/MM/yyyy}";
        foreach (var f in abiertos)
        {
            // This recomputes the duration from the same moment and overwrites the hours from
            // CerrarFichaje, rounding minutes up. For example, 90.2 minutes becomes 91/60, about
            // 1.5167 h, where CerrarFichaje had stored 1.50.
            var desde = f.Fecha.Date + f.HoraInicio!.Value;
            var hasta = ahora;
            var duracion = hasta - desde;
            // Entries shorter than a minute keep CerrarFichaje's hours and get no description or
            // user, but they stay closed and are still counted.
            if (duracion.TotalSeconds < 60) continue; // ignorar fichajes tan cortos que no sirven

            f.HorasCalculadas = Math.Ceiling((decimal)duracion.TotalMinutes) / 60m;
            // The ??= operator keeps any description or user that an entry already has.
            f.Descripcion ??= "Fichado desde app móvil";
            f.Usuario ??= fuente;
        }

        await db.SaveChangesAsync();

        return new { consolidados = abiertos.Count };
    }

    /// <summary>Cierra un fichaje abierto a la hora dada y deja sus horas calculadas.</summary>
    private static void CerrarFichaje(RegistroTiempo f, DateTime ahora)
    {
        // Only the time of day is stored as the end, and the entry keeps its start Fecha.
        f.HoraFin = ahora.TimeOfDay;
        // Hours run from the start to ahora, with negatives clamped to zero and the result rounded
        // to two decimals. For example, a start of 08:00 and ahora of 10:20 gives 2.3333, stored
        // as 2.33.
        var horas = (decimal)(ahora - (f.Fecha.Date + f.HoraInicio!.Value)).TotalHours;
        f.HorasCalculadas = Math.Round(Math.Max(0m, horas), 2);
    }

    // ──────────────────────────────────────────────
    // HISTORIAL DE TRABAJOS POR VEHICULO
    // ──────────────────────────────────────────────
    /// <summary>Los últimos trabajos cerrados/facturados de cada vehículo, con su fecha y un
    /// resumen corto de la descripción + líneas + importe. Lo usa la app del móvil para que el
    /// técnico vea en segundos qué se ha hecho con ese coche en el pasado.</summary>
    private static async Task<Dictionary<int, TrabajoAnteriorResumen[]>> HistorialPorVehiculoAsync(TallerDbContext db, IEnumerable<int> vehiculoIds)
    {
        var ids = vehiculoIds.Distinct().ToList();
        // Returns an empty dictionary without querying when there are no vehicle Ids.
        if (ids.Count == 0) return new Dictionary<int, TrabajoAnteriorResumen[]>();

        // Only Finalizado, Entregado and Facturado orders count. FechaCierre is the latest
        // state-change date, or null if there is none. The nullable sum makes an order without
        // lines total 0. OpPrincipal is the operator with the most estimated hours. Sorting by Id
        // descending puts newer orders first within each vehicle.
        var ots = await db.OrdenesTrabajo
            .Where(o => ids.Contains(o.VehiculoId)
                     && (o.Estado == EstadoOT.Finalizado
                         || o.Estado == EstadoOT.Entregado
                         || o.Estado == EstadoOT.Facturado))
            .Select(o => new
            {
                o.Id,
                o.VehiculoId,
                o.Descripcion,
                FechaCierre = o.HistorialEstados.Max(c => (DateTime?)c.Fecha),
                o.FechaCreacion,
                o.FechaEntregaEstimada,
                ImporteTotal = o.Lineas.Sum(l => (decimal?)l.Subtotal) ?? 0m,
                NLineas = o.Lineas.Count(),
                OpPrincipal = o.Operarios
                    .OrderByDescending(x => (double)x.HorasEstimadas) // SQLite no ordena por decimal
                    .Select(x => x.Operario != null ? x.Operario.Nombre : null)
                    .FirstOrDefault()
            })
            .OrderByDescending(o => o.Id)
            .ToListAsync();

        var dict = new Dictionary<int, TrabajoAnteriorResumen[]>();
        foreach (var g in ots.GroupBy(o => o.VehiculoId))
        {
            // Keeps the first ten per vehicle, which are the ten highest order Ids.
            dict[g.Key] = g.Take(10).Select(o =>
            {
                // The date comes from FechaCierre, then the estimated delivery date, then the
                // creation date.
                var fecha = o.FechaCierre ?? o.FechaEntregaEstimada ?? o.FechaCreacion;
                string resumen;
                // A description over 60 characters is cut to 57 plus "...", so 75 characters
                // become 60. An empty description falls back to the line count or a fixed text.
                var desc = (o.Descripcion ?? "").Trim();
                if (desc.Length > 0)
                    resumen = desc.Length > 60 ? desc[..57] + "..." : desc;
                else if (o.NLineas > 0)
                    resumen = $"{o.NLineas} línea(s)";
                else
                    resumen = "Trabajo sin descripción";

                // A principal operator named exactly "Mecánico" gets the wrench tag only when the
                // order has lines; otherwise the tag is the upper-cased first word of the name, so
                // "ana lópez" gives "[ANA]".
                if (o.OpPrincipal == "Mecánico" && o.NLineas > 0)
                    resumen = $"[🔧] {resumen}";
                else if (!string.IsNullOrWhiteSpace(o.OpPrincipal))
                    resumen = $"[{o.OpPrincipal?.Split(' ')[0].ToUpperInvariant()}] {resumen}";

                return new TrabajoAnteriorResumen(o.Id, fecha.ToString("dd/MM/yyyy"), resumen, o.ImporteTotal);
            }).ToArray();
        }
        return dict;
    }

    /// <summary>
    /// The per-job summary shared by the client mirror and the work-order list.
    /// </summary>
    private sealed record TrabajoAnteriorResumen(int Id, string Fecha, string DescripcionCorta, decimal ImporteTotal);
}
