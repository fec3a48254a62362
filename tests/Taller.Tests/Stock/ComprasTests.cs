/*
 * Tests supplier management, purchase orders, goods receipt and supplier invoices by driving the
 * app's view models on a ProgramaDePrueba harness, with Pantalla and Sembrar imported from
 * ArticulosTests. Each test creates its own harness and seeds data through short-lived contexts.
 * It then runs view-model commands and checks both the Mensaje text and data read back from a
 * fresh context or a fresh screen. Where a command would open a MessageBox or file dialog, the
 * test calls the repository or service directly with the input the command would build.
 * PedidoAsync creates orders through the order screen, and RecibirAsync turns that screen's
 * reception lines into repository input.
 */
using Microsoft.EntityFrameworkCore;
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;
using static Taller.Tests.Stock.ArticulosTests;

namespace Taller.Tests.Stock;

/// <summary>Proveedores, pedidos, recepción y facturas de proveedor, como los crean StockView y ComprasView.</summary>
public class ComprasTests
{
    /// <summary>
    /// Saves the supplier in its own context, which is disposed on return; the returned entity
    /// carries the Id assigned by SaveChanges. Its 5% discount is what order lines pick up in the
    /// order test.
    /// </summary>
    private static Proveedor SembrarProveedor(ProgramaDePrueba p, string nombre = "Recambios Sur")
    {
        using var db = p.Db();
        var proveedor = new Proveedor { Nombre = nombre, DescuentoPorcentaje = 5m };
        db.Proveedores.Add(proveedor);
        db.SaveChanges();
        return proveedor;
    }

    /// <summary>Un pedido hecho desde la pantalla de pedidos, con una línea por artículo.</summary>
    private static async Task<PedidosProveedorViewModel> PedidoAsync(ProgramaDePrueba p, params (string Referencia, decimal Cantidad)[] lineas)
    {
        // NuevoPedido runs before the supplier is chosen, and the first available supplier is
        // always taken, so callers seed exactly the supplier they want. Every line is priced at
        // 10.
        var vm = await Pantalla<PedidosProveedorViewModel>(p);
        vm.NuevoPedidoCommand.Execute(null);
        vm.ProveedorFormulario = vm.ProveedoresDisponibles[0];
        foreach (var (referencia, cantidad) in lineas)
        {
            // Single throws if the reference is missing or appears twice among the available
            // articles.
            vm.ArticuloLinea = vm.ArticulosDisponibles.Single(a => a.Referencia == referencia);
            vm.CantidadLinea = cantidad;
            vm.PrecioLinea = 10m;
            vm.AgregarLineaCommand.Execute(null);
        }
        // The returned view model is reused by callers for PedidoSeleccionado and LineasRecepcion
        // of the saved order.
        await vm.GuardarPedidoCommand.ExecuteAsync(null);
        return vm;
    }

