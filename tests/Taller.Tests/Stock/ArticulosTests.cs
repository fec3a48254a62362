/*
 * These tests cover the stock tabs (articles, movement history, stocktake and warehouses) through
 * their view models. Each test builds a fresh ProgramaDePrueba and writes seed data through a
 * separate context before any screen opens. Screen constructors queue their loads in CargaDatos,
 * and so do some property setters, such as the category filter. Pantalla and the explicit
 * ProgramaDePrueba.Cola calls wait for that queue before asserting. Actions that would confirm
 * with a MessageBox are tested at the repository call that follows the confirmation. Results are
 * checked both on the screen's collections and messages and through a fresh context on the
 * database.
 */
using Microsoft.EntityFrameworkCore;
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.Stock;

/// <summary>Pestañas de Stock (artículos, historial, recuento y almacenes) como las crea StockView.</summary>
public class ArticulosTests
{
    /// <summary>
    /// Creates the screen, then waits for the loads its constructor queued. Without the wait, the
    /// collections could still be empty when the test reads them.
    /// </summary>
    internal static async Task<T> Pantalla<T>(ProgramaDePrueba p) where T : notnull
    {
        var vm = p.Crear<T>();
        await ProgramaDePrueba.Cola();
        return vm;
    }

    /// <summary>
    /// Saves the given articles through a separate context and returns them as a list. Saving fills
    /// in their Ids, so callers can use arts[i].Id for related rows.
    /// </summary>
    internal static List<Articulo> Sembrar(ProgramaDePrueba p, params Articulo[] articulos)
    {
        using var db = p.Db();
        db.Articulos.AddRange(articulos);
        db.SaveChanges();
        return articulos.ToList();
    }

    [Fact]
    public async Task Alta_y_edicion_de_articulos_con_sus_vehiculos_compatibles()
    {
        using var p = new ProgramaDePrueba();
        var vm = await Pantalla<ArticulosViewModel>(p);

        // With an empty form, saving stops at the required-reference check.
        await vm.GuardarArticuloCommand.ExecuteAsync(null);
        Assert.Equal("La referencia es obligatoria.", vm.Mensaje);

        vm.ReferenciaFormulario = "FIL-01"; vm.DescripcionFormulario = "Filtro de aceite"; vm.CategoriaFormulario = "Filtros";
        vm.PrecioCosteFormulario = 4m; vm.PrecioVentaFormulario = 9m; vm.TipoIVAFormulario = 10m;
        vm.StockActualFormulario = 5m; vm.StockMinimoFormulario = 2m;
        vm.NuevaAplicacionMarca = "Seat"; vm.NuevaAplicacionModelo = "Ibiza";
        // Adds Seat Ibiza to the form's compatible vehicles before the first save.
        vm.AgregarAplicacionCommand.Execute(null);
        await vm.GuardarArticuloCommand.ExecuteAsync(null);
        // Clears the form, so the second article starts without the first one's category or
        // compatible vehicles.
        vm.NuevoArticuloCommand.Execute(null);
        vm.ReferenciaFormulario = "PAS-02"; vm.DescripcionFormulario = "Pastillas de freno";
        await vm.GuardarArticuloCommand.ExecuteAsync(null);
        Assert.Equal("Artículo creado correctamente.", vm.Mensaje);
        Assert.Equal(["FIL-01", "PAS-02"], vm.Articulos.Select(a => a.Referencia));
        // Only FIL-01 has a category, so the list of categories holds just "Filtros".
        Assert.Equal(["Filtros"], vm.CategoriasDisponibles);

        vm.ArticuloSeleccionado = vm.Articulos[0];
        // Selecting an article loads its compatible vehicles back into the form.
        Assert.Equal("Ibiza", Assert.Single(vm.AplicacionesFormulario).Modelo);
        vm.PrecioVentaFormulario = 11m;
        await vm.GuardarArticuloCommand.ExecuteAsync(null);

        Assert.Equal("Artículo actualizado correctamente.", vm.Mensaje);
        using var db = p.Db();
        var filtro = db.Articulos.Include(a => a.Aplicaciones).Single(a => a.Referencia == "FIL-01");
        // Only the sale price changed: stock 5, VAT 10 and the Seat compatibility are kept.
        Assert.Equal((11m, 5m, 10m, "Seat"), (filtro.PrecioVenta, filtro.StockActual, filtro.TipoIVA, Assert.Single(filtro.Aplicaciones).Marca));
        // Creating the article with stock 5 records exactly one InventarioInicial movement.
        Assert.Equal(TipoMovimiento.InventarioInicial, db.MovimientosStock.Single(m => m.ArticuloId == filtro.Id).Tipo);
    }

