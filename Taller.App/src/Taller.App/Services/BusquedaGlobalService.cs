/*
 * Runs one search over five read-only queries, one after another on the shared TallerDbContext:
 * clients, vehicles, work orders, invoices and budgets. Each query is awaited before the next
 * starts, since an EF Core context does not accept parallel operations. Each query asks for one
 * row more than PorSeccion, so the local Anadir can tell whether rows were left out. It then
 * appends at most PorSeccion rows in that order. If any section was cut, a final notice row is
 * added.
 */
using Microsoft.EntityFrameworkCore;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

/// <summary>Una fila del buscador general de la ventana principal.</summary>
public class ResultadoBusqueda
{
    /// <summary>Pantalla a la que lleva: "Clientes", "OT" o "PresupuestosFacturas".</summary>
    public string Seccion { get; init; } = "";
    /// <summary>"Cliente", "Vehículo", "OT", "Factura" o "Presupuesto".</summary>
    public string Tipo { get; init; } = "";
    /// <summary>
    /// Key of the row in the table named by Tipo; the notice row leaves it at 0.
    /// </summary>
    public int Id { get; init; }
    /// <summary>Texto que se muestra en la lista.</summary>
    public string Texto { get; init; } = "";
    /// <summary>Fila informativa de que hay más resultados de los mostrados (no navega).</summary>
    public bool EsAvisoDeCorte { get; init; }
}

/// <summary>
/// Busca a la vez en clientes, vehículos, órdenes de trabajo, facturas y presupuestos
/// (como mucho <see cref="PorSeccion"/> de cada tipo; si hay más, se añade un aviso).
/// </summary>
public class BusquedaGlobalService
{
    /// <summary>
    /// Each query takes PorSeccion + 1 = 9 rows. If 9 come back, 8 are shown and the cut notice is
    /// raised.
    /// </summary>
    private const int PorSeccion = 8;
    private readonly TallerDbContext _db;

    public BusquedaGlobalService(TallerDbContext db) => _db = db;