    [Fact]
    public async Task Proveedores_se_dan_de_alta_se_editan_se_borran_y_se_importan()
    {
        using var p = new ProgramaDePrueba();
        var vm = await Pantalla<ProveedoresViewModel>(p);

        // "B1234" is rejected as an invalid NIF and nothing is created; the second save, with a
        // valid NIF and 5% discount, creates Recambios Sur.
        vm.ProveedorNombre = "Recambios Sur"; vm.ProveedorNif = "B1234";
        await vm.GuardarProveedorCommand.ExecuteAsync(null);
        Assert.Equal("El NIF/CIF «B1234» no es válido. Déjalo vacío si no lo tienes a mano.", vm.Mensaje);
        vm.ProveedorNif = "B12345674"; vm.ProveedorDescuentoPct = 5m;
        await vm.GuardarProveedorCommand.ExecuteAsync(null);
        vm.NuevoProveedorCommand.Execute(null);
        vm.ProveedorNombre = "Neumáticos Norte";
        await vm.GuardarProveedorCommand.ExecuteAsync(null);
        Assert.Equal("Proveedor creado correctamente.", vm.Mensaje);
        // The list is sorted by name, so index 1 is Recambios Sur and index 0 is Neumáticos Norte.
        Assert.Equal(["Neumáticos Norte", "Recambios Sur"], vm.Proveedores.Select(x => x.Nombre));

        // Selecting loads the form, so the save updates the existing supplier instead of creating
        // one.
        vm.ProveedorSeleccionado = vm.Proveedores[1];
        vm.ProveedorTelefono = "950111222";
        await vm.GuardarProveedorCommand.ExecuteAsync(null);
        Assert.Equal("Proveedor actualizado correctamente.", vm.Mensaje);
        // Con pedidos no se borra, y la pantalla sigue borrando los demás.
        using (var db = p.Db()) { db.PedidosProveedor.Add(new PedidoProveedor { Numero = "PED-1", ProveedorId = vm.Proveedores[1].Id }); db.SaveChanges(); }
        // Reselected after the order was inserted behind the screen's back; deletion is refused
        // while orders exist.
        vm.ProveedorSeleccionado = vm.Proveedores[1];
        await vm.EliminarProveedorCommand.ExecuteAsync(null);
        Assert.Equal("No se puede eliminar: el proveedor tiene pedidos asociados.", vm.Mensaje);
        vm.ProveedorSeleccionado = vm.Proveedores[0];
        await vm.EliminarProveedorCommand.ExecuteAsync(null);
        Assert.Equal("Proveedor eliminado.", vm.Mensaje);
        // The survivor keeps the phone edited above and the 5% discount entered at creation.
        Assert.Equal(("Recambios Sur", "950111222", 5m), (Assert.Single(vm.Proveedores).Nombre, vm.Proveedores[0].Telefono, vm.Proveedores[0].DescuentoPorcentaje));

        // ImportarCsvCommand abre un diálogo de fichero: se importa el fichero elegido como hace el comando.
        var csv = Path.Combine(p.Carpeta, "proveedores.csv");
        // The first row carries the existing supplier's NIF and ends up as an update that renames
        // it; the second, with no NIF, creates a supplier; the row with only a NIF and no name is
        // the single error.
        File.WriteAllText(csv, ImportacionService.PlantillaProveedoresCsv()
            + "Recambios Sur SL;B12345674;950333444;;Luis;\r\n"
            + "Frenos Levante;;;pedidos@frenos.es;;\r\n"
            + ";A58818501;;;;\r\n");
        var r = await p.Crear<ImportacionService>().ImportarProveedoresAsync(csv);
        Assert.Equal((1, 1), (r.Creados, r.Actualizados));
        Assert.Contains("Fila 4", Assert.Single(r.Errores));
        // A new screen re-reads the database, so the rename shows and no plain "Recambios Sur"
        // remains.
        var otra = await Pantalla<ProveedoresViewModel>(p);
        Assert.Equal(["Frenos Levante", "Recambios Sur SL"], otra.Proveedores.Select(x => x.Nombre));
    }

