using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

public class ControlTiemposRepository
{
    private readonly TallerDbContext _db;

    public ControlTiemposRepository(TallerDbContext db) => _db = db;

    // ── Operación estratégica: control real de tiempos ──────────────────────

    /// <summary>Máximo de horas imputables a un solo apunte de tiempo.</summary>
    public const decimal MaxHorasPorApunte = 16m;

    /// <summary>Máximo de horas que un operario puede tener fichadas en un día.</summary>
    public const decimal MaxHorasPorDia = 12m;

    /// <summary>Jornada por defecto de un operario, para recortar el fichaje que
    /// se olvida abierto.</summary>
    private const decimal HorasJornadaPorDefecto = 8m;

    /// <summary>
    /// Registra un apunte de tiempo ya CERRADO. Las horas se calculan del rango
    /// cuando hay hora de inicio y de fin; si no, valen lo introducido. Lanza si el
    /// resultado supera lo que un operario puede imputar en un apunte o en un día.
    /// </summary>
    public async Task<RegistroTiempo> RegistrarTiempoAsync(int ordenTrabajoId, int operarioId,
        DateTime fecha, TimeSpan? horaInicio, TimeSpan? horaFin, decimal? horasManual,
        string? descripcion, string? usuario = null, bool cruzaMedianoche = false)
    {
        decimal horas;

        if (horaInicio.HasValue && horaFin.HasValue)
        {
            var duracion = horaFin.Value - horaInicio.Value;
            // A negative span only happens when the end time is earlier than the start time on the
            // clock.
            if (duracion < TimeSpan.Zero)
            {
                // Salvo que se marque, un fin anterior al inicio es un error de
                // captura y se avisa. Si el trabajo cruzó la medianoche, se permite.
                if (!cruzaMedianoche)
                    throw new InvalidOperationException(
                        "La hora de fin es anterior a la de inicio. Si el trabajo cruzó la medianoche, márcalo expresamente; si no, corrige las horas.");

                // Example: 22:00 to 02:00 gives −20 h, and adding 24 gives 4 h.
                duracion += TimeSpan.FromHours(24);
            }
            horas = Impuestos.Redondear((decimal)duracion.TotalHours);
        }
        else
        {
            // The manual hours are used only when either time is missing. A null value becomes 0
            // and is rejected just below.
            horas = Impuestos.Redondear(horasManual ?? 0m);
        }

        if (horas <= 0)
            throw new InvalidOperationException("Las horas deben ser mayores que cero.");

        if (horas > MaxHorasPorApunte)
            throw new InvalidOperationException(
                $"{horas:0.##} h en un solo apunte no es plausible (máximo {MaxHorasPorApunte}). " +
                "Revisa las horas o parte el trabajo en varios apuntes.");

        // The check uses the machine's local date.
        if (fecha.Date > DateTime.Today)
            throw new InvalidOperationException("No se pueden fichar horas con fecha futura.");

        // Si el rango se cruza con otro fichaje del mismo operario ese día, se avisa y
        // no se guarda. Se traen los fichajes de la fecha y se comparan en memoria.
        if (horaInicio.HasValue && horaFin.HasValue)
        {
            // The midnight shift is applied to both ranges so they are compared on the same 0–48 h
            // scale.
            var finNuevo = horaFin.Value < horaInicio.Value ? horaFin.Value + TimeSpan.FromHours(24) : horaFin.Value;

            // Only closed, timed entries on the same date are compared. Open entries and
            // manual-hours entries never count as overlaps.
            var candidatos = await _db.RegistrosTiempo.AsNoTracking()
                .Where(r => r.OperarioId == operarioId && r.Fecha == fecha.Date && r.HoraInicio != null && r.HoraFin != null)
                .Select(r => new { r.OrdenTrabajoId, r.HoraInicio, r.HoraFin })
                .ToListAsync();

            var solapado = candidatos.FirstOrDefault(r =>
            {
                var finOtro = r.HoraFin!.Value < r.HoraInicio!.Value ? r.HoraFin.Value + TimeSpan.FromHours(24) : r.HoraFin.Value;
                // Ranges are half-open: 10:00–12:00 followed by 12:00–14:00 is allowed, but
                // 10:00–12:00 and 11:30–13:00 is not.
                return horaInicio.Value < finOtro && r.HoraInicio!.Value < finNuevo;
            });

            if (solapado != null)
                throw new InvalidOperationException(
                    $"Ese operario ya tiene fichado de {solapado.HoraInicio:hh\\:mm} a {solapado.HoraFin:hh\\:mm} " +
                    $"en la OT #{solapado.OrdenTrabajoId}. El mismo rato no se puede cobrar dos veces.");
        }

        // Tope del día: el mismo operario no puede tener más de 12 h en una fecha.
        var horasFichadas = await _db.RegistrosTiempo.AsNoTracking()
            .Where(r => r.OperarioId == operarioId && r.Fecha == fecha.Date)
            .Select(r => r.HorasCalculadas)
            .ToListAsync();
        // Open entries still add 0 here, because their HorasCalculadas is 0 until they are closed.
        var horasDelDia = horasFichadas.Sum();

        // Example: with 9 h already booked, adding 4 h gives 13 h and is rejected. Exactly 12 h is
        // allowed.
        if (horasDelDia + horas > MaxHorasPorDia)
            throw new InvalidOperationException(
                $"Ese operario ya tiene {horasDelDia:0.##} h fichadas el {fecha:dd/MM/yyyy}; con estas {horas:0.##} h suman {horasDelDia + horas:0.##} h en un solo dia " +
                $"(maximo {MaxHorasPorDia}). Revisa si alguno de los apuntes esta repetido.");

        // HorasManual is stored as typed even when the hours came from the time range.
        // HorasCalculadas is the value that counts.
        var registro = new RegistroTiempo
        {
            OrdenTrabajoId = ordenTrabajoId,
            OperarioId = operarioId,
            Fecha = fecha.Date,
            HoraInicio = horaInicio,
            HoraFin = horaFin,
            HorasManual = horasManual,
            HorasCalculadas = horas,
            Descripcion = descripcion,
            Usuario = usuario
        };

        _db.RegistrosTiempo.Add(registro);
        await _db.SaveChangesAsync();
        return registro;
    }

