using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

public class ClienteRepository
{
    private readonly TallerDbContext _db;

    public ClienteRepository(TallerDbContext db) => _db = db;

    public async Task<List<Cliente>> BuscarAsync(string texto, int limite = int.MaxValue)
    {
        // Results are not tracked, so a client edited after this search has to be saved through
        // ActualizarAsync, which calls Update.
        var query = _db.Clientes.AsNoTracking().Include(c => c.Vehiculos).AsQueryable();

        if (!string.IsNullOrWhiteSpace(texto))
        {
            // The same pattern and escape character are applied to the name, the phone and every
            // plate, so the three fields match the text in the same way.
            var patron = BusquedaLike.Contiene(texto);
            query = query.Where(c =>
                EF.Functions.Like(c.Nombre, patron, BusquedaLike.Escape) ||
                (c.Telefono != null && EF.Functions.Like(c.Telefono, patron, BusquedaLike.Escape)) ||
                c.Vehiculos.Any(v => EF.Functions.Like(v.Matricula, patron, BusquedaLike.Escape)));
        }

        // Sorting happens before Take, so a limit keeps the first clients by name.
        query = query.OrderBy(c => c.Nombre);
        // int.MaxValue means no limit, and then no Take is added.
        if (limite != int.MaxValue) query = query.Take(limite);
        return await query.ToListAsync();
    }

    public async Task<Cliente?> BuscarPorNifOTelefonoAsync(string? nif, string? telefono)
    {
        // The NIF takes priority. Both sides are trimmed and lowercased, so " b1234 " matches
        // "B1234". The phone is only tried when there is no NIF match.
        var nifNorm = nif?.Trim().ToLower();
        if (!string.IsNullOrWhiteSpace(nifNorm))
        {
            var coincidenciaNif = await _db.Clientes
                .FirstOrDefaultAsync(c => c.NifCif != null && c.NifCif.Trim().ToLower() == nifNorm);
            if (coincidenciaNif is not null) return coincidenciaNif;
        }

        // "Mismo teléfono": últimas 9 cifras coincidentes ignorando formato.
        var cola = Telefonos.Cola(telefono, 9);
        // Without a usable phone tail there is nothing left to match, and the result is null.
        if (cola is null) return null;

        // The separators are stripped before comparing, so "+34 600 12 34 56" becomes
        // "34600123456" and ends with the tail "600123456".
        return await _db.Clientes
            .FirstOrDefaultAsync(c => c.Telefono != null &&
                c.Telefono.Replace(" ", "").Replace("-", "").Replace(".", "").Replace("(", "").Replace(")", "").Replace("+", "").EndsWith(cola));
    }

    public Task<Cliente?> ObtenerAsync(int id) =>
        _db.Clientes.Include(c => c.Vehiculos).FirstOrDefaultAsync(c => c.Id == id);

    public async Task<Cliente> CrearAsync(Cliente cliente)
    {
        _db.Clientes.Add(cliente);
        await _db.SaveChangesAsync();
        return cliente;
    }

    public async Task ActualizarAsync(Cliente cliente, int? versionOriginal = null)
    {
        // Update marks the whole entity as modified, which also covers a client loaded without
        // tracking.
        _db.Clientes.Update(cliente);
        // The original Version is set to the one the caller read, so the save is checked against
        // that value and not against the one now in the entity.
        if (versionOriginal.HasValue)
            _db.Entry(cliente).Property(c => c.Version).OriginalValue = versionOriginal.Value;
        await _db.SaveChangesAsync();
    }