    [Fact]
    public async Task Pedido_a_proveedor_con_varias_lineas_y_reposicion_de_lo_bajo_minimos()
    {
        using var p = new ProgramaDePrueba();
        var proveedor = SembrarProveedor(p);
        Sembrar(p,
            new Articulo { Referencia = "FIL-01", Descripcion = "Filtro", StockActual = 1m, StockMinimo = 3m, ProveedorId = proveedor.Id, PrecioCoste = 4m },
            new Articulo { Referencia = "PAS-02", Descripcion = "Pastillas", StockActual = 0m, StockMinimo = 2m },
            new Articulo { Referencia = "BUJ-03", Descripcion = "Bujía", StockActual = 9m, StockMinimo = 2m, ProveedorId = proveedor.Id });

        // The two FIL-01 entries (2 and 1) end up as one line of 3, and every line takes the
        // supplier's 5% discount.
        var vm = await PedidoAsync(p, ("FIL-01", 2m), ("BUJ-03", 4m), ("FIL-01", 1m));

        Assert.StartsWith("Pedido PED-", vm.Mensaje);
        var pedido = vm.PedidoSeleccionado!;
        Assert.Equal(("Recambios Sur", EstadoPedidoProveedor.Pendiente), (pedido.Proveedor!.Nombre, pedido.Estado));
        Assert.Equal([("BUJ-03", 4m, 5m), ("FIL-01", 3m, 5m)],
            pedido.Lineas.Select(l => (l.Articulo!.Referencia, l.CantidadPedida, l.DescuentoPorcentaje)).OrderBy(l => l.Referencia));

        // El filtro ya tiene 3 en camino (2×3 − 1 − 3 = 2 por pedir); las pastillas no tienen proveedor.
        await vm.GenerarReposicionCommand.ExecuteAsync(null);
        // Only FIL-01 qualifies: PAS-02 has no supplier and BUJ-03 is above its minimum (9 ≥ 2).
        // Its price 4 comes from PrecioCoste, not the 10 used for manual lines.
        Assert.Equal("Generados 1 pedido(s) de reposición. 1 artículo(s) bajo mínimos no tienen proveedor asignado (ponlo en su ficha de Stock).", vm.Mensaje);
        var reposicion = vm.Pedidos.Single(x => x.Observaciones == "Reposición automática de artículos bajo mínimos");
        Assert.Equal(("FIL-01", 2m, 4m), (Assert.Single(reposicion.Lineas).Articulo!.Referencia, reposicion.Lineas[0].CantidadPedida, reposicion.Lineas[0].PrecioUnitario));
        // The replenishment order's 2 now also counts as on order: 2×3 − 1 − 3 − 2 = 0, so nothing
        // is generated.
        await vm.GenerarReposicionCommand.ExecuteAsync(null);
        Assert.StartsWith("Generados 0 pedido(s)", vm.Mensaje);

        // CancelarPedidoCommand confirma con MessageBox: lo que hace después. Lo cancelado ya no está en camino.
        await p.Crear<PedidoProveedorRepository>().CambiarEstadoAsync(pedido.Id, EstadoPedidoProveedor.Cancelado);
        await vm.GenerarReposicionCommand.ExecuteAsync(null);
        // Only the earlier replenishment (2) is still pending, so 2×3 − 1 − 2 = 3 is ordered; the
        // cancelled order's total of 7 is excluded by the state filter.
        Assert.Equal(3m, vm.Pedidos.Where(x => x.Estado == EstadoPedidoProveedor.Pendiente).Max(x => x.Lineas.Sum(l => l.CantidadPedida)));
    }

