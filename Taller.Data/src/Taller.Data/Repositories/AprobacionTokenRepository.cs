/*
 * Issues and resolves client approval links for budgets. Creating a link expires the budget's
 * earlier pending links. ResponderAsync checks that the token is pending and unexpired and records
 * the answer. If the budget is still a draft, it also moves the budget to accepted or rejected and
 * logs that state change. All timestamps use local time from DateTime.Now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Taller.Domain;
using Taller.Data;

namespace Taller.Data;

public class AprobacionTokenRepository
{
    private TallerDbContext _context;

    public AprobacionTokenRepository(TallerDbContext db)
    {
        _context = db;
    }

    public async Task<AprobacionToken> CrearAsync(int presupuestoId, int diasValidez = 15)
    {
        var anteriores = await _context.AprobacionTokens
            .Where(t => t.PresupuestoId == presupuestoId && t.Estado == EstadoAprobacion.Pendiente)
            .ToListAsync();
        // Earlier pending tokens are marked Caducado and are saved by the same SaveChangesAsync
        // call as the new token.
        foreach (var a in anteriores) a.Estado = EstadoAprobacion.Caducado;

        var token = new AprobacionToken
        {
            Token = Guid.NewGuid().ToString("N"),
            PresupuestoId = presupuestoId,
            FechaCreacion = DateTime.Now,
            FechaExpiracion = DateTime.Now.AddDays(diasValidez),
            Estado = EstadoAprobacion.Pendiente
        };
        _context.AprobacionTokens.Add(token);
        await _context.SaveChangesAsync();
        return token;
    }

    public async Task<AprobacionToken?> ObtenerPorTokenAsync(string token) =>
        await _context.AprobacionTokens
            .Include(t => t.Presupuesto)
            .FirstOrDefaultAsync(t => t.Token == token);

    /// <summary>
    /// Only pending tokens whose expiry is still ahead are returned; expired tokens not yet marked
    /// Caducado are left out here.
    /// </summary>
    public async Task<List<AprobacionToken>> ObtenerPendientesAsync() =>
        await _context.AprobacionTokens
            .Include(t => t.Presupuesto)
            .Where(t => t.Estado == EstadoAprobacion.Pendiente && t.FechaExpiracion > DateTime.Now)
            .ToListAsync();

    public async Task EliminarAsync(int id)
    {
        var t = await _context.AprobacionTokens.FindAsync(id);
        if (t != null)
        {
            _context.AprobacionTokens.Remove(t);
            await _context.SaveChangesAsync();
        }
    }

    public async Task<bool> ResponderAsync(string token, EstadoAprobacion respuesta, string ip)
    {
        var tokenObj = await _context.AprobacionTokens
            .Include(t => t.Presupuesto)
            .FirstOrDefaultAsync(t => t.Token == token);

        if (tokenObj == null) return false;
        // A token that was already answered or has expired cannot be answered again, so a second
        // response returns false.
        if (tokenObj.Estado != EstadoAprobacion.Pendiente) return false;

        // Al responder el cliente, el presupuesto pasa a Aprobado/Rechazado (un único estado).
        if (DateTime.Now > tokenObj.FechaExpiracion)
        {
            // The expired token is saved as Caducado before returning false, so later calls stop
            // at the pending check.
            tokenObj.Estado = EstadoAprobacion.Caducado;
            await _context.SaveChangesAsync();
            return false;
        }

        tokenObj.Estado = respuesta;
        tokenObj.FechaRespuesta = DateTime.Now;
        tokenObj.IpRespuesta = ip;

        // A budget already out of Borrador keeps its state; only the token records the answer.
        if (tokenObj.Presupuesto != null && tokenObj.Presupuesto.Estado == EstadoPresupuesto.Borrador)
        {
            // Any response other than Aceptado maps the budget to Rechazado.
            var nuevoEstado = respuesta == EstadoAprobacion.Aceptado ? EstadoPresupuesto.Aceptado : EstadoPresupuesto.Rechazado;
            tokenObj.Presupuesto.Estado = nuevoEstado;
            _context.CambiosEstadoPresupuesto.Add(new CambioEstadoPresupuesto
            {
                PresupuestoId = tokenObj.PresupuestoId,
                Estado = nuevoEstado,
                Fecha = DateTime.Now,
                Usuario = "cliente (enlace digital)"
            });
        }

        // One save commits the token's answer, the budget's state and the history entry together.
        await _context.SaveChangesAsync();
        return true;
    }
}
