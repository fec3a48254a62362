/*
 * Reads and writes appointments through the shared TallerDbContext. It offers untracked list
 * queries that load the client, vehicle and operator, an overlap check for scheduling, and the
 * conversion of an online request into a confirmed appointment. Confirmation runs in one
 * transaction: it finds or creates the client by phone, finds or creates the vehicle by plate,
 * then updates the appointment. The inserts are kept only if the final save and the commit
 * succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

public class CitaRepository
{
    /// <summary>
    /// VehiculoDeOtroCliente holds the owner's name when the plate matched another client's
    /// vehicle, and is null otherwise.
    /// </summary>
    public record ResultadoConfirmacion(bool ClienteCreado, bool VehiculoCreado, string ClienteNombre, string? VehiculoDeOtroCliente = null);

    private readonly TallerDbContext _db;

    public CitaRepository(TallerDbContext db)
    {
        _db = db;
    }

    private IQueryable<Cita> ConIncludes()
    {
        return _db.Citas.Include(c => c.Cliente).Include(c => c.Vehiculo)
            .Include(c => c.Operario);
    }

    private IQueryable<Cita> ConIncludesNoTracking()
    {
        return _db.Citas.AsNoTracking().Include(c => c.Cliente)
            .Include(c => c.Vehiculo)
            .Include(c => c.Operario);
    }

    /// <summary>
    /// The range is half-open. An appointment exactly at the next Monday's start time belongs to
    /// the following week.
    /// </summary>
    public async Task<List<Cita>> ListarSemanaAsync(DateTime lunes)
    {
        DateTime lunesSiguiente = lunes.AddDays(7);
        return await (from c in ConIncludesNoTracking()
            where c.FechaHoraInicio >= lunes && c.FechaHoraInicio < lunesSiguiente
            orderby c.FechaHoraInicio
            select c).ToListAsync();
    }

    public async Task<List<Cita>> ListarHoyAsync()
    {
        return await (from c in ConIncludesNoTracking()
            where c.FechaHoraInicio.Date == DateTime.Today
            orderby c.FechaHoraInicio
            select c).ToListAsync();
    }

    public async Task<Cita?> ObtenerAsync(int id)
    {
        return await ConIncludes().FirstOrDefaultAsync(c => c.Id == id);
    }

    public async Task<List<Cita>> ListarSolicitudesOnlinePendientesAsync()
    {
        return await (from c in ConIncludesNoTracking()
            where c.EsSolicitudOnline
            orderby c.FechaHoraInicio
            select c).ToListAsync();
    }

    public async Task<Cita> CrearAsync(Cita cita)
    {
        _db.Citas.Add(cita);
        await _db.SaveChangesAsync();
        return cita;
    }

    public async Task<bool> ExisteSolicitudOnlineAsync(int solicitudOnlineId)
    {
        return await _db.Citas.AnyAsync(c => c.SolicitudOnlineId == solicitudOnlineId);
    }

    /// <summary>
    /// When versionOriginal is given, it replaces the tracked original value of Version, so the
    /// save uses the version the caller read.
    /// </summary>
    public async Task ActualizarAsync(Cita cita, int? versionOriginal = null)
    {
        _db.Citas.Update(cita);
        if (versionOriginal.HasValue)
        {
            _db.Entry(cita).Property(c => c.Version).OriginalValue = versionOriginal.Value;
        }
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// The database query keeps appointments that start between the previous day and the end of
    /// inicio's day, leaving out cancelled, no-show and pending online ones. The overlap test then
    /// runs in memory, and durations below one minute count as one.
    /// </summary>
    public async Task<Cita?> ObtenerSolapeAsync(DateTime inicio, int duracionMinutos, int? excluirCitaId = null, int? operarioId = null)
    {
        DateTime fin = inicio.AddMinutes(Math.Max(1, duracionMinutos));
        return (await (from c in ConIncludesNoTracking()
            where c.FechaHoraInicio >= inicio.Date.AddDays(-1) && c.FechaHoraInicio < inicio.Date.AddDays(1) && c.Estado != EstadoCita.Cancelada && c.Estado != EstadoCita.NoAcudio && !c.EsSolicitudOnline
            select c).ToListAsync()).FirstOrDefault(delegate(Cita c)
        {
            // Two intervals overlap when each starts before the other ends. For example, inicio
            // 10:00 for 30 minutes (fin 10:30) against a 60-minute appointment at 10:15 gives
            // 10:15 < 10:30 and 10:00 < 11:15, so they clash. A missing operator on either side
            // clashes with anyone.
            if (c.Id != excluirCitaId && c.FechaHoraInicio < fin)
            {
                return inicio < c.FechaHoraInicio.AddMinutes(Math.Max(1, c.DuracionMinutos)) && (!operarioId.HasValue || !c.OperarioId.HasValue || operarioId.Value == c.OperarioId.Value);
            }
            return false;
        });
    }

    public async Task EliminarAsync(int id)
    {
        Cita entidad = await _db.Citas.FindAsync(id);
        if (entidad != null)
        {
            _db.Citas.Remove(entidad);
            await _db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Returns null when the id is missing or the appointment is not an online request. The
    /// transaction is then disposed without a commit, as it also is when any step throws, which
    /// discards any client or vehicle inserted earlier.
    /// </summary>
    public async Task<ResultadoConfirmacion?> ConfirmarSolicitudOnlineAsync(int citaId)
    {
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx = await _db.Database.BeginTransactionAsync();
        try
        {
            Cita cita = await _db.Citas.FirstOrDefaultAsync(c => c.Id == citaId);
            if (cita == null || !cita.EsSolicitudOnline)
            {
                return null;
            }
            int versionLeida = cita.Version;
            Cliente cliente = null;
            string? tel = cita.SolicitanteTelefono?.Trim();
            if (!string.IsNullOrWhiteSpace(tel))
            {
                // Every client with a phone is loaded and compared in memory on digits only, so
                // spaces or a country prefix do not block a match.
                string buscado = SoloCifras(tel);
                List<Cliente> candidatos = await (from c in _db.Clientes.Include((Cliente c) => c.Vehiculos)
                    where c.Telefono != null && c.Telefono != ""
                    select c).ToListAsync();
                cliente = candidatos.FirstOrDefault((Cliente c) => MismoTelefono(SoloCifras(c.Telefono), buscado));
            }
            bool clienteCreado = false;
            if (cliente == null)
            {
                cliente = new Cliente
                {
                    Nombre = (string.IsNullOrWhiteSpace(cita.SolicitanteNombre) ? "Cliente sin nombre" : cita.SolicitanteNombre.Trim()),
                    Telefono = tel,
                    Email = cita.SolicitanteEmail?.Trim()
                };
                _db.Clientes.Add(cliente);
                // Saved at once so the generated client Id exists for the vehicle's ClienteId and
                // for the appointment.
                await _db.SaveChangesAsync();
                clienteCreado = true;
            }
            Vehiculo vehiculo = null;
            string vehiculoDeOtroCliente = null;
            string matricula = Matriculas.Normalizar(cita.SolicitanteMatricula ?? "");
            bool vehiculoCreado = false;
            if (!string.IsNullOrWhiteSpace(matricula))
            {
                // Stored plates are compared with spaces removed. A plate that belongs to another
                // client is still linked to the appointment, and only the owner's name is
                // reported.
                vehiculo = await _db.Vehiculos.Include((Vehiculo v) => v.Cliente).FirstOrDefaultAsync((Vehiculo v) => v.Matricula.Replace(" ", "") == matricula);
                if (vehiculo != null && vehiculo.ClienteId != cliente.Id)
                {
                    vehiculoDeOtroCliente = (vehiculo.Cliente?.Nombre ?? "otro cliente");
                }
                if (vehiculo == null)
                {
                    (string marca, string modelo) = PartirMarcaModelo(cita.SolicitanteMarcaModelo);
                    vehiculo = new Vehiculo
                    {
                        ClienteId = cliente.Id,
                        Matricula = matricula,
                        Marca = marca,
                        Modelo = modelo
                    };
                    _db.Vehiculos.Add(vehiculo);
                    await _db.SaveChangesAsync();
                    vehiculoCreado = true;
                }
            }
            cita.ClienteId = cliente.Id;
            cita.VehiculoId = vehiculo?.Id;
            cita.Estado = EstadoCita.Confirmada;
            cita.EsSolicitudOnline = false;
            _db.Entry(cita).Property(c => c.Version).OriginalValue = versionLeida;
            await _db.SaveChangesAsync();
            await tx.CommitAsync();
            return new ResultadoConfirmacion(clienteCreado, vehiculoCreado, cliente.Nombre, vehiculoDeOtroCliente);
        }
        finally
        {
            if (tx != null)
            {
                await tx.DisposeAsync();
            }
        }
    }

    private static string SoloCifras(string texto)
    {
        return new string(texto.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Equal digit strings match. Otherwise both need at least nine digits and match on the last
    /// nine: 34600123456 and 600123456 both end in 600123456. An empty string never matches.
    /// </summary>
    private static bool MismoTelefono(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0)
        {
            return false;
        }
        if (a == b)
        {
            return true;
        }
        if (a.Length < 9 || b.Length < 9)
        {
            return false;
        }
        return a[^9..] == b[^9..];
    }

    /// <summary>
    /// Splits at the first space, so "Seat Ibiza FR" gives ("Seat", "Ibiza FR"). A single word
    /// becomes the brand with an empty model.
    /// </summary>
    private static (string Marca, string Modelo) PartirMarcaModelo(string? marcaModelo)
    {
        if (string.IsNullOrWhiteSpace(marcaModelo))
        {
            return ("", "");
        }
        string limpio = marcaModelo.Trim();
        int espacio = limpio.IndexOf(' ');
        if (espacio >= 0)
        {
            return (limpio.Substring(0, espacio), limpio.Substring(espacio + 1).Trim());
        }
        return (limpio, "");
    }
}
