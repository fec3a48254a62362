using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

public class VehiculoSustitutoRepository
{
    private readonly TallerDbContext _db;
    public VehiculoSustitutoRepository(TallerDbContext db) => _db = db;

    public async Task<List<VehiculoSustituto>> ListarAsync() =>
        await _db.VehiculosSustituto.AsNoTracking().OrderBy(v => v.Matricula).ToListAsync();

    /// <summary>Coches realmente libres para prestar: disponibles Y sin préstamo abierto.</summary>
    public async Task<List<VehiculoSustituto>> ListarDisponiblesAsync()
    {
        // An open loan blocks a car even when Disponible is true. This list is sent into the
        // second query as a set of ids.
        var prestados = await _db.PrestamosVehiculo
            .Where(p => !p.Devuelto).Select(p => p.VehiculoSustitutoId).Distinct().ToListAsync();
        return await _db.VehiculosSustituto.AsNoTracking()
            .Where(v => v.Disponible && !prestados.Contains(v.Id))
            .OrderBy(v => v.Matricula).ToListAsync();
    }

    public async Task<List<PrestamoVehiculo>> ListarPrestamosActivosAsync() =>
        await _db.PrestamosVehiculo.AsNoTracking()
            .Include(p => p.VehiculoSustituto).Include(p => p.Cliente).Include(p => p.OrdenTrabajo)
            .Where(p => !p.Devuelto)
            .OrderBy(p => p.FechaSalida)
            .ToListAsync();

    /// <summary>Últimos préstamos cerrados, para consultar devoluciones.</summary>
    public async Task<List<PrestamoVehiculo>> ListarPrestamosCerradosAsync(int top = 200) =>
        await _db.PrestamosVehiculo.AsNoTracking()
            .Include(p => p.VehiculoSustituto).Include(p => p.Cliente).Include(p => p.OrdenTrabajo)
            .Where(p => p.Devuelto)
            .OrderByDescending(p => p.FechaRetornoReal)
            .Take(top)
            .ToListAsync();

    /// <summary>Existe ya esa matrícula? Evita meter dos veces el mismo coche.</summary>
    public async Task<bool> ExisteMatriculaAsync(string matricula, int? excluirId = null)
    {
        var normalizada = Matriculas.Normalizar(matricula);
        // Exact comparison works only because CrearAsync and ActualizarAsync store the plate
        // already normalized. A row written any other way may escape this check.
        return await _db.VehiculosSustituto
            .AnyAsync(v => v.Matricula == normalizada && (excluirId == null || v.Id != excluirId));
    }

    public async Task<VehiculoSustituto> CrearAsync(VehiculoSustituto v)
    {
        // Normalizing on write keeps the exact comparison in ExisteMatriculaAsync valid.
        v.Matricula = Matriculas.Normalizar(v.Matricula);
        _db.VehiculosSustituto.Add(v);
        await _db.SaveChangesAsync();
        return v;
    }

    /// <summary>
    /// Guarda la ficha del coche sin pisarle los campos que mueve el proceso de préstamo: Disponible y
    /// Km. Asi un coche que alguien tiene prestado no se puede "re-etiquetar" como libre por error.
    /// Devuelve false si el coche ha cambiado desde que se abrio la pantalla.
    /// </summary>
    public async Task<bool> ActualizarAsync(VehiculoSustituto v, int versionOriginal)
    {
        // Loads a fresh tracked copy and copies only the editable fields onto it, so Disponible
        // and Km keep their stored values.
        var actual = await _db.VehiculosSustituto.FirstOrDefaultAsync(x => x.Id == v.Id);
        if (actual == null) return false;
        // A version mismatch returns false before anything is modified.
        if (actual.Version != versionOriginal) return false;

        actual.Matricula = Matriculas.Normalizar(v.Matricula);
        actual.Marca = v.Marca;
        actual.Modelo = v.Modelo;
        actual.Observaciones = v.Observaciones;
        actual.Seguro = v.Seguro;
        actual.VencimientoSeguro = v.VencimientoSeguro;
        try
        {
            await _db.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            // Otro puesto ha movido este coche (cerrando o abriendo un préstamo) mientras se editaba.
            _db.ChangeTracker.Clear();
            return false;
        }
        return true;
    }

