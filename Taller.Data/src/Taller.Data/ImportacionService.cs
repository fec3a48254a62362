/*
 * Reads semicolon-separated UTF-8 CSV files and turns each row into client, vehicle, article,
 * warehouse, supplier or historical invoice entities on the shared TallerDbContext. Each import
 * method walks the rows produced by LeerCsv and reads fields by header name through the returned
 * accessor. It looks for an existing entity first among the tracked, unsaved ones (Local) and then
 * in the database, so a key repeated within one file is matched to the row that created it.
 * SaveChangesAsync is called once after the last row. Rows missing required data are skipped and
 * reported as "Fila n", where n is the line number in the file.
 */
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Importa maestros desde CSV (`;` separado, UTF-8, números es-ES): el mismo formato que escribe
/// <see cref="ExportacionService"/>, así que una exportación se puede volver a importar. Las columnas
/// se reconocen por su cabecera; las plantillas traen la cabecera de cada importación.
/// </summary>
public class ImportacionService
{
    /// <summary>
    /// es-ES uses a comma as the decimal separator and a dot to group thousands, so Decimal reads
    /// "1.234,50" as 1234.50; the invoice Fecha is parsed with this culture too.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-ES");
    private readonly TallerDbContext _db;

    public ImportacionService(TallerDbContext db) => _db = db;

    /// <summary>
    /// Client columns come before vehicle columns, so one row can create a client and its first
    /// vehicle; LeerCsv matches these names without regard to case.
    /// </summary>
    public static string PlantillaCsv() =>
        "Nombre;NIF;Telefono;Email;Direccion;FormaPago;PlazoPagoDias;Descuento%;Matricula;Marca;Modelo;Anio;Km;Bastidor\r\n";
    public static string PlantillaArticulosCsv() =>
        "Referencia;Descripcion;PrecioCoste;PrecioVenta;StockActual;StockMinimo;Almacen\r\n";
    public static string PlantillaProveedoresCsv() => "Nombre;NIF;Telefono;Email;Contacto;Web\r\n";
    public static string PlantillaFacturasHistoricasCsv() =>
        "Numero;Fecha;Cliente;BaseImponible;IVA;Total;Estado;Historica\r\n";

    /// <summary>
    /// Clientes con sus vehículos: una fila con «Nombre» es un cliente (se reutiliza si ya existe
    /// con ese NIF o nombre); si la fila trae «Matricula», el vehículo es de ese cliente, o del que
    /// nombra la columna «Cliente» (vehiculos.csv de la exportación).
    /// </summary>
    public async Task<ResultadoImportacion> ImportarClientesVehiculosAsync(string rutaCsv)
    {
        // ignoradas counts only vehicles skipped because their plate already exists; rows rejected
        // for lacking a name go to errores instead.
        int clientes = 0, vehiculos = 0, ignoradas = 0;
        var errores = new List<string>();
        foreach (var (n, f) in LeerCsv(rutaCsv))
        {
            // The exported vehicle file has no Nombre column, so the owner's name comes from
            // Cliente; an empty Nombre also falls back to it.
            var nombre = f("Nombre") is { Length: > 0 } nom ? nom : f("Cliente");
            var matricula = Matriculas.Normalizar(f("Matricula"));
            // A row without any name is rejected even if it carries a plate, because the vehicle
            // would have no owner.
            if (nombre.Length == 0) { errores.Add($"Fila {n}: falta el nombre del cliente."); continue; }

            var nif = f("NIF");
            // With a NIF the client is matched only by NIF, otherwise only by exact name; Coincide
            // applies the same rule in memory that the query applies in the database. An existing
            // client is reused as it is, and its other columns are not updated from the row.
            var cliente = _db.Clientes.Local.FirstOrDefault(c => Coincide(c.NifCif, c.Nombre, nif, nombre))
                ?? await _db.Clientes.FirstOrDefaultAsync(c => nif != "" ? c.NifCif == nif : c.Nombre == nombre);
            if (cliente is null)
            {
                cliente = new Cliente
                {
                    Nombre = nombre, NifCif = Nulo(nif), Telefono = Nulo(f("Telefono")), Email = Nulo(f("Email")),
                    Direccion = Nulo(f("Direccion")),
                    FormaPago = Enum.TryParse<FormaPago>(f("FormaPago"), out var fp) ? fp : default,
                    PlazoPagoDias = int.TryParse(f("PlazoPagoDias"), out var plazo) ? plazo : 0,
                    DescuentoPorcentaje = Decimal(f("Descuento%")),
                };
                _db.Clientes.Add(cliente);
                clientes++;
            }

            // A row with only client data stops here, having created or reused the client.
            if (matricula.Length == 0) continue;
            // The plate is checked after Normalizar, both among vehicles added earlier from this
            // file and in the database, so two rows with the same plate create one vehicle and
            // count the second as ignored.
            if (_db.Vehiculos.Local.Any(v => v.Matricula == matricula) || await _db.Vehiculos.AnyAsync(v => v.Matricula == matricula))
            {
                ignoradas++;
                continue;
            }
            // Anio becomes null and Km becomes 0 when the cell is empty or not an integer; Marca
            // and Modelo are stored as read, including empty strings.
            _db.Vehiculos.Add(new Vehiculo
            {
                Cliente = cliente, Matricula = matricula, Marca = f("Marca"), Modelo = f("Modelo"),
                Anio = int.TryParse(f("Anio"), out var anio) ? anio : null,
                Km = int.TryParse(f("Km"), out var km) ? km : 0, Bastidor = Nulo(f("Bastidor")),
            });
            vehiculos++;
        }
        // Nothing is written until every row has been processed; new vehicles reach the database
        // together with their new clients through the Cliente navigation.
        await _db.SaveChangesAsync();
        return new ResultadoImportacion(clientes, vehiculos, ignoradas, errores);
    }