    // ── Fichaje por jornada (QR en nave): entrada y salida ───────────────────

    /// <summary>
    /// Fichaje ABIERTO del operario en esa OT (sin hora de fin), o null.
    /// </summary>
    public async Task<RegistroTiempo?> ObtenerFichajeAbiertoAsync(int ordenTrabajoId, int operarioId)
        => await _db.RegistrosTiempo.FirstOrDefaultAsync(r =>
            r.OrdenTrabajoId == ordenTrabajoId && r.OperarioId == operarioId
            && r.HoraInicio != null && r.HoraFin == null);

    /// <summary>
    /// Fichaje ABIERTO del operario en CUALQUIER OT (la/s que esté ejecutando ahora
    /// mismo), o null. Es la base del botón "Entrar/Salir" del QR del operario: el
    /// operario no elige OT, le pasamos a la que tiene encima.
    /// </summary>
    public async Task<RegistroTiempo?> ObtenerFichajeAbiertoDeOperarioAsync(int operarioId)
        => (await _db.RegistrosTiempo
                .Include(r => r.OrdenTrabajo).ThenInclude(ot => ot!.Vehiculo)
                .Where(r => r.OperarioId == operarioId && r.HoraInicio != null && r.HoraFin == null)
                .ToListAsync())
           .OrderByDescending(r => r.Fecha)
           .ThenByDescending(r => r.HoraInicio!.Value)
           .FirstOrDefault();

    /// <summary>
    /// ENTRADA: abre un fichaje del operario en la OT. Si el operario ya tiene un
    /// fichaje abierto (en cualquier OT), se devuelve ese y no se abre otro.
    /// </summary>
    public async Task<RegistroTiempo> FicharEntradaAsync(int ordenTrabajoId, int operarioId)
    {
        // Ya tiene un fichaje abierto en otro trabajo: se devuelve SIN tocarlo.
        var yaAbierto = await ObtenerFichajeAbiertoDeOperarioAsync(operarioId);
        // The open entry may belong to a different OT, so callers have to compare OrdenTrabajoId
        // to know whether a new entry was opened.
        if (yaAbierto != null)
            return yaAbierto;

        var ahora = DateTime.Now;
        var registro = new RegistroTiempo
        {
            OrdenTrabajoId = ordenTrabajoId,
            OperarioId = operarioId,
            Fecha = ahora.Date,
            HoraInicio = ahora.TimeOfDay,
            HoraFin = null,
            HorasCalculadas = 0m   // se calcula al fichar la salida
        };
        _db.RegistrosTiempo.Add(registro);
        await _db.SaveChangesAsync();
        return registro;
    }