    public async Task EliminarAsync(int id)
    {
        var v = await _db.VehiculosSustituto.FindAsync(id);
        if (v == null) return;
        _db.VehiculosSustituto.Remove(v);
        // Con préstamos la base lo impide: el borrado no queda pendiente en el contexto de la pantalla.
        try { await _db.SaveChangesAsync(); }
        catch (DbUpdateException) { _db.ChangeTracker.Clear(); throw; }
    }

    /// <summary>
    /// Registra la salida de un vehículo sustituto SOLO si está realmente libre y el km de
    /// salida no es menor que el actual (evita doble préstamo y odómetros incoherentes).
    /// </summary>
    public async Task<ResultadoPrestamo> PrestarAsync(PrestamoVehiculo prestamo)
    {
        var veh = await _db.VehiculosSustituto.FindAsync(prestamo.VehiculoSustitutoId);
        if (veh == null) return ResultadoPrestamo.VehiculoNoEncontrado;

        var yaPrestado = await _db.PrestamosVehiculo
            .AnyAsync(p => p.VehiculoSustitutoId == prestamo.VehiculoSustitutoId && !p.Devuelto);
        // Either condition blocks the loan: an open loan row, or the car flagged as not available.
        if (yaPrestado || !veh.Disponible) return ResultadoPrestamo.YaEstaPrestado;

        // Zero or less means the km were not entered: the car's current odometer is used. Example:
        // with Km 50000, 0 becomes 50000, and 49000 is rejected.
        if (prestamo.KmSalida <= 0) prestamo.KmSalida = veh.Km;
        if (prestamo.KmSalida < veh.Km) return ResultadoPrestamo.KmSalidaIncoherente;

        // The flag, the odometer and the new loan are written in the same SaveChanges.
        veh.Disponible = false;
        veh.Km = prestamo.KmSalida;
        _db.PrestamosVehiculo.Add(prestamo);

        try
        {
            await _db.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            // Otro puesto ha prestado este coche entre la comprobacion y el guardado.
            _db.ChangeTracker.Clear();
            return ResultadoPrestamo.YaEstaPrestado;
        }
        return ResultadoPrestamo.Registrado;
    }

    /// <summary>
    /// Cierra un préstamo guardando quién lo ha cerrado y en qué estado vuelve el coche.
    /// </summary>
    public async Task<string?> DevolverAsync(int prestamoId, int kmRetorno, string? usuario = null,
        string? estadoRetorno = null)
    {
        var prestamo = await _db.PrestamosVehiculo.FindAsync(prestamoId);
        if (prestamo == null)
            return "No se encuentra ese préstamo: puede que otro puesto ya lo haya cerrado.";
        if (prestamo.Devuelto)
            return "Ese préstamo ya estaba cerrado.";

        // The car may be missing; the loan is still closed, only the car update is skipped.
        var veh = await _db.VehiculosSustituto.FindAsync(prestamo.VehiculoSustitutoId);

        // Validación ANTES de marcar nada.
        if (kmRetorno <= 0)
            return "Indica los kilómetros de vuelta antes de cerrar el préstamo.";
        // Equal values are allowed: a loan with no distance driven.
        if (kmRetorno < prestamo.KmSalida)
            return $"Los kilómetros de vuelta ({kmRetorno}) no pueden ser menores que los de " +
                   $"salida ({prestamo.KmSalida}). Revísalos en el cuadro del coche.";

        prestamo.Devuelto = true;
        // Local time, not UTC.
        prestamo.FechaRetornoReal = DateTime.Now;
        prestamo.KmRetorno = kmRetorno;
        prestamo.DevueltoPor = usuario;
        prestamo.EstadoRetorno = estadoRetorno;

        if (veh != null)
        {
            // Comprueba si hay OTRO préstamo abierto sobre el mismo coche antes de soltarlo.
            var haySolapado = await _db.PrestamosVehiculo
                .AnyAsync(p => p.VehiculoSustitutoId == veh.Id && !p.Devuelto && p.Id != prestamoId);
            // The car stays unavailable while another open loan exists, but its odometer is still
            // set to this return's reading.
            veh.Disponible = !haySolapado;
            veh.Km = kmRetorno;
        }

        try
        {
            await _db.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            // Dos puestos han llegado a cerrar el mismo préstamo:
            // gana el primero, este no debe escribir nada.
            _db.ChangeTracker.Clear();
            return "Otro puesto acaba de tocar este coche mientras cerrabas el préstamo. " +
                   "Refresca la lista y vuelve a intentarlo: no se ha guardado nada.";
        }
        // Null means saved. Any string is a message for the user, and nothing was written.
        return null;
    }
}