    /// <summary>Artículos por referencia: los que ya existen se actualizan (el stock no, que solo cambia con movimientos).</summary>
    public async Task<ResultadoImport> ImportarArticulosAsync(string rutaCsv)
    {
        int creados = 0, actualizados = 0;
        var errores = new List<string>();
        foreach (var (n, f) in LeerCsv(rutaCsv))
        {
            var referencia = f("Referencia");
            // Referencia and Descripcion are required; other columns may be blank, and blank
            // numbers read as 0 through Decimal.
            if (referencia.Length == 0 || f("Descripcion").Length == 0)
            {
                errores.Add($"Fila {n}: faltan la referencia o la descripción.");
                continue;
            }
            Almacen? almacen = null;
            // A blank Almacen leaves the article's current warehouse unchanged. A named one is
            // looked up by exact name and created if no tracked or stored warehouse has that name,
            // so one new warehouse serves every row that names it.
            if (f("Almacen") is { Length: > 0 } nombreAlmacen)
            {
                almacen = _db.Almacenes.Local.FirstOrDefault(a => a.Nombre == nombreAlmacen)
                    ?? await _db.Almacenes.FirstOrDefaultAsync(a => a.Nombre == nombreAlmacen);
                if (almacen is null) _db.Almacenes.Add(almacen = new Almacen { Nombre = nombreAlmacen });
            }

            var articulo = _db.Articulos.Local.FirstOrDefault(a => a.Referencia == referencia)
                ?? await _db.Articulos.FirstOrDefaultAsync(a => a.Referencia == referencia);
            if (articulo is null)
            {
                // Stock is set only when the article is new; for an existing article the
                // StockActual column is ignored.
                articulo = new Articulo { Referencia = referencia, StockActual = Decimal(f("StockActual")) };
                _db.Articulos.Add(articulo);
                // The initial stock is recorded as an InventarioInicial movement from 0 to the
                // imported quantity, e.g. StockActual 5 gives Cantidad 5, StockAnterior 0 and
                // StockNuevo 5; zero or negative stock creates no movement.
                if (articulo.StockActual > 0)
                    _db.MovimientosStock.Add(new MovimientoStock
                    {
                        Articulo = articulo, Tipo = TipoMovimiento.InventarioInicial, Cantidad = articulo.StockActual,
                        StockAnterior = 0m, StockNuevo = articulo.StockActual, Referencia = "Importación CSV",
                    });
                creados++;
            }
            else actualizados++;
            // These fields are overwritten on both new and existing articles, so a blank price in
            // the file sets the price to 0.
            articulo.Descripcion = f("Descripcion");
            articulo.PrecioCoste = Decimal(f("PrecioCoste"));
            articulo.PrecioVenta = Decimal(f("PrecioVenta"));
            articulo.StockMinimo = Decimal(f("StockMinimo"));
            if (almacen is not null) articulo.Almacen = almacen;
        }
        await _db.SaveChangesAsync();
        return new ResultadoImport(creados, actualizados, 0, errores);
    }