    public async Task EliminarAsync(int id)
    {
        var cliente = await _db.Clientes.FindAsync(id);
        // A missing id is a no-op.
        if (cliente is null) return;

        // Conservamos una copia desnormalizada del nombre en las facturas del cliente
        // que aún no tienen destinatario.
        var facturas = await _db.Facturas
            .Where(f => f.ClienteId == id && (f.Destinatario == null || f.Destinatario == ""))
            .ToListAsync();
        // Only invoices without a recipient are filled in. The result is "Nombre (NifCif)", or
        // just the name when there is no NIF.
        foreach (var f in facturas) f.Destinatario = string.IsNullOrWhiteSpace(cliente.NifCif)
            ? cliente.Nombre : $"{cliente.Nombre} ({cliente.NifCif})";
        // Sus citas se quedan, sin cliente (TallerDbContext).
        await _db.Citas.Where(c => c.ClienteId == id).LoadAsync();

        // The citas were loaded just before, so the context tracks them and can apply its
        // configured delete behaviour to them in this same save.
        _db.Clientes.Remove(cliente);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Derecho de supresión (RGPD art. 17). Si el cliente tiene facturas, vehículos,
    /// presupuestos o préstamos se anonimizan sus datos personales; si no, se borra el
    /// registro completo. Devuelve `true` si fue anonimización y el número de facturas
    /// conservadas.
    /// </summary>
    public async Task<(bool Anonimizado, int FacturasConservadas)> BorrarDatosRgpdAsync(int id)
    {
        var cliente = await _db.Clientes.Include(c => c.Vehiculos).FirstOrDefaultAsync(c => c.Id == id);
        if (cliente is null) return (false, 0);

        // Only the count is kept, because it is returned as the number of invoices kept.
        var facturas = await _db.Facturas.CountAsync(f => f.ClienteId == id);
        var tienePresupuestos = await _db.Presupuestos.AnyAsync(p => p.ClienteId == id);
        // Having presupuestos also keeps the record. When there are any, the préstamos query is
        // skipped.
        var tienePrestamos = tienePresupuestos || await _db.PrestamosVehiculo.AnyAsync(p => p.ClienteId == id);

        // Both branches purge the secondary traces first, while Nombre still holds the real name
        // that the activity records are searched for.
        if (facturas == 0 && cliente.Vehiculos.Count == 0 && !tienePrestamos)
        {
            // Sin registros asociados: borrado físico completo, limpiando antes los
            // rastros de datos personales fuera de la ficha.
            await BorrarRastrosPersonalesAsync(cliente);
            _db.Clientes.Remove(cliente);
            await _db.SaveChangesAsync();
            // This is the same result as for a missing client: neither case reports anonymisation
            // or kept invoices.
            return (false, 0);
        }

        // Purgamos los rastros de datos personales fuera de la ficha del cliente.
        await BorrarRastrosPersonalesAsync(cliente);

        // Anonimizamos los datos personales.
        cliente.Nombre = $"Cliente anonimizado #{cliente.Id}";
        cliente.NifCif = null;
        cliente.Direccion = null;
        cliente.Telefono = null;
        cliente.Email = null;
        cliente.IBAN = null;
        cliente.MandatoSEPA = null;
        cliente.FechaMandatoSEPA = null;
        cliente.Anonimizado = true;
        // This is local time, like the other timestamps in this repository.
        cliente.FechaAnonimizacion = DateTime.Now;
        await _db.SaveChangesAsync();
        return (true, facturas);
    }

    /// <summary>
    /// Tokens de seguimiento de las órdenes de trabajo de los vehículos del cliente.
    /// </summary>
    public async Task<List<string>> ObtenerTokensSeguimientoAsync(int clienteId)
    {
        // BorrarDatosRgpdAsync clears TokenSeguimiento, so after it has run this returns an empty
        // list.
        var vehiculoIds = await _db.Vehiculos.Where(v => v.ClienteId == clienteId)
            .Select(v => v.Id).ToListAsync();
        return await _db.OrdenesTrabajo.Where(o => vehiculoIds.Contains(o.VehiculoId) && o.TokenSeguimiento != null)
            .Select(o => o.TokenSeguimiento!).ToListAsync();
    }

    /// <summary>
    /// Limpia los restos de datos personales en registros secundarios fuera de la ficha
    /// del cliente: citas, registros de actividad, firmas de recepción, IP de respuesta
    /// de las aprobaciones de presupuestos y tokens de seguimiento. Los cambios se
    /// guardan con el SaveChanges del llamador.
    /// </summary>
    private async Task BorrarRastrosPersonalesAsync(Cliente cliente)
    {
        // Citas: datos del solicitante (nombre, teléfono, correo, matrícula y modelo).
        var citas = await _db.Citas.Where(c => c.ClienteId == cliente.Id).ToListAsync();
        foreach (var cita in citas)
        {
            cita.SolicitanteNombre = null;
            cita.SolicitanteTelefono = null;
            cita.SolicitanteEmail = null;
            cita.SolicitanteMatricula = null;
            cita.SolicitanteMarcaModelo = null;
        }

        // Registros de actividad que mencionan el nombre del cliente.
        if (!string.IsNullOrWhiteSpace(cliente.Nombre))
        {
            // The name is copied into a local so the query compares against a fixed value.
            var nombre = cliente.Nombre;
            var historial = await _db.RegistrosActividad
                .Where(r => r.Detalle != null && r.Detalle.Contains(nombre))
                .ToListAsync();
            foreach (var registro in historial)
                registro.Detalle = registro.Detalle!.Replace(nombre, $"[cliente #{cliente.Id} suprimido]");
        }

        // These vehicle ids are loaded once and reused for the reception forms and the tracking
        // tokens.
        var vehiculoIds = await _db.Vehiculos.Where(v => v.ClienteId == cliente.Id)
            .Select(v => v.Id).ToListAsync();

        // Firmas capturadas en la recepción de los vehículos del cliente.
        var fichas = await _db.FichasRecepcionVehiculo
            .Where(f => f.OrdenTrabajo != null && vehiculoIds.Contains(f.OrdenTrabajo.VehiculoId))
            .ToListAsync();
        foreach (var ficha in fichas)
        {
            ficha.FirmaCliente = null;
            ficha.FirmaImagen = null;
        }

        // IP de respuesta en los tokens de aprobación de presupuestos y tokens de
        // seguimiento de las órdenes de trabajo.
        var presupuestoIds = await _db.Presupuestos.Where(p => p.ClienteId == cliente.Id)
            .Select(p => p.Id).ToListAsync();
        // Nothing is saved here. The caller's SaveChanges commits these changes together with the
        // deletion or anonymisation.
        foreach (var token in await _db.AprobacionTokens.Where(t => presupuestoIds.Contains(t.PresupuestoId)).ToListAsync())
            token.IpRespuesta = null;
        foreach (var orden in await _db.OrdenesTrabajo.Where(o => vehiculoIds.Contains(o.VehiculoId) && o.TokenSeguimiento != null).ToListAsync())
            orden.TokenSeguimiento = null;
    }
}
