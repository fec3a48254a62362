/*
 * Integration tests that run the data-layer repositories and the import, export and reset services
 * against a fresh test database in each test. Each test creates a BaseDePrueba, opens contexts
 * from it with Crear and disposes both. Several tests open a second context so the assertions read
 * what was persisted, not entities still tracked in memory. Repositories are wired by hand in
 * dependency order: stock movements feed work orders, and work orders feed quotes and invoices.
 */
using System.IO.Compression;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.Data;

public class RepositoriosTests
{
    /// <summary>
    /// Saves a vehicle together with a new owner so the tests get real generated Ids; the save
    /// fills ClienteId, which is later used as the quote's client.
    /// </summary>
    private static async Task<Vehiculo> VehiculoConClienteAsync(TallerDbContext db)
    {
        var vehiculo = new Vehiculo { Matricula = "1234BCD", Cliente = new Cliente { Nombre = "Ana Pérez" } };
        db.Vehiculos.Add(vehiculo);
        await db.SaveChangesAsync();
        return vehiculo;
    }

    [Fact]
    public async Task Presupuesto_aceptado_pasa_a_OT_con_sus_lineas()
    {
        using var bd = new BaseDePrueba();
        using var db = bd.Crear();
        var vehiculo = await VehiculoConClienteAsync(db);
        // PresupuestoRepository needs an OrdenTrabajoRepository to create the work order on
        // conversion, and that repository needs the stock movement repository.
        var repo = new PresupuestoRepository(db, new OrdenTrabajoRepository(db, new MovimientoStockRepository(db)));
        var presupuesto = await repo.CrearAsync(new Presupuesto
        {
            ClienteId = vehiculo.ClienteId, VehiculoId = vehiculo.Id,
            Lineas = { new LineaPresupuesto { Descripcion = "Cambio de aceite", Cantidad = 1, PrecioUnitario = 40m } }
        }, "jefe");

        // Conversion copies the vehicle and the lines into a new order and links the quote back to
        // it through OrdenTrabajoId, which the last assertion reads from the database.
        var ot = await repo.ConvertirEnOTAsync(presupuesto.Id, "jefe");

        Assert.Equal(vehiculo.Id, ot.VehiculoId);
        Assert.Equal("Cambio de aceite", Assert.Single(ot.Lineas).Descripcion);
        Assert.Equal(ot.Id, (await db.Presupuestos.FindAsync(presupuesto.Id))!.OrdenTrabajoId);
    }

    [Fact]
    public async Task Anular_la_factura_de_una_OT_deja_volver_a_facturarla()
    {
        using var bd = new BaseDePrueba();
        using var db = bd.Crear();
        var vehiculo = await VehiculoConClienteAsync(db);
        var otRepo = new OrdenTrabajoRepository(db, new MovimientoStockRepository(db));
        var ot = await otRepo.CrearAsync(new OrdenTrabajo
        {
            VehiculoId = vehiculo.Id, Estado = EstadoOT.Finalizado,
            Lineas = { new LineaOT { Descripcion = "Mano de obra", Cantidad = 2, PrecioUnitario = 45m, Subtotal = 90m } }
        }, "jefe");
        var facturas = new FacturaRepository(db, otRepo, new MovimientoStockRepository(db));

        var primera = await facturas.EmitirOrdenAsync(ot.Id, "jefe", "B12345674");
        Assert.True(primera.EsNueva);
        Assert.False((await facturas.EmitirOrdenAsync(ot.Id, "jefe", "B12345674")).EsNueva); // ya tiene factura viva

        // Annulling frees the order, so the next issue creates a new invoice with a different
        // number, and the state change is logged in CambiosEstadoFactura.
        Assert.True(await facturas.CambiarEstadoAsync(primera.Factura.Id, EstadoFactura.Anulada, "jefe"));
        var segunda = await facturas.EmitirOrdenAsync(ot.Id, "jefe", "B12345674");

        Assert.True(segunda.EsNueva);
        Assert.NotEqual(primera.Factura.Numero, segunda.Factura.Numero);
        Assert.Contains(db.CambiosEstadoFactura, c => c.FacturaId == primera.Factura.Id && c.Estado == EstadoFactura.Anulada);
    }