    /// <summary>Proveedores por NIF (o nombre, si no lo traen): los que ya existen se actualizan.</summary>
    public async Task<ResultadoImport> ImportarProveedoresAsync(string rutaCsv)
    {
        int creados = 0, actualizados = 0;
        var errores = new List<string>();
        foreach (var (n, f) in LeerCsv(rutaCsv))
        {
            string nombre = f("Nombre"), nif = f("NIF");
            if (nombre.Length == 0) { errores.Add($"Fila {n}: falta el nombre del proveedor."); continue; }
            // Suppliers are matched by NIF or name in the same way as clients, but unlike clients
            // an existing supplier takes every column from the row.
            var proveedor = _db.Proveedores.Local.FirstOrDefault(p => Coincide(p.NifCif, p.Nombre, nif, nombre))
                ?? await _db.Proveedores.FirstOrDefaultAsync(p => nif != "" ? p.NifCif == nif : p.Nombre == nombre);
            if (proveedor is null) { _db.Proveedores.Add(proveedor = new Proveedor()); creados++; }
            else actualizados++;
            // Blank cells clear stored values because Nulo turns them into null, so importing a
            // file without Web erases the suppliers' web addresses.
            proveedor.Nombre = nombre;
            proveedor.NifCif = Nulo(nif);
            proveedor.Telefono = Nulo(f("Telefono"));
            proveedor.Email = Nulo(f("Email"));
            proveedor.Contacto = Nulo(f("Contacto"));
            proveedor.Web = Nulo(f("Web"));
        }
        await _db.SaveChangesAsync();
        return new ResultadoImport(creados, actualizados, 0, errores);
    }

    /// <summary>
    /// Facturas de otro programa, como históricas: quedan fuera de la cadena Veri*Factu. Las que ya
    /// existen con ese número se ignoran.
    /// </summary>
    public async Task<ResultadoImport> ImportarFacturasHistoricasAsync(string rutaCsv)
    {
        // ignorados counts invoices whose number already exists, either tracked or stored; those
        // invoices are left untouched.
        int creados = 0, ignorados = 0;
        var errores = new List<string>();
        foreach (var (n, f) in LeerCsv(rutaCsv))
        {
            var numero = f("Numero");
            // Fecha must parse with the es-ES culture (day before month); a row that fails is
            // reported, not imported.
            if (numero.Length == 0 || !DateTime.TryParse(f("Fecha"), Cultura, out var fecha))
            {
                errores.Add($"Fila {n}: faltan el número o una fecha válida.");
                continue;
            }
            if (_db.Facturas.Local.Any(x => x.Numero == numero) || await _db.Facturas.AnyAsync(x => x.Numero == numero))
            {
                ignorados++;
                continue;
            }
            var nombre = f("Cliente");
            // The client is searched only by exact name among stored clients. When none matches,
            // the name is kept in Destinatario so the invoice still shows who it was for.
            var cliente = nombre.Length == 0 ? null : await _db.Clientes.FirstOrDefaultAsync(c => c.Nombre == nombre);
            // The amounts are taken as given, not recalculated from lines; an Estado that is
            // missing or is not an EstadoFactura name defaults to Pagada.
            _db.Facturas.Add(new Factura
            {
                Numero = numero, FechaEmision = fecha, EsHistorica = true,
                ClienteId = cliente?.Id, Destinatario = cliente is null ? Nulo(nombre) : null,
                Subtotal = Decimal(f("BaseImponible")), TotalIVA = Decimal(f("IVA")), Total = Decimal(f("Total")),
                Estado = Enum.TryParse<EstadoFactura>(f("Estado"), out var estado) ? estado : EstadoFactura.Pagada,
            });
            creados++;
        }
        await _db.SaveChangesAsync();
        return new ResultadoImport(creados, 0, ignorados, errores);
    }