    // RegistrarRecepcionCommand avisa con MessageBox (recortes, OT desbloqueada): se pasa al repositorio
    // lo que el comando arma con las líneas de recepción de la pantalla. El repositorio y el suyo de
    // movimientos comparten un contexto, como en el ámbito de una pantalla de App.
    private static Task<RecepcionResultado> RecibirAsync(ProgramaDePrueba p, PedidosProveedorViewModel vm) =>
        Recepciones(p.Crear<TallerDbContext>()).CrearRecepcionAsync(vm.PedidoIdEdicion,
            vm.LineasRecepcion.Where(l => l.CantidadARecibir > 0)
                .Select(l => new LineaRecepcionEntrada(l.LineaPedido.Id, l.CantidadARecibir,
                    (l.NumerosSerieTexto ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()))
                .ToList(), p.Usuario.NombreUsuario);

    /// <summary>
    /// Both repositories receive the same context instance, so the reception and its stock
    /// movements are tracked together.
    /// </summary>
    private static RecepcionMercanciaRepository Recepciones(TallerDbContext db) => new(db, new MovimientoStockRepository(db));

    [Fact]
    public async Task Recepcion_parcial_con_numeros_de_serie_y_recorte_de_lo_recibido_de_mas()
    {
        using var p = new ProgramaDePrueba();
        SembrarProveedor(p);
        Sembrar(p, new Articulo { Referencia = "BAT-70", Descripcion = "Batería", StockActual = 1m },
            new Articulo { Referencia = "ESC-01", Descripcion = "Escobilla" });
        // One reception line per ordered article: BAT-70 for 2 and ESC-01 for 3.
        var vm = await PedidoAsync(p, ("BAT-70", 2m), ("ESC-01", 3m));
        Assert.Equal(2, vm.LineasRecepcion.Count);

        // "SN-1, SN-2" is split on the comma and trimmed by RecibirAsync into two serial numbers.
        // Only 1 of the 3 brushes is received.
        vm.LineasRecepcion[0].CantidadARecibir = 2m; vm.LineasRecepcion[0].NumerosSerieTexto = "SN-1, SN-2";
        vm.LineasRecepcion[1].CantidadARecibir = 1m;
        await RecibirAsync(p, vm);
        // Searching and reselecting reloads the order. The batteries are fully received and drop
        // out of LineasRecepcion, leaving ESC-01 with 3 − 1 = 2 pending.
        await vm.BuscarCommand.ExecuteAsync(null);
        vm.PedidoSeleccionado = vm.Pedidos[0];
        Assert.Equal(EstadoPedidoProveedor.ParcialmenteRecibido, vm.PedidoSeleccionado.Estado);
        Assert.Equal(2m, Assert.Single(vm.LineasRecepcion).Pendiente);

        vm.LineasRecepcion[0].CantidadARecibir = 5m;
        // Asking for 5 with 2 pending receives only 2 and reports the cut in Recortes.
        var r = await RecibirAsync(p, vm);
        Assert.Equal("ESC-01: indicaste 5 y solo quedaban 2 pendientes.", Assert.Single(r.Recortes!));
        // The same call again, with 5 still typed, finds nothing pending and throws.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => RecibirAsync(p, vm));
        Assert.StartsWith("Este pedido ya está recibido por completo.", ex.Message);
        // «Eliminar pedido» (tras su MessageBox) no borra un pedido con recepciones, y la pantalla sigue guardando.
        var pedidos = p.Crear<PedidoProveedorRepository>();
        // Either exception type is accepted: the refusal to delete an order with receptions may
        // come from the repository or from the database.
        Assert.True(await Record.ExceptionAsync(() => pedidos.EliminarAsync(vm.PedidoIdEdicion)) is DbUpdateException or InvalidOperationException);
        Assert.True(await pedidos.CambiarEstadoAsync(vm.PedidoIdEdicion, EstadoPedidoProveedor.Recibido));

        using var db = p.Db();
        Assert.Equal(EstadoPedidoProveedor.Recibido, db.PedidosProveedor.Single().Estado);
        // BAT-70: 1 + 2 = 3; ESC-01, seeded with no stock: 1 + 2 = 3.
        Assert.Equal([3m, 3m], db.Articulos.OrderBy(a => a.Referencia).Select(a => a.StockActual));
        Assert.Equal(["SN-1", "SN-2"], db.NumerosSerie.OrderBy(n => n.Numero).Select(n => n.Numero));
        // Two receptions; the rejected third attempt adds none.
        Assert.Equal(2, db.RecepcionesMercancia.Count());
    }

    [Fact]
    public async Task El_stock_cuadra_tras_recepcion_ajuste_y_recuento()
    {
        using var p = new ProgramaDePrueba();
        SembrarProveedor(p);
        // Sembrar returns the seeded articles, so index 0 is the oil with its Id.
        var articulo = Sembrar(p, new Articulo { Referencia = "ACE-5W30", Descripcion = "Aceite", StockActual = 4m })[0];
        var pedidos = await PedidoAsync(p, ("ACE-5W30", 3m));
        pedidos.LineasRecepcion[0].CantidadARecibir = 3m;
        // Receiving 3 takes stock from 4 to 7.
        await RecibirAsync(p, pedidos);

        var articulos = await Pantalla<ArticulosViewModel>(p);
        articulos.ArticuloSeleccionado = articulos.Articulos[0];
        articulos.CantidadAjuste = -2m;
        // The −2 adjustment takes stock from 7 to 5, which the count screen then shows as
        // StockSistema.
        await articulos.AjustarStockCommand.ExecuteAsync(null);

        var recuento = await Pantalla<InventarioRecuentoViewModel>(p);
        var fila = recuento.Filas[0];
        Assert.Equal(5m, fila.StockSistema);
        fila.StockReal = 6m;
        // Diferencia is 6 − 5 = +1, applied as an adjustment as the count screen would.
        await p.Crear<ArticuloRepository>().AjustarStockAsync(fila.ArticuloId, fila.Diferencia, "Recuento de inventario", p.Usuario.Id);

        var historial = await Pantalla<HistorialMovimientosViewModel>(p);
        // Movements come newest first, so Reverse yields chronological order: reception,
        // adjustment, count.
        Assert.Equal([(4m, 7m), (7m, 5m), (5m, 6m)], historial.Movimientos.Reverse().Select(m => (m.StockAnterior, m.StockNuevo)));
        using var db = p.Db();
        Assert.Equal(6m, db.Articulos.Single(a => a.Id == articulo.Id).StockActual);
    }

    [Fact]
    public async Task Facturas_de_proveedor_se_registran_se_pagan_y_no_se_repite_el_numero()
    {
        using var p = new ProgramaDePrueba();
        SembrarProveedor(p);
        SembrarProveedor(p, "Neumáticos Norte");
        var vm = await Pantalla<FacturasProveedorViewModel>(p);

        // The supplier is set again on each pass. "f-1 " differs from F-1 only in case and a
        // trailing space, yet is rejected as a duplicate, and the message shows the number
        // trimmed.
        foreach (var (numero, baseImponible, tipo) in new[] { ("F-1", 100m, 21m), ("F-2", 50m, 10m), ("f-1 ", 10m, 21m) })
        {
            vm.ProveedorFormulario = vm.ProveedoresDisponibles.Single(x => x.Nombre == "Recambios Sur");
            vm.NumeroFormulario = numero;
            vm.BaseFormulario = baseImponible;
            vm.PorcentajeIvaFormulario = tipo;
            await vm.GuardarCommand.ExecuteAsync(null);
        }
        Assert.Equal("Ya hay registrada una factura «f-1» de este proveedor.", vm.Mensaje);
        // VAT is base × rate: 100 × 21% = 21 (total 121) and 50 × 10% = 5 (total 55).
        Assert.Equal([("F-1", 21m, 121m), ("F-2", 5m, 55m)], vm.Facturas.OrderBy(f => f.NumeroProveedor).Select(f => (f.NumeroProveedor, f.CuotaIVA, f.Total)));

        // The invoice to mark is passed as the command parameter.
        await vm.MarcarPagadaCommand.ExecuteAsync(vm.Facturas.Single(f => f.NumeroProveedor == "F-1"));
        vm.SoloPendientes = true;
        // Cola awaits the refresh that the filter change triggers before the list is checked.
        await ProgramaDePrueba.Cola();
        Assert.Equal("F-2", Assert.Single(vm.Facturas).NumeroProveedor);
        // The pending total of 55 is F-2 alone, since F-1 is now paid.
        Assert.StartsWith("1 factura(s) · pendiente de pago: 55", vm.Mensaje);
        vm.QuitarFiltrosCommand.Execute(null);
        await ProgramaDePrueba.Cola();
        Assert.Equal(2, vm.Facturas.Count);

        // VAT paid counts both invoices whether paid or not: base 100 + 50 = 150, VAT 21 + 5 = 26.
        var iva = await p.Crear<FacturaProveedorRepository>().IvaSoportadoAsync(DateTime.Today, DateTime.Today.AddDays(1));
        Assert.Equal((150m, 26m), (iva.BaseTotal, iva.CuotaTotal));
    }
}
