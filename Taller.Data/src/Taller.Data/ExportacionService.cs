/*
 * Reads clients, vehicles, articles, suppliers and invoices without change tracking and writes
 * each set as one semicolon-separated CSV entry inside a single ZIP. ExportarTodoAsync hands
 * EscribirZipAsync to EscrituraAtomica.GenerarAsync, so the archive is built on a temporary path
 * and replaces the destination only if it ends up non-empty. EscribirCsv assembles each file in
 * memory, and every field passes through EscaparCsv.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>Exporta los datos maestros del taller a CSV (`;` separado,
/// UTF-8 con BOM, compatible con Excel) y los empaqueta en un ZIP.</summary>
public class ExportacionService
{
    /// <summary>
    /// The es-ES culture writes a decimal comma, which does not clash with the ';' separator: 12.5m
    /// with "0.##" becomes "12,5".
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-ES");
    private readonly TallerDbContext _db;

    public ExportacionService(TallerDbContext db) => _db = db;

    /// <summary>Genera el ZIP indicado con todos los maestros. Devuelve la
    /// ruta recibida.</summary>
    public async Task<string> ExportarTodoAsync(string rutaZip)
    {
        // El ZIP se escribe entero en un temporal y solo al acabar sustituye
        // al destino: interrumpir la exportación no deja un ZIP a medias
        // escondido bajo el nombre bueno.
        await EscrituraAtomica.GenerarAsync(rutaZip, EscribirZipAsync);
        return rutaZip;
    }

    private async Task EscribirZipAsync(string rutaZip)
    {
        // The path here is the temporary one. The using disposes the archive when this method
        // finishes, which writes the ZIP directory before the non-empty check runs.
        using var zip = ZipFile.Open(rutaZip, ZipArchiveMode.Create);

        var clientes = await _db.Clientes.AsNoTracking().OrderBy(c => c.Nombre).ToListAsync();
        await EscribirCsv(zip, "clientes.csv",
            "Nombre;NIF;Telefono;Email;Direccion;FormaPago;PlazoPagoDias;Descuento%",
            clientes.Select(c => new[]
            {
                c.Nombre, c.NifCif ?? "", c.Telefono ?? "", c.Email ?? "", c.Direccion ?? "",
                c.FormaPago.ToString(), c.PlazoPagoDias.ToString(),
                c.DescuentoPorcentaje.ToString("0.##", Cultura)
            }));

        // Vehicles and articles have no OrderBy, so their rows come in whatever order the database
        // returns.
        var vehiculos = await _db.Vehiculos.AsNoTracking().Include(v => v.Cliente).ToListAsync();
        await EscribirCsv(zip, "vehiculos.csv",
            "Matricula;Marca;Modelo;Anio;Km;Bastidor;Cliente",
            vehiculos.Select(v => new[]
            {
                v.Matricula, v.Marca, v.Modelo, v.Anio?.ToString() ?? "", v.Km.ToString(),
                v.Bastidor ?? "", v.Cliente?.Nombre ?? ""
            }));

        var articulos = await _db.Articulos.AsNoTracking().Include(a => a.Almacen).ToListAsync();
        await EscribirCsv(zip, "articulos.csv",
            "Referencia;Descripcion;PrecioCoste;PrecioVenta;StockActual;StockMinimo;Almacen",
            articulos.Select(a => new[]
            {
                a.Referencia, a.Descripcion, a.PrecioCoste.ToString("0.##", Cultura),
                a.PrecioVenta.ToString("0.##", Cultura), a.StockActual.ToString("0.##", Cultura),
                a.StockMinimo.ToString("0.##", Cultura), a.Almacen?.Nombre ?? ""
            }));

        var proveedores = await _db.Proveedores.AsNoTracking().OrderBy(p => p.Nombre).ToListAsync();
        await EscribirCsv(zip, "proveedores.csv", "Nombre;NIF;Telefono;Email;Contacto;Web",
            proveedores.Select(p => new[]
            {
                p.Nombre, p.NifCif ?? "", p.Telefono ?? "", p.Email ?? "", p.Contacto ?? "", p.Web ?? ""
            }));

        var facturas = await _db.Facturas.AsNoTracking().Include(f => f.Cliente)
            .OrderBy(f => f.FechaEmision).ToListAsync();
        // Invoices with no linked client fall back to Destinatario, and then to an empty string.
        // Amounts always keep two decimals, e.g. "1234,50".
        await EscribirCsv(zip, "facturas.csv",
            "Numero;Fecha;Cliente;BaseImponible;IVA;Total;Estado;Historica",
            facturas.Select(f => new[]
            {
                f.Numero, f.FechaEmision.ToString("dd/MM/yyyy"),
                f.Cliente?.Nombre ?? f.Destinatario ?? "",
                f.Subtotal.ToString("0.00", Cultura), f.TotalIVA.ToString("0.00", Cultura),
                f.Total.ToString("0.00", Cultura), f.Estado.ToString(), f.EsHistorica ? "Sí" : "No"
            }));
    }

    /// <summary>
    /// The header and all rows are joined in a StringBuilder first, and only then written to a new
    /// entry. Disposing the writer and stream before returning flushes the text into the archive.
    /// </summary>
    private static async Task EscribirCsv(ZipArchive zip, string nombre, string cabecera, IEnumerable<string[]> filas)
    {
        var sb = new StringBuilder();
        sb.AppendLine(cabecera);
        foreach (var f in filas)
            sb.AppendLine(string.Join(";", f.Select(EscaparCsv)));

        var entry = zip.CreateEntry(nombre);
        await using var stream = entry.Open();
        // Passing true emits the UTF-8 BOM that lets Excel read accented characters correctly.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        await writer.WriteAsync(sb.ToString());
    }

    /// <summary>
    /// A field starting with one of these characters is quoted and prefixed with an apostrophe so
    /// Excel shows it as text: "-5" becomes "'-5" inside quotes. Empty fields are returned
    /// unchanged.
    /// </summary>
    private static string EscaparCsv(string campo)
    {
        // Formula injection: celdas que empiezan por = + - @ las interpreta
        // Excel como fórmulas al abrir el CSV.
        if (campo.Length > 0 && campo[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            return "\"'" + campo.Replace("\"", "\"\"") + "\"";
        // Separators, quotes or line breaks force quoting, with inner quotes doubled: a"b becomes
        // "a""b".
        if (campo.Contains(';') || campo.Contains('"') || campo.Contains('\n') || campo.Contains('\r'))
            return "\"" + campo.Replace("\"", "\"\"") + "\"";
        return campo;
    }
}