    /// <summary>
    /// SALIDA: cierra el fichaje abierto y deja las horas calculadas. Devuelve false
    /// si no había fichaje abierto que cerrar.
    /// </summary>
    public async Task<bool> FicharSalidaAsync(int ordenTrabajoId, int operarioId)
    {
        var abierto = await ObtenerFichajeAbiertoAsync(ordenTrabajoId, operarioId);
        if (abierto == null) return false;

        var fin = DateTime.Now;
        // Date and start time are rebuilt into a full instant, so an entry opened at 22:00 and
        // closed at 06:00 the next day counts 8 h.
        var inicio = abierto.Fecha.Date + abierto.HoraInicio!.Value;
        var duracion = fin - inicio;
        // A clock set back could give a negative span. It counts as 0 instead.
        if (duracion < TimeSpan.Zero) duracion = TimeSpan.Zero;

        // Un fichaje que se olvidó abierto contaría las horas hasta que alguien lo
        // cerrara. Por encima de lo que dura una jornada se recorta y queda marcado
        // para revisar.
        //
        // La jornada se coge del operario (HorasJornada), no es un número fijo;
        // si no la tiene, vale la jornada por defecto.
        var horas = Impuestos.Redondear((decimal)duracion.TotalHours);
        // The nullable cast makes a missing operario return null, so the default workday applies.
        var jornada = (await _db.Operarios.Where(o => o.Id == operarioId)
                                          .Select(o => (decimal?)o.HorasJornada).FirstOrDefaultAsync()) ?? HorasJornadaPorDefecto;
        // A zero or negative workday would trim every entry to nothing, so the default is used
        // instead.
        if (jornada <= 0) jornada = HorasJornadaPorDefecto;
        // Example: 10.5 h open against an 8 h workday is stored as 8 h and flagged for review.
        if (horas > jornada)
        {
            abierto.PendienteRevision = true;
            abierto.Descripcion = string.IsNullOrWhiteSpace(abierto.Descripcion)
                ? $"⚠ Fichaje sin cerrar: se contaron {horas:0.##} h y se recortaron a {jornada:0.##}. Confirma la hora real."
                : $"{abierto.Descripcion} · ⚠ recortado de {horas:0.##} h a {jornada:0.##}";
            horas = jornada;
        }

        abierto.HoraFin = DateTime.Now.TimeOfDay;
        abierto.HorasCalculadas = horas;

        await _db.SaveChangesAsync();
        return true;
    }

    public async Task<List<RegistroTiempo>> ObtenerPorOrdenAsync(int ordenTrabajoId)
        => await _db.RegistrosTiempo
            .AsNoTracking()
            .Include(r => r.Operario)
            .Where(r => r.OrdenTrabajoId == ordenTrabajoId)
            .OrderBy(r => r.Fecha)
            .ToListAsync();

    public async Task<List<ComparativaOperario>> ObtenerComparativaAsync(int ordenTrabajoId)
    {
        // Only assigned operarios appear. Hours logged by operarios who are not assigned to the OT
        // are left out of the comparison.
        var asignaciones = await _db.OrdenesTrabajoOperarios
            .AsNoTracking()
            .Include(oto => oto.Operario)
            .Where(oto => oto.OrdenTrabajoId == ordenTrabajoId)
            .ToListAsync();

        var registros = await _db.RegistrosTiempo
            .AsNoTracking()
            .Where(r => r.OrdenTrabajoId == ordenTrabajoId)
            .ToListAsync();

        // OperarioId es int en ambas tablas. Agrupamos por ese id directamente.
        var horasReales = registros
            .GroupBy(r => r.OperarioId)
            .Select(g => new
            {
                OperarioId = g.Key,
                Horas = g.Sum(r => r.HorasCalculadas),
                Pendientes = g.Where(r => r.PendienteRevision).Sum(r => r.HorasCalculadas)
            })
            .ToList();

        return asignaciones.Select(a =>
        {
            var real = horasReales.FirstOrDefault(h => h.OperarioId == a.OperarioId);
            return new ComparativaOperario(
                a.OperarioId,
                a.Operario?.Nombre ?? string.Empty,
                a.HorasEstimadas,
                real?.Horas ?? 0m,
                a.Operario?.PrecioHoraVenta ?? 0m,
                real?.Pendientes ?? 0m);
        }).ToList();
    }