    public async Task<List<ResultadoBusqueda>> BuscarAsync(string texto)
    {
        var resultados = new List<ResultadoBusqueda>();
        texto = texto.Trim();
        // Text that is empty after trimming returns the empty list without touching the database.
        if (texto.Length == 0) return resultados;

        var patron = BusquedaLike.Contiene(texto);
        // Las matrículas se guardan normalizadas: «4821 KTV» o «4821-KTV» las encuentran también.
        var patronMatricula = BusquedaLike.Contiene(Matriculas.Normalizar(texto));
        // Every Like call is given this escape character, so that the patterns built by
        // BusquedaLike.Contiene are read with it.
        const string esc = BusquedaLike.Escape;
        // Only text that parses as a whole number, such as "125", lets an OT match by its Id.
        // Otherwise numero is null and no OT matches on Id.
        int? numero = int.TryParse(texto, out var n) ? n : null;
        bool cortado = false;

        // Local function that writes to the enclosing resultados and cortado, so every section
        // shares one list and one cut flag.
        void Anadir<T>(List<T> filas, Func<T, ResultadoBusqueda> aResultado)
        {
            // A count above PorSeccion can only be 9, the extra row asked for. Exactly 8 rows does
            // not count as cut.
            if (filas.Count > PorSeccion) cortado = true;
            resultados.AddRange(filas.Take(PorSeccion).Select(aResultado));
        }

        // NifCif and Telefono are tested for null before Like. Clients are listed by name.
        Anadir(await _db.Clientes.AsNoTracking()
                .Where(c => EF.Functions.Like(c.Nombre, patron, esc)
                         || (c.NifCif != null && EF.Functions.Like(c.NifCif, patron, esc))
                         || (c.Telefono != null && EF.Functions.Like(c.Telefono, patron, esc)))
                .OrderBy(c => c.Nombre)
                .Select(c => new { c.Id, c.Nombre, c.NifCif, c.Telefono })
                .Take(PorSeccion + 1).ToListAsync(),
            c => new ResultadoBusqueda
            {
                Seccion = "Clientes", Tipo = "Cliente", Id = c.Id,
                Texto = Unir(c.Nombre, c.NifCif, c.Telefono),
            });

        // The plate is compared with both the raw and the normalized pattern, so either way of
        // typing it finds the vehicle.
        Anadir(await _db.Vehiculos.AsNoTracking()
                .Where(v => EF.Functions.Like(v.Matricula, patron, esc) || EF.Functions.Like(v.Matricula, patronMatricula, esc)
                         || EF.Functions.Like(v.Marca, patron, esc)
                         || EF.Functions.Like(v.Modelo, patron, esc)
                         || (v.Bastidor != null && EF.Functions.Like(v.Bastidor, patron, esc)))
                .OrderBy(v => v.Matricula)
                .Select(v => new { v.Id, v.Matricula, v.Marca, v.Modelo, Cliente = v.Cliente != null ? v.Cliente.Nombre : null })
                .Take(PorSeccion + 1).ToListAsync(),
            v => new ResultadoBusqueda
            {
                Seccion = "Clientes", Tipo = "Vehículo", Id = v.Id,
                Texto = Unir(v.Matricula, $"{v.Marca} {v.Modelo}".Trim(), v.Cliente),
            });

        // Work orders match by number, description, plate or owner name, and the newest are listed
        // first.
        Anadir(await _db.OrdenesTrabajo.AsNoTracking()
                .Where(o => o.Id == numero
                         || EF.Functions.Like(o.Descripcion, patron, esc)
                         || (o.Vehiculo != null && (EF.Functions.Like(o.Vehiculo.Matricula, patron, esc) || EF.Functions.Like(o.Vehiculo.Matricula, patronMatricula, esc)))
                         || (o.Vehiculo != null && o.Vehiculo.Cliente != null && EF.Functions.Like(o.Vehiculo.Cliente.Nombre, patron, esc)))
                .OrderByDescending(o => o.FechaCreacion)
                .Select(o => new { o.Id, o.Descripcion, Matricula = o.Vehiculo != null ? o.Vehiculo.Matricula : null })
                .Take(PorSeccion + 1).ToListAsync(),
            o => new ResultadoBusqueda
            {
                Seccion = "OT", Tipo = "OT", Id = o.Id,
                Texto = Unir($"OT {o.Id}", o.Matricula, Recortar(o.Descripcion)),
            });

        // An invoice without a linked client shows its Destinatario instead.
        Anadir(await _db.Facturas.AsNoTracking()
                .Where(f => EF.Functions.Like(f.Numero, patron, esc)
                         || (f.Cliente != null && EF.Functions.Like(f.Cliente.Nombre, patron, esc)))
                .OrderByDescending(f => f.FechaEmision)
                .Select(f => new { f.Id, f.Numero, Cliente = f.Cliente != null ? f.Cliente.Nombre : f.Destinatario, f.Total })
                .Take(PorSeccion + 1).ToListAsync(),
            f => new ResultadoBusqueda
            {
                Seccion = "PresupuestosFacturas", Tipo = "Factura", Id = f.Id,
                Texto = Unir(f.Numero, f.Cliente, $"{f.Total:0.00} €"),
            });

        Anadir(await _db.Presupuestos.AsNoTracking()
                .Where(p => EF.Functions.Like(p.Numero, patron, esc)
                         || (p.Cliente != null && EF.Functions.Like(p.Cliente.Nombre, patron, esc))
                         || (p.Vehiculo != null && (EF.Functions.Like(p.Vehiculo.Matricula, patron, esc) || EF.Functions.Like(p.Vehiculo.Matricula, patronMatricula, esc))))
                .OrderByDescending(p => p.FechaEmision)
                .Select(p => new { p.Id, p.Numero, Cliente = p.Cliente != null ? p.Cliente.Nombre : null, p.Total })
                .Take(PorSeccion + 1).ToListAsync(),
            p => new ResultadoBusqueda
            {
                Seccion = "PresupuestosFacturas", Tipo = "Presupuesto", Id = p.Id,
                Texto = Unir(p.Numero, p.Cliente, $"{p.Total:0.00} €"),
            });

        // The notice row has no Seccion or Id and always goes last.
        if (cortado)
            resultados.Add(new ResultadoBusqueda
            {
                EsAvisoDeCorte = true, Tipo = "ℹ",
                Texto = $"Solo se muestran {PorSeccion} de cada tipo: escribe más para afinar la búsqueda.",
            });
        return resultados;
    }

    /// <summary>
    /// Blank parts are skipped: ("Ana", null, "600") gives "Ana · 600".
    /// </summary>
    private static string Unir(params string?[] partes) =>
        string.Join(" · ", partes.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// A description of 61 characters becomes its first 60 followed by "…".
    /// </summary>
    private static string Recortar(string texto) => texto.Length > 60 ? texto[..60] + "…" : texto;
}