    [Fact]
    public async Task Importa_clientes_y_vehiculos_con_el_formato_de_la_plantilla()
    {
        using var bd = new BaseDePrueba();
        using var db = bd.Crear();
        var csv = Path.GetTempFileName();
        // Rows follow the template header, so the first data row is file row 2 and the third is
        // row 4. Row 4 has neither name nor NIF and is the one rejected. The plate 1234-bcd is
        // expected back as 1234BCD. The second row repeats the first client's name and NIF, so
        // only its vehicle is added.
        File.WriteAllText(csv, ImportacionService.PlantillaCsv()
            + "Talleres Sur SL;B12345674;600111222;;;Transferencia;30;5;1234-bcd;Seat;Ibiza;2018;85000;\r\n"
            + "Talleres Sur SL;B12345674;;;;;;;5678CDF;Renault;Clio;;;\r\n"
            + ";;600999999;;;;;;9999ZZZ;Ford;Focus;;;\r\n");

        var r = await new ImportacionService(db).ImportarClientesVehiculosAsync(csv);

        Assert.Equal((1, 2), (r.ClientesCreados, r.VehiculosCreados));
        Assert.Contains("Fila 4", Assert.Single(r.Errores));
        var cliente = Assert.Single(db.Clientes);
        // The first row's payment columns land in FormaPago, PlazoPagoDias and
        // DescuentoPorcentaje: Transferencia, 30 and 5.
        Assert.Equal((FormaPago.Transferencia, 30, 5m), (cliente.FormaPago, cliente.PlazoPagoDias, cliente.DescuentoPorcentaje));
        Assert.Equal(["1234BCD", "5678CDF"], db.Vehiculos.Select(v => v.Matricula).OrderBy(m => m).ToArray());
    }

    [Fact]
    public async Task Los_articulos_exportados_se_vuelven_a_importar()
    {
        using var origen = new BaseDePrueba();
        var zip = Path.Combine(Path.GetTempPath(), $"export-{Guid.NewGuid():N}.zip");
        using (var db = origen.Crear())
        {
            // The description holds the CSV separator and double quotes, so the round trip passes
            // only if export quotes and escapes the field and import reads it back intact.
            db.Articulos.Add(new Articulo { Referencia = "FLT-01", Descripcion = "Filtro; aceite \"largo\"", PrecioCoste = 3.5m,
                PrecioVenta = 7.25m, StockActual = 4, StockMinimo = 1, Almacen = new Almacen { Nombre = "Central" } });
            await db.SaveChangesAsync();
            await new ExportacionService(db).ExportarTodoAsync(zip);
        }
        var csv = Path.GetTempFileName();
        // The export is a zip. Only its articulos.csv entry is extracted, with overwrite on,
        // because GetTempFileName has already created the file.
        using (var archivo = ZipFile.OpenRead(zip)) archivo.GetEntry("articulos.csv")!.ExtractToFile(csv, true);

        using var destino = new BaseDePrueba();
        using (var db = destino.Crear())
        {
            var r = await new ImportacionService(db).ImportarArticulosAsync(csv);
            Assert.Equal((1, 0), (r.Creados, r.Actualizados));
        }
        // A new context reads from the database. The warehouse has to be recreated from its name,
        // because the destination database started without one.
        using (var db = destino.Crear())
        {
            var a = Assert.Single(db.Articulos);
            Assert.Equal(("Filtro; aceite \"largo\"", 3.5m, 7.25m, 4m), (a.Descripcion, a.PrecioCoste, a.PrecioVenta, a.StockActual));
            Assert.Equal("Central", db.Almacenes.Single(x => x.Id == a.AlmacenId).Nombre);
        }
    }

    [Fact]
    public async Task Empezar_de_cero_vacia_los_datos_de_trabajo_y_conserva_los_usuarios()
    {
        using var bd = new BaseDePrueba();
        using (var db = bd.Crear())
        {
            await VehiculoConClienteAsync(db);
            db.Usuarios.Add(new Usuario { NombreUsuario = "jefe", NombreCompleto = "Jefe", Rol = RolUsuario.Jefe });
            // The reception hangs off a supplier order and a supplier, so the reset has to clear
            // these linked rows along with clients and vehicles.
            db.RecepcionesMercancia.Add(new RecepcionMercancia { Numero = "REC-1",
                PedidoProveedor = new PedidoProveedor { Numero = "PED-1", Proveedor = new Proveedor { Nombre = "Recambios" } } });
            await db.SaveChangesAsync();
            await new ResetDatosService(db).BorrarDatosDeTrabajoAsync();
        }
        using (var db = bd.Crear())
        {
            Assert.Empty(db.Clientes);
            Assert.Empty(db.Vehiculos);
            Assert.Empty(db.PedidosProveedor);
            Assert.Single(db.Usuarios);
        }
    }
}