    [Fact]
    public async Task Importa_articulos_con_la_plantilla_y_una_referencia_repetida_se_actualiza()
    {
        using var p = new ProgramaDePrueba();
        var csv = Path.Combine(p.Carpeta, "articulos.csv");
        // Data rows start at row 2. Rows 2 and 3 create FIL-01 and BUJ-03, row 4 repeats FIL-01,
        // and row 5 has no reference.
        File.WriteAllText(csv, ImportacionService.PlantillaArticulosCsv()
            + "FIL-01;Filtro de aceite;4,50;9,90;6;2;Estantería A\r\n"
            + "BUJ-03;Bujía;2;5;0;4;\r\n"
            + "FIL-01;Filtro de aceite largo;4,50;10,50;99;2;\r\n"
            + ";Sin referencia;1;2;0;0;\r\n");

        var r = await p.Crear<ImportacionService>().ImportarArticulosAsync(csv);

        // The repeated FIL-01 counts as an update, not a third creation, so the totals are 2
        // created and 1 updated.
        Assert.Equal((2, 1), (r.Creados, r.Actualizados));
        Assert.Contains("Fila 5", Assert.Single(r.Errores));
        var vm = await Pantalla<ArticulosViewModel>(p);
        // The screen lists articles ordered by reference.
        Assert.Equal(["BUJ-03", "FIL-01"], vm.Articulos.Select(a => a.Referencia));
        var filtro = vm.Articulos[1];
        // The repeated row updates the description and price (10.50). Stock stays 6, not 99, and
        // the empty location keeps "Estantería A".
        Assert.Equal(("Filtro de aceite largo", 10.50m, 6m, "Estantería A"), (filtro.Descripcion, filtro.PrecioVenta, filtro.StockActual, filtro.Almacen?.Nombre));
        // Only BUJ-03 is under its minimum, with 0 against 4. FIL-01 has 6 against 2 and is not
        // flagged.
        Assert.Equal("BUJ-03", Assert.Single(vm.AlertasReposicion).Referencia);
    }

    [Fact]
    public async Task Busca_piezas_para_una_matricula_por_categoria_y_por_numero_de_serie()
    {
        using var p = new ProgramaDePrueba();
        // A-IBIZA matches brand and model, and B-SEAT gives only a brand. C-LEON has another model
        // and D-CLIO another brand; only C-LEON has a category.
        var arts = Sembrar(p,
            new Articulo { Referencia = "A-IBIZA", Descripcion = "Amortiguador", Aplicaciones = { new() { Marca = "Seat", Modelo = "Ibiza" } } },
            new Articulo { Referencia = "B-SEAT", Descripcion = "Escobilla", Aplicaciones = { new() { Marca = "Seat" } } },
            new Articulo { Referencia = "C-LEON", Descripcion = "Disco", Categoria = "Frenos", Aplicaciones = { new() { Marca = "Seat", Modelo = "Leon" } } },
            new Articulo { Referencia = "D-CLIO", Descripcion = "Filtro", Aplicaciones = { new() { Marca = "Renault" } } });
        using (var db = p.Db())
        {
            db.Vehiculos.Add(new Vehiculo { Matricula = "1234BCD", Marca = "Seat", Modelo = "Ibiza", Cliente = new Cliente { Nombre = "Ana" } });
            db.NumerosSerie.Add(new NumeroSerie { ArticuloId = arts[0].Id, Numero = "SN-777", Estado = EstadoNumeroSerie.EnStock });
            db.SaveChanges();
        }
        var vm = await Pantalla<ArticulosViewModel>(p);

        vm.BusquedaMatricula = "1234BCD";
        await vm.BuscarPorMatriculaCommand.ExecuteAsync(null);
        // The Seat Ibiza vehicle matches A-IBIZA exactly and B-SEAT through its brand-only entry.
        // C-LEON and D-CLIO are left out.
        Assert.Equal(["A-IBIZA", "B-SEAT"], vm.Articulos.Select(a => a.Referencia).Order());
        Assert.Equal("Piezas compatibles con Seat Ibiza (1234BCD): 2", vm.TituloResultados);

        // Setting the category filter queues a new search, so the test waits on the queue. That
        // search also clears the matricula title.
        vm.CategoriaFiltro = "Frenos";
        await ProgramaDePrueba.Cola();
        Assert.Equal(("C-LEON", null), (Assert.Single(vm.Articulos).Referencia, vm.TituloResultados));
        vm.LimpiarFiltrosCommand.Execute(null);
        await ProgramaDePrueba.Cola();
        // Clearing the filters brings back all four seeded articles.
        Assert.Equal(4, vm.Articulos.Count);

        // The lower-case "sn-777" still finds SN-777, so the serial search ignores case.
        vm.BusquedaSerie = "sn-777";
        await vm.BuscarSerieCommand.ExecuteAsync(null);
        Assert.StartsWith("Nº SN-777: Amortiguador (A-IBIZA)", vm.Mensaje);
        Assert.EndsWith("estado: en stock.", vm.Mensaje);
        vm.BusquedaSerie = "SN-000";
        await vm.BuscarSerieCommand.ExecuteAsync(null);
        Assert.Equal("No hay ningún número de serie «SN-000» registrado.", vm.Mensaje);
    }