    /// <summary>
    /// With a non-empty NIF only the NIF decides, so the same name with a different NIF is a
    /// different record; without a NIF the names must match exactly.
    /// </summary>
    private static bool Coincide(string? nifGuardado, string nombreGuardado, string nif, string nombre)
        => nif != "" ? nifGuardado == nif : nombreGuardado == nombre;

    /// <summary>
    /// Optional columns store null instead of an empty string.
    /// </summary>
    private static string? Nulo(string valor) => valor.Length == 0 ? null : valor;

    /// <summary>
    /// Anything that fails to parse, including an empty cell, gives 0.
    /// </summary>
    private static decimal Decimal(string valor)
        => decimal.TryParse(valor, NumberStyles.Number, Cultura, out var d) ? d : 0m;

    /// <summary>Filas del CSV (número de fila en el fichero y lector de campo por nombre de columna).</summary>
    private static IEnumerable<(int Fila, Func<string, string> Campo)> LeerCsv(string ruta)
    {
        // The whole file is read into memory, and its first line is the header.
        var lineas = File.ReadAllLines(ruta, Encoding.UTF8);
        if (lineas.Length == 0) yield break;
        // Header names are trimmed and matched without regard to case, so "nif" and "NIF" reach
        // the same column; a repeated header name makes ToDictionary throw.
        var columnas = Campos(lineas[0]).Select((c, i) => (c, i))
            .ToDictionary(x => x.c.Trim(), x => x.i, StringComparer.OrdinalIgnoreCase);
        for (var n = 1; n < lineas.Length; n++)
        {
            // Blank lines are skipped but still counted, so reported row numbers match the file's
            // lines.
            if (string.IsNullOrWhiteSpace(lineas[n])) continue;
            var campos = Campos(lineas[n]);
            yield return (n + 1, nombre => columnas.TryGetValue(nombre, out var i) && i < campos.Count ? campos[i].Trim() : "");
        }
    }

    /// <summary>Separa una línea por `;` respetando comillas; quita el apóstrofo que protege de fórmulas.</summary>
    private static List<string> Campos(string linea)
    {
        var campos = new List<string>();
        var actual = new StringBuilder();
        // comillas is true while inside a quoted section; entrecomillado records that the current
        // field had quotes, which Fin needs, and is reset at each separator.
        bool comillas = false, entrecomillado = false;
        for (var i = 0; i < linea.Length; i++)
        {
            var c = linea[i];
            if (comillas)
            {
                // Inside quotes a doubled quote is a literal quote and semicolons are kept as
                // text; a single quote closes the section.
                if (c == '"' && i + 1 < linea.Length && linea[i + 1] == '"') { actual.Append('"'); i++; }
                else if (c == '"') comillas = false;
                else actual.Append(c);
            }
            else if (c == '"') comillas = entrecomillado = true;
            else if (c == ';') { campos.Add(Fin(actual, entrecomillado)); actual.Clear(); entrecomillado = false; }
            else actual.Append(c);
        }
        // The last field has no separator after it, so it is added here; an empty line gives one
        // empty field.
        campos.Add(Fin(actual, entrecomillado));
        return campos;
    }

    private static string Fin(StringBuilder campo, bool entrecomillado)
    {
        var s = campo.ToString();
        // The leading apostrophe is removed only from quoted fields whose next character can start
        // a formula, e.g. "'=SUMA" becomes "=SUMA", while an unquoted 'abc or a lone apostrophe is
        // kept.
        return entrecomillado && s.StartsWith('\'') && s.Length > 1 && s[1] is '=' or '+' or '-' or '@' or '\t' or '\r' ? s[1..] : s;
    }
}