    public async Task<RentabilidadOT> ObtenerRentabilidadAsync(int ordenTrabajoId)
    {
        var registros = await _db.RegistrosTiempo
            .AsNoTracking()
            .Include(r => r.Operario)
            .Where(r => r.OrdenTrabajoId == ordenTrabajoId)
            .ToListAsync();

        // A record without an operario adds no cost.
        var costeHoras = registros.Sum(r => r.HorasCalculadas * (r.Operario?.CostoHora ?? 0m));

        // Ingresos: total de las facturas vivas vinculadas a la OT, sin contar las anuladas.
        var vinculadas = await _db.FacturasOrdenesTrabajo
            .AsNoTracking()
            .Where(fot => fot.OrdenTrabajoId == ordenTrabajoId && fot.Viva)
            .Include(fot => fot.Factura)
            .ToListAsync();
        // A live link whose invoice did not load adds 0 to the income.
        var totalFacturado = vinculadas
            .Where(fot => fot.Factura == null || fot.Factura.Estado != EstadoFactura.Anulada)
            .Sum(fot => fot.Factura?.Total ?? 0m);

        return new RentabilidadOT(costeHoras, totalFacturado, totalFacturado - costeHoras);
    }

    /// <summary>
    /// Planning semanal de horas: por operario y día, las horas fichadas en la
    /// semana, junto con los operarios a mostrar y sus ausencias aprobadas.
    /// </summary>
    public async Task<PlanningSemana> ObtenerPlanningSemanalAsync(DateTime fechaInicioSemana)
    {
        var inicio = fechaInicioSemana.Date;
        // The end is exclusive: seven days from the start of the week's first day.
        var fin = inicio.AddDays(7);

        var registros = await _db.RegistrosTiempo
            .AsNoTracking()
            .Include(r => r.Operario)
            .Where(r => r.Fecha >= inicio && r.Fecha < fin)
            .ToListAsync();

        // The name is part of the key only to carry it along. Each operario and day still gives a
        // single cell.
        var celdas = registros
            .GroupBy(r => (r.OperarioId, Nombre: r.Operario?.Nombre, r.Fecha))
            .Select(g => new CeldaPlanning(
                g.Key.OperarioId,
                g.Key.Nombre ?? string.Empty,
                g.Key.Fecha.Date,
                g.Sum(r => r.HorasCalculadas)))
            .ToList();

        var operariosId = celdas.Select(c => c.OperarioId).Distinct().ToList();

        // Todos los activos, más los inactivos que tengan horas esa semana.
        var todos = await _db.Operarios.AsNoTracking().ToListAsync();
        // Inactive operarios appear only in a week where they have hours.
        var operarios = todos
            .Where(o => o.Activo || operariosId.Contains(o.Id))
            .Select(o => new OperarioPlanning(o.Id, o.Nombre, o.Activo))
            .OrderBy(o => o.Nombre)
            .ToList();

        var ausencias = new List<DiaAusencia>();
        foreach (var au in await _db.Ausencias.AsNoTracking()
            .Where(a => a.Aprobada && a.FechaInicio < fin && a.FechaFin >= inicio)
            .Select(a => new { a.OperarioId, a.FechaInicio, a.FechaFin, a.Tipo })
            .ToListAsync())
        {
            // One entry is added per day of the week covered by the absence. Days outside the week
            // are dropped.
            for (var d = inicio; d < fin; d = d.AddDays(1))
                if (au.FechaInicio.Date <= d && au.FechaFin.Date >= d)
                    ausencias.Add(new DiaAusencia(au.OperarioId, d, au.Tipo.ToString()));
        }

        return new PlanningSemana(celdas, operarios, ausencias);
    }

    public async Task EliminarRegistroAsync(int id)
    {
        var registro = await _db.RegistrosTiempo.FindAsync(id);
        // A missing id is a no-op.
        if (registro == null)
            return;

        // No se borra el fichaje de una OT ya facturada: dejaría la factura
        // descuadrada. Toda corrección tras emitir va por factura rectificativa.
        var facturada = await _db.FacturasOrdenesTrabajo
            .AnyAsync(fot => fot.OrdenTrabajoId == registro.OrdenTrabajoId
                             && fot.Viva
                             && fot.Factura != null
                             && fot.Factura.Estado != EstadoFactura.Anulada);

        // Only live links to invoices that are not cancelled block the deletion. Cancelled
        // invoices leave the hours editable.
        if (facturada)
            throw new InvalidOperationException(
                "Esta OT ya está facturada: sus horas no se pueden borrar. " +
                "Si hay un error, corrígelo con una factura rectificativa.");

        _db.RegistrosTiempo.Remove(registro);
        await _db.SaveChangesAsync();
    }
}