    [Fact]
    public async Task Ajuste_manual_suma_y_no_deja_el_stock_en_negativo()
    {
        using var p = new ProgramaDePrueba();
        Sembrar(p, new Articulo { Referencia = "ACE-5W30", Descripcion = "Aceite", StockActual = 5m, StockMinimo = 2m, Proveedor = new Proveedor { Nombre = "Lubricantes Sur" } });
        var vm = await Pantalla<ArticulosViewModel>(p);
        vm.ArticuloSeleccionado = vm.Articulos[0];

        vm.CantidadAjuste = 3m; vm.MotivoAjuste = "Caja encontrada";
        // Adding 3 to the stock of 5 gives 8.
        await vm.AjustarStockCommand.ExecuteAsync(null);
        Assert.Equal("Stock ajustado correctamente.", vm.Mensaje);
        Assert.Equal(8m, vm.ArticuloSeleccionado!.StockActual);

        // Asking to remove 10 when 8 are in stock takes stock down to 0. The movement records the
        // 8 actually removed, and the message says so.
        vm.CantidadAjuste = -10m;
        await vm.AjustarStockCommand.ExecuteAsync(null);
        Assert.StartsWith("Stock ajustado, pero solo 8 de 10", vm.Mensaje);
        Assert.Equal(0m, vm.ArticuloSeleccionado!.StockActual);
        // Stock 0 is under the minimum of 2, so the article shows up in the restock alerts with
        // its supplier.
        Assert.Equal(("ACE-5W30", "Lubricantes Sur"), (Assert.Single(vm.AlertasReposicion).Referencia, vm.AlertasReposicion[0].Proveedor?.Nombre));

        // J60: entra stock desde otro puesto y esta pestaña, tras recargar, cambia el precio: el stock no vuelve atrás.
        using (var otro = p.Db()) { otro.Articulos.Single().StockActual = 4m; otro.SaveChanges(); }
        await vm.BuscarCommand.ExecuteAsync(null);
        vm.ArticuloSeleccionado = vm.Articulos[0];
        vm.PrecioVentaFormulario = 12m;
        await vm.GuardarArticuloCommand.ExecuteAsync(null);
        Assert.Equal("Artículo actualizado correctamente.", vm.Mensaje);

        using var db = p.Db();
        // Saving the price keeps the stock of 4 written from outside instead of writing back an
        // older value.
        Assert.Equal((12m, 4m), (db.Articulos.Single().PrecioVenta, db.Articulos.Single().StockActual));
        // There are two movements: +3 with the user's reason, and −8 with a note giving the
        // requested and available amounts.
        Assert.Equal([(TipoMovimiento.AjustePositivo, 3m, "Caja encontrada"), (TipoMovimiento.AjusteNegativo, 8m, "Faltaban existencias: se pidieron 10 y solo había 8.")],
            db.MovimientosStock.OrderBy(m => m.Id).AsEnumerable().Select(m => (m.Tipo, m.Cantidad, m.Notas)));
    }

    [Fact]
    public async Task Genera_la_etiqueta_QR_del_articulo()
    {
        using var p = new ProgramaDePrueba();
        // A random reference keeps the PNG name from clashing with files already in the shared QR
        // folder. The finally block deletes the file.
        var referencia = "QR-" + Guid.NewGuid().ToString("N")[..8];
        Sembrar(p, new Articulo { Referencia = referencia, Descripcion = "Pieza con etiqueta" });
        var vm = await Pantalla<ArticulosViewModel>(p);
        vm.ArticuloSeleccionado = vm.Articulos[0];

        await vm.GenerarQRCommand.ExecuteAsync(null);

        var ruta = Path.Combine(TallerDbContext.StockQRFolder(), referencia + ".png");
        try
        {
            Assert.Equal($"Código QR generado en {ruta}.", vm.Mensaje);
            // The file starts with the PNG signature.
            Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(ruta)[..4]);
            // The article's QR code text is "ART:" followed by its reference.
            Assert.Equal("ART:" + referencia, vm.Articulos[0].CodigoQR);
        }
        finally { File.Delete(ruta); }
    }

    // EliminarArticuloCommand pregunta con MessageBox: se prueba lo que hace tras la respuesta.
    [Fact]
    public async Task Un_articulo_usado_en_una_OT_se_desactiva_y_uno_sin_uso_se_borra()
    {
        using var p = new ProgramaDePrueba();
        var arts = Sembrar(p,
            new Articulo { Referencia = "USADO", Descripcion = "En una OT" },
            new Articulo { Referencia = "LIBRE", Descripcion = "Sin uso" },
            new Articulo { Referencia = "PEDIDO", Descripcion = "Solo en un pedido" });
        using (var db = p.Db())
        {
            db.OrdenesTrabajo.Add(new OrdenTrabajo
            {
                Vehiculo = new Vehiculo { Matricula = "1234BCD", Cliente = new Cliente { Nombre = "Ana" } },
                Lineas = { new LineaOT { ArticuloId = arts[0].Id, Descripcion = "En una OT", Cantidad = 1 } }
            });
            db.PedidosProveedor.Add(new PedidoProveedor
            {
                Numero = "PED-1", Proveedor = new Proveedor { Nombre = "Recambios Sur" },
                Lineas = { new LineaPedidoProveedor { ArticuloId = arts[2].Id, CantidadPedida = 1 } }
            });
            db.SaveChanges();
        }
        var repo = p.Crear<ArticuloRepository>();

        // USADO appears on an OT line, so the screen would deactivate it rather than delete it.
        Assert.True(await repo.EstaUsadoEnOrdenesAsync(arts[0].Id));
        await repo.DesactivarAsync(arts[0].Id);
        Assert.False(await repo.EstaUsadoEnOrdenesAsync(arts[1].Id));
        // LIBRE is unused, so it is actually deleted.
        Assert.True(await repo.EliminarAsync(arts[1].Id));
        // PEDIDO appears only on a supplier order. Deleting it throws CascadaProtegidaException,
        // whose message tells the user to mark the article inactive instead.
        var ex = await Assert.ThrowsAsync<CascadaProtegidaException>(() => repo.EliminarAsync(arts[2].Id));
        Assert.Contains("Marca el artículo como inactivo", ex.Message);

        var vm = await Pantalla<ArticulosViewModel>(p);
        // The list hides the inactive USADO and no longer has the deleted LIBRE, which leaves only
        // PEDIDO.
        Assert.Equal(["PEDIDO"], vm.Articulos.Select(a => a.Referencia));
        using var comprobar = p.Db();
        Assert.False(comprobar.Articulos.Single(a => a.Referencia == "USADO").Activo);
    }

    [Fact]
    public async Task Historial_de_movimientos_filtra_por_articulo_y_se_exporta_a_Excel()
    {
        using var p = new ProgramaDePrueba();
        var arts = Sembrar(p,
            new Articulo { Referencia = "A-1", Descripcion = "Primero", StockActual = 1m },
            new Articulo { Referencia = "B-2", Descripcion = "Segundo", StockActual = 1m });
        var repo = p.Crear<ArticuloRepository>();
        await repo.AjustarStockAsync(arts[0].Id, 2m, "entrada");
        await repo.AjustarStockAsync(arts[1].Id, -1m, "rotura");
        // A-1 ends up with two movements, entrada then consumo, and B-2 with one.
        await repo.AjustarStockAsync(arts[0].Id, -1m, "consumo");

        var vm = await Pantalla<HistorialMovimientosViewModel>(p);
        Assert.Equal(3, vm.Movimientos.Count);
        Assert.Equal(2, vm.ArticulosDisponibles.Count);
        vm.ArticuloFiltro = vm.ArticulosDisponibles.Single(a => a.Referencia == "A-1");
        await vm.ActualizarCommand.ExecuteAsync(null);
        // Filtering by A-1 lists its movements newest first, so consumo comes before entrada.
        Assert.Equal(["consumo", "entrada"], vm.Movimientos.Select(m => m.Notas));

        await vm.ExportarExcelCommand.ExecuteAsync(null);
        // The message is "Excel generado en " followed by the path and a final character. The
        // slice drops both to get the path.
        var ruta = vm.Mensaje!["Excel generado en ".Length..^1];
        try
        {
            Assert.StartsWith("HistorialMovimientos_", Path.GetFileName(ruta));
            using var libro = new ClosedXML.Excel.XLWorkbook(ruta);
            var hoja = libro.Worksheet(1);
            // Row 1 is the header. The export follows the screen's order, so row 2 is the consumo
            // adjustment and row 3 is A-1's entrada.
            Assert.Equal(("Tipo", "Ajuste (−)", "A-1"), (hoja.Cell(1, 2).GetString(), hoja.Cell(2, 2).GetString(), hoja.Cell(3, 4).GetString()));
        }
        finally { File.Delete(ruta); }
    }

    // AplicarAjustesCommand confirma con MessageBox: se prueba su comprobación previa y el ajuste que hace por fila.
    [Fact]
    public async Task Recuento_rechaza_un_contado_negativo_y_ajusta_las_diferencias()
    {
        using var p = new ProgramaDePrueba();
        Sembrar(p,
            new Articulo { Referencia = "A-1", Descripcion = "Primero", StockActual = 4m },
            new Articulo { Referencia = "B-2", Descripcion = "Segundo", StockActual = 10m },
            new Articulo { Referencia = "C-3", Descripcion = "Tercero", StockActual = 2m });
        var vm = await Pantalla<InventarioRecuentoViewModel>(p);
        Assert.Equal(3, vm.Filas.Count);

        vm.Filas[0].StockReal = -1m;
        // A count below zero blocks applying, and the message names the article.
        Assert.StartsWith("No se puede aplicar: 1 articulo(s) tienen un contado menor que cero (A-1)", vm.MotivoParaNoAplicar());
        vm.Filas[0].StockReal = 6m;
        vm.Filas[1].StockReal = 7m;
        vm.Filas[2].StockReal = 2m;
        // With every count at zero or above, there is nothing blocking.
        Assert.Null(vm.MotivoParaNoAplicar());
        var repo = p.Crear<ArticuloRepository>();
        // Only counted rows with a difference are adjusted. A-1 gets +2 (4 to 6) and B-2 gets −3
        // (10 to 7); C-3 is skipped because it stays at 2.
        foreach (var f in vm.Filas.Where(f => f.StockReal.HasValue && f.Diferencia != 0))
            await repo.AjustarStockAsync(f.ArticuloId, f.Diferencia, "Recuento de inventario", p.Usuario.Id);

        using var db = p.Db();
        Assert.Equal([6m, 7m, 2m], db.Articulos.OrderBy(a => a.Referencia).Select(a => a.StockActual));
        // C-3 had no difference, so it leaves no movement.
        Assert.Equal([(TipoMovimiento.AjustePositivo, 2m), (TipoMovimiento.AjusteNegativo, 3m)],
            db.MovimientosStock.Where(m => m.Notas == "Recuento de inventario").OrderBy(m => m.Id).AsEnumerable().Select(m => (m.Tipo, m.Cantidad)));
    }

    [Fact]
    public async Task Almacenes_se_crean_se_renombran_y_no_se_desactiva_el_ultimo()
    {
        using var p = new ProgramaDePrueba();
        var vm = await Pantalla<AlmacenesViewModel>(p);
        // The count is taken before any change, so the test does not depend on how many warehouses
        // the database starts with.
        var antes = vm.Almacenes.Count;

        vm.NuevoCommand.Execute(null);
        // Saving a new warehouse without a name stops with this message.
        await vm.GuardarCommand.ExecuteAsync(null);
        Assert.Equal("Escribe el nombre del almacén.", vm.Mensaje);
        foreach (var nombre in new[] { "Nave", "Furgoneta" })
        {
            vm.NombreFormulario = nombre;
            await vm.GuardarCommand.ExecuteAsync(null);
        }
        Assert.Equal("Almacén «Furgoneta» creado.", vm.Mensaje);
        vm.Seleccionado = vm.Almacenes.Single(a => a.Nombre == "Nave");
        vm.NombreFormulario = "Nave principal";
        // With a warehouse selected, saving renames it instead of creating another.
        await vm.GuardarCommand.ExecuteAsync(null);
        Assert.Equal("Almacén renombrado.", vm.Mensaje);
        Assert.Equal(antes + 2, vm.Almacenes.Count);
        Assert.Contains(vm.Almacenes, a => a.Nombre == "Nave principal");

        // DesactivarCommand confirma con MessageBox: lo que hace después, en el repositorio.
        var repo = p.Crear<AlmacenRepository>();
        // Every warehouse except the first is deactivated, each call reporting true.
        foreach (var a in vm.Almacenes.Skip(1)) Assert.True(await repo.DesactivarAsync(a.Id));
        // Deactivating the last active warehouse is refused, and ListarAsync then returns only
        // that one.
        Assert.False(await repo.DesactivarAsync(vm.Almacenes[0].Id));
        Assert.Single(await repo.ListarAsync());
    }
}
