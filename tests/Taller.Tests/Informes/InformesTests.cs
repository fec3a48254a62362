/*
 * Opens each report tab's view model over data created in the test itself and checks its filters,
 * totals and exports. Invoices are issued through FacturaRepository so numbers and totals come
 * from real code, then their emission date is rewritten in the database to place them in a period.
 * Abrir waits for the load that each view model queues on construction. Excel and PDF exports are
 * read back with ClosedXML and PdfPig from the path named in the view model's message. Where a
 * button needs the licence add-on, the test checks the refusal and then calls the underlying
 * service directly.
 */
using System.Xml.Linq;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;
using UglyToad.PdfPig;

namespace Taller.Tests.Informes;

/// <summary>Las pestañas de InformesView, cada una con el view model que crea la pestaña y datos hechos en la prueba.</summary>
public class InformesTests
{
    // La pestaña se crea y se espera a la carga que encola su constructor (CargaDatos va por turnos).
    private static async Task<T> Abrir<T>(ProgramaDePrueba p) where T : notnull
    {
        // Creating the view model queues its first load, and awaiting Cola lets that load finish
        // before Filas and totals are read.
        var vm = p.Crear<T>();
        await ProgramaDePrueba.Cola();
        return vm;
    }

    private static async Task<Cliente> NuevoCliente(ProgramaDePrueba p, string nombre, string? nif = null,
        string? iban = null, string? mandato = null)
    {
        using var db = p.Db();
        // FechaMandatoSEPA is set only when a mandate is given. The SEPA test later reads that
        // date back as the signature date in the XML.
        var c = new Cliente { Nombre = nombre, NifCif = nif, IBAN = iban, MandatoSEPA = mandato,
            FechaMandatoSEPA = mandato is null ? null : new DateTime(2024, 5, 10) };
        db.Clientes.Add(c);
        await db.SaveChangesAsync();
        return c;
    }

    private static FacturaRepository Facturas(TallerDbContext db)
    {
        // One context and one stock movement repository are shared by the OT and invoice
        // repositories, so their work lands in the same SaveChanges scope.
        var mov = new MovimientoStockRepository(db);
        return new FacturaRepository(db, new OrdenTrabajoRepository(db, mov), mov);
    }

    // Factura emitida por el repositorio (número, totales, huella), con la fecha de emisión que pida la prueba.
    private static async Task<Factura> Facturar(ProgramaDePrueba p, int clienteId, decimal baseImponible, DateTime emision,
        DateTime? vencimiento = null, decimal iva = 21m, FormaPago forma = FormaPago.Tarjeta, int[]? ordenes = null)
    {
        using var db = p.Db();
        // The invoice has a single line of quantity 1 priced at the requested base. The discount
        // is 0, and the VAT rate defaults to 21 %, so a base of 100 gives a total of 121.
        var f = await Facturas(db).CrearDesdeOrdenesAsync(ordenes ?? [], clienteId, null,
            [new LineaFactura { Descripcion = "Reparación", Cantidad = 1, PrecioUnitario = baseImponible }],
            forma, vencimiento, 0m, "usuario", "B12345678", porcentajeIVA: iva);
        // ExecuteUpdateAsync writes straight to the database without touching the tracked entity.
        // The returned invoice therefore keeps its original FechaEmision, and only what reports
        // read from the database changes.
        await db.Facturas.Where(x => x.Id == f.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.FechaEmision, emision));
        return f;
    }

    private static async Task Anular(ProgramaDePrueba p, int facturaId)
    {
        using var db = p.Db();
        // The cancelling user "jefa" is what the control report later shows against the cancelled
        // invoice.
        await Facturas(db).CambiarEstadoAsync(facturaId, EstadoFactura.Anulada, "jefa");
    }

    private static async Task<OrdenTrabajo> NuevaOT(ProgramaDePrueba p, int clienteId, string matricula, EstadoOT estado,
        DateTime creada, params LineaOT[] lineas)
    {
        using var db = p.Db();
        // Each OT gets its own new vehicle for the client, so every plate in a test is distinct.
        var v = new Vehiculo { ClienteId = clienteId, Matricula = matricula, Marca = "Seat" };
        var ot = new OrdenTrabajo { Vehiculo = v, Descripcion = "Revisión " + matricula, Estado = estado, FechaCreacion = creada };
        ot.Lineas.AddRange(lineas);
        db.OrdenesTrabajo.Add(ot);
        await db.SaveChangesAsync();
        return ot;
    }

    /// <summary>
    /// Takes the text after the first " en " and drops the final character. For example "Exportado
    /// en C:\t\a.xlsx." gives "C:\t\a.xlsx".
    /// </summary>
    private static string Ruta(string mensaje) => mensaje[(mensaje.IndexOf(" en ") + 4)..^1];

    private static string TextoPdf(string ruta)
    {
        using var pdf = PdfDocument.Open(ruta);
        // Words from every page are joined with single spaces, so assertions can match phrases
        // such as a client name followed by its amount regardless of layout.
        return string.Join(" ", pdf.GetPages().SelectMany(pg => pg.GetWords()).Select(w => w.Text));
    }

    [Fact]
    public async Task J83_Facturacion_suma_las_no_anuladas_filtra_por_cliente_y_exporta_a_Excel_y_PDF()
    {
        using var p = new ProgramaDePrueba();
        var ana = await NuevoCliente(p, "Ana Pérez");
        var luis = await NuevoCliente(p, "Luis Gil");
        await Facturar(p, ana.Id, 100m, DateTime.Today);
        var fl = await Facturar(p, luis.Id, 50m, DateTime.Today);
        var anulada = await Facturar(p, luis.Id, 999m, DateTime.Today);
        await Anular(p, anulada.Id);

        var vm = await Abrir<FacturacionInformeViewModel>(p);
        Assert.Null(vm.Error);
        Assert.Equal(2, vm.Filas.Count);
        // Only the two live invoices count: 100 × 1.21 + 50 × 1.21 = 121 + 60.50. The cancelled
        // 999 is excluded.
        Assert.Equal(121m + 60.50m, vm.TotalGeneral);

        vm.ClienteFiltro = vm.ClientesDisponibles.Single(c => c.Id == luis.Id);
        await vm.BuscarCommand.ExecuteAsync(null);
        Assert.Equal(fl.Numero, Assert.Single(vm.Filas).Numero);
        Assert.Equal(60.50m, vm.TotalGeneral);

        await vm.ExportarExcelCommand.ExecuteAsync(null);
        // Row 1 holds headers and row 2 Luis's only invoice with its total in column 5. An empty
        // row 3 proves the export honours the client filter.
        using (var libro = new XLWorkbook(Ruta(vm.Mensaje!)))
        {
            var hoja = libro.Worksheet(1);
            Assert.Equal("Número", hoja.Cell(1, 1).GetString());
            Assert.Equal(fl.Numero, hoja.Cell(2, 1).GetString());
            Assert.Equal(60.50, hoja.Cell(2, 5).GetDouble());
            Assert.True(hoja.Cell(3, 1).IsEmpty());
        }
        await vm.ExportarPdfCommand.ExecuteAsync(null);
        var texto = TextoPdf(Ruta(vm.Mensaje!));
        // The amount uses the same "0.00" format and current culture as the PDF, so the check
        // holds whatever decimal separator the machine uses.
        Assert.Contains($"Luis Gil {60.50m:0.00}", texto);
        Assert.DoesNotContain("Ana Pérez", texto);
    }

    [Fact]
    public async Task Facturacion_con_las_fechas_al_reves_no_lista_nada_y_no_da_error()
    {
        using var p = new ProgramaDePrueba();
        var ana = await NuevoCliente(p, "Ana Pérez");
        await Facturar(p, ana.Id, 100m, DateTime.Today.AddDays(-3));

        var vm = await Abrir<FacturacionInformeViewModel>(p);
        // A start date after the end date is accepted and simply matches nothing: no rows, zero
        // total and no error.
        vm.FechaDesde = DateTime.Today;
        vm.FechaHasta = DateTime.Today.AddDays(-10);
        await vm.BuscarCommand.ExecuteAsync(null);

        Assert.Empty(vm.Filas);
        Assert.Equal(0m, vm.TotalGeneral);
        Assert.Null(vm.Error);
    }

    [Fact]
    public async Task J84_Listado_de_OT_filtra_por_estado_y_al_limpiar_filtros_las_lista_todas()
    {
        using var p = new ProgramaDePrueba();
        var ana = await NuevoCliente(p, "Ana Pérez");
        var pendiente = await NuevaOT(p, ana.Id, "1111BBB", EstadoOT.Pendiente, DateTime.Today);
        var acabada = await NuevaOT(p, ana.Id, "2222CCC", EstadoOT.Finalizado, DateTime.Today);
        var antigua = await NuevaOT(p, ana.Id, "3333DDD", EstadoOT.Finalizado, DateTime.Today.AddYears(-2));

        var vm = await Abrir<ListadoOTInformeViewModel>(p);
        // The default period is the current month, so the OT created two years ago is left out.
        Assert.Equal(2, vm.Filas.Count); // las del mes en curso
        vm.FiltroEstadoSeleccionado = "Finalizado";
        await vm.BuscarCommand.ExecuteAsync(null);
        var fila = Assert.Single(vm.Filas);
        Assert.Equal((acabada.Id, "2222CCC", "Ana Pérez", "Finalizado"), (fila.Id, fila.Matricula, fila.Cliente, fila.EstadoDescripcion));

        // Clearing filters queues a reload, hence the Cola wait. With no date limit all three OTs
        // appear, compared as sorted Ids.
        vm.LimpiarFiltrosCommand.Execute(null);
        await ProgramaDePrueba.Cola();
        Assert.Null(vm.Error);
        Assert.Equal([pendiente.Id, acabada.Id, antigua.Id], vm.Filas.Select(f => f.Id).Order());
    }

    [Fact]
    public async Task J85_Stock_valorado_suma_stock_por_coste_y_avisa_de_lo_que_no_tiene_coste()
    {
        using var p = new ProgramaDePrueba();
        using (var db = p.Db())
        {
            db.Articulos.AddRange(
                new Articulo { Referencia = "FIL-01", Descripcion = "Filtro de aceite", StockActual = 3, PrecioCoste = 10.50m },
                new Articulo { Referencia = "PAS-02", Descripcion = "Pastillas", StockActual = 2, PrecioCoste = 0m },
                new Articulo { Referencia = "VIE-03", Descripcion = "De baja y sin stock", Activo = false });
            await db.SaveChangesAsync();
        }

        var vm = await Abrir<StockValoradoViewModel>(p);
        await vm.ActualizarCommand.ExecuteAsync(null);

        // The inactive article with no stock is not listed. The value is 3 × 10.50 + 2 × 0 =
        // 31.50, and the zero-cost article is counted as the one reference without a cost.
        Assert.Equal(["FIL-01", "PAS-02"], vm.Filas.Select(f => f.Referencia));
        Assert.Equal(31.50m, vm.ValorTotalGeneral);
        Assert.Equal(1, vm.ReferenciasSinCoste);
        Assert.NotEmpty(vm.AvisoSinCoste);
    }

    [Fact]
    public async Task J86_Rentabilidad_resta_horas_y_material_a_lo_facturado()
    {
        using var p = new ProgramaDePrueba();
        var ana = await NuevoCliente(p, "Ana Pérez");
        var ot = await NuevaOT(p, ana.Id, "1111BBB", EstadoOT.Finalizado, DateTime.Today,
            new LineaOT { Tipo = TipoLineaOT.Material, Descripcion = "Disco", Cantidad = 2, PrecioUnitario = 45m, PrecioCosteMomento = 20m });
        using (var db = p.Db())
        {
            var op = new Operario { Nombre = "Pepe", CostoHora = 20m };
            db.RegistrosTiempo.Add(new RegistroTiempo { OrdenTrabajoId = ot.Id, Operario = op, HorasCalculadas = 1.5m });
            await db.SaveChangesAsync();
        }
        await Facturar(p, ana.Id, 200m, DateTime.Today, ordenes: [ot.Id]);

        var vm = await Abrir<RentabilidadTallerViewModel>(p);
        await vm.BuscarCommand.ExecuteAsync(null);

        var fila = Assert.Single(vm.Filas);
        // Hour cost 1.5 × 20 = 30 and material 2 × 20 = 40 use PrecioCosteMomento, not the sale
        // price of 45. The billed figure is the 200 base without VAT, so the margin is 200 − 30 −
        // 40 = 130.
        Assert.Equal((30m, 40m, 200m, 130m), (fila.CosteHoras, fila.CosteMaterial, fila.TotalFacturado, fila.Margen));
        Assert.Equal(130m, vm.MargenTotal);
        Assert.Null(vm.AvisoCosteIncompleto);
    }

    [Fact]
    public async Task J87_Documentos_genera_los_PDF_de_OT_presupuesto_y_albaran()
    {
        using var p = new ProgramaDePrueba();
        var ana = await NuevoCliente(p, "Ana Pérez");
        var ot = await NuevaOT(p, ana.Id, "4321KLM", EstadoOT.EnCurso, DateTime.Today);
        var factura = await Facturar(p, ana.Id, 80m, DateTime.Today);
        Presupuesto presupuesto;
        using (var db = p.Db())
            presupuesto = await new PresupuestoRepository(db, new OrdenTrabajoRepository(db, new MovimientoStockRepository(db)), null).CrearAsync(new Presupuesto { ClienteId = ana.Id, VehiculoId = ot.VehiculoId,
                Lineas = { new LineaPresupuesto { Descripcion = "Embrague", Cantidad = 1, PrecioUnitario = 300m } } }, "usuario");

        var vm = await Abrir<DocumentosViewModel>(p);
        // Each list holds exactly one item, so Single() selects it. Every PDF is then looked up in
        // the documents folder by the OT Id, budget number or invoice number.
        vm.OrdenSeleccionada = vm.Ordenes.Single();
        await vm.GenerarOTCommand.ExecuteAsync(null);
        Assert.StartsWith("PDF de OT generado", vm.Mensaje);
        Assert.Contains("4321KLM", TextoPdf(Path.Combine(TallerDbContext.DocumentosFolder(), $"OT_{ot.Id}.pdf")));

        vm.PresupuestoSeleccionado = vm.Presupuestos.Single();
        await vm.GenerarPresupuestoCommand.ExecuteAsync(null);
        Assert.StartsWith("PDF de presupuesto generado", vm.Mensaje);
        Assert.Contains(presupuesto.Numero, TextoPdf(Path.Combine(TallerDbContext.DocumentosFolder(), $"Presupuesto_{presupuesto.Numero}.pdf")));

        vm.FacturaSeleccionada = vm.Facturas.Single();
        await vm.GenerarAlbaranCommand.ExecuteAsync(null);
        Assert.StartsWith("Albarán generado", vm.Mensaje);
        Assert.Contains("Ana Pérez", TextoPdf(Path.Combine(TallerDbContext.DocumentosFolder(), $"Albaran_{factura.Numero}.pdf")));

        vm.VehiculoSeleccionado = vm.Vehiculos.Single();
        await vm.GenerarEtiquetaCommand.ExecuteAsync(null);
        Assert.StartsWith("Etiqueta generada", vm.Mensaje);
    }

    [Fact]
    public async Task J88_Operarios_da_horas_eficiencia_y_utilizacion_del_periodo()
    {
        using var p = new ProgramaDePrueba();
        var lunes = new DateTime(2026, 3, 2);
        var ana = await NuevoCliente(p, "Ana Pérez");
        var ot = await NuevaOT(p, ana.Id, "1111BBB", EstadoOT.EnCurso, lunes);
        using (var db = p.Db())
        {
            var pepe = new Operario { Nombre = "Pepe", HorasJornada = 8 };
            db.OrdenesTrabajoOperarios.Add(new OrdenTrabajoOperario { OrdenTrabajoId = ot.Id, Operario = pepe, HorasEstimadas = 4 });
            // Only the first time record falls inside the Monday–Tuesday range; the one seven days
            // later is excluded.
            db.RegistrosTiempo.Add(new RegistroTiempo { OrdenTrabajoId = ot.Id, Operario = pepe, Fecha = lunes, HorasCalculadas = 3 });
            db.RegistrosTiempo.Add(new RegistroTiempo { OrdenTrabajoId = ot.Id, Operario = pepe, Fecha = lunes.AddDays(7), HorasCalculadas = 5 });
            await db.SaveChangesAsync();
        }

        var vm = await Abrir<OperariosInformeViewModel>(p);
        vm.FechaDesde = lunes;
        vm.FechaHasta = lunes.AddDays(1);
        await vm.ActualizarCommand.ExecuteAsync(null);

        var fila = Assert.Single(vm.Filas);
        // Efficiency is 3 worked hours over 4 estimated, which is 75 %. Available hours are 2
        // working days × 8 = 16, and utilisation is 3 / 16 = 18.75, shown as 18.8.
        Assert.Equal(("Pepe", 1, 4m, 3m, 75m), (fila.Nombre, fila.Ordenes, fila.HorasEstimadas, fila.Horas, fila.EficienciaPct));
        Assert.Equal(16m, fila.HorasDisponibles); // lunes y martes
        Assert.Equal(18.8m, fila.UtilizacionPct);
    }

    [Fact]
    public async Task J89_IVA_del_trimestre_por_tipo_menos_el_soportado_y_PDF_del_303()
    {
        using var p = new ProgramaDePrueba();
        var ana = await NuevoCliente(p, "Ana Pérez");
        await Facturar(p, ana.Id, 100m, new DateTime(2025, 4, 15));
        await Facturar(p, ana.Id, 200m, new DateTime(2025, 6, 30), iva: 10m);
        // Only the first two invoices fall in the second quarter. This one is in the third
        // quarter, and the cancelled one below is excluded.
        await Facturar(p, ana.Id, 500m, new DateTime(2025, 7, 1)); // tercer trimestre
        var anulada = await Facturar(p, ana.Id, 700m, new DateTime(2025, 5, 5));
        await Anular(p, anulada.Id);
        using (var db = p.Db())
        {
            db.FacturasProveedor.Add(new FacturaProveedor { Proveedor = new Proveedor { Nombre = "Recambios SL" }, NumeroProveedor = "R-1",
                FechaEmision = new DateTime(2025, 5, 2), BaseImponible = 71.43m, CuotaIVA = 15m, Total = 86.43m });
            await db.SaveChangesAsync();
        }

        var vm = await Abrir<IVAInformeViewModel>(p);
        vm.AnoSeleccionado = 2025;
        vm.TrimestreSeleccionado = 2;
        await vm.CargarCommand.ExecuteAsync(null);

        // Rows are ordered by VAT rate: 200 at 10 % gives 20, and 100 at 21 % gives 21. Together
        // they give 41 on a 300 base, and the supplier invoice's 15 of input VAT leaves 41 − 15 =
        // 26 to pay.
        Assert.Equal([(10m, 200m, 20m), (21m, 100m, 21m)], vm.Filas.Select(f => (f.TipoIVA, f.BaseImponible, f.CuotaIVA)));
        Assert.Equal((300m, 41m, 341m), (vm.TotalBaseImponible, vm.TotalCuotaIVA, vm.TotalFacturado));
        Assert.Equal((15m, 26m), (vm.TotalCuotaSoportada, vm.ResultadoLiquidacion));

        // Los botones del 303 y del libro abren el visor o el diálogo de Windows: se prueba lo que generan antes.
        var repo = p.Crear<FacturaRepository>();
        // The ledger export returns a file path, and its three lines are the header plus the
        // quarter's two live invoices.
        Assert.Equal(3, (await File.ReadAllLinesAsync(await repo.ExportarLibroContabilidadAsync(2025, 2))).Length); // cabecera y dos facturas
        var ruta = await repo.GenerarPdfModelo303Async(2025, 2);
        Assert.EndsWith("ResumenIVA_T2-2025.pdf", ruta);
        var texto = TextoPdf(ruta);
        Assert.Contains($"{41m:0.00} €", texto);
        Assert.Contains($"{26m:0.00} €", texto);
        Assert.Contains($"[07/08] Régimen general — tipo 21 % {100m:0.00} €", texto);
    }

    [Fact]
    public async Task J90_Impagados_lista_la_vencida_con_su_retraso_y_lo_que_queda_por_cobrar()
    {
        using var p = new ProgramaDePrueba();
        var ana = await NuevoCliente(p, "Ana Pérez");
        var vencida = await Facturar(p, ana.Id, 100m, DateTime.Today.AddDays(-40), DateTime.Today.AddDays(-10));
        var pagada = await Facturar(p, ana.Id, 50m, DateTime.Today.AddDays(-40), DateTime.Today.AddDays(-10));
        using (var db = p.Db())
        {
            // The first invoice totals 121, and a partial payment of 21 leaves 100 pending. The
            // second is paid in full at 60.50 and drops out of the report.
            await Facturas(db).RegistrarCobroAsync(vencida.Id, DateTime.Today, 21m, "usuario");
            await Facturas(db).RegistrarCobroAsync(pagada.Id, DateTime.Today, 60.50m, "usuario");
        }

        var vm = await Abrir<ImpagadosInformeViewModel>(p);
        await vm.CargarCommand.ExecuteAsync(null);

        var fila = Assert.Single(vm.Filas);
        // The row's Total is the 100 still owed, not the invoice's 121. The delay is 10 days
        // because it fell due ten days ago.
        Assert.Equal((vencida.Numero, 10, 100m, EstadoFactura.VencidaSinPagar), (fila.Numero, fila.DiasRetraso, fila.Total, fila.Estado));
        Assert.Equal((100m, 1), (vm.TotalImpagado, vm.CountFacturas));
    }

    [Fact]
    public async Task J91_Tesoreria_reparte_los_cobros_por_vencimiento_y_resta_los_pagos()
    {
        using var p = new ProgramaDePrueba();
        var ana = await NuevoCliente(p, "Ana Pérez");
        await Facturar(p, ana.Id, 100m, DateTime.Today.AddDays(-30), DateTime.Today.AddDays(-1));
        await Facturar(p, ana.Id, 200m, DateTime.Today, DateTime.Today.AddDays(3));
        await Facturar(p, ana.Id, 300m, DateTime.Today, DateTime.Today.AddDays(60));
        using (var db = p.Db())
        {
            var recambios = new Proveedor { Nombre = "Recambios SL" };
            var filtro = new Articulo { Referencia = "FIL-01", Descripcion = "Filtro" };
            db.FacturasProveedor.Add(new FacturaProveedor { Proveedor = recambios, NumeroProveedor = "R-7",
                FechaVencimiento = DateTime.Today.AddDays(5), BaseImponible = 100m, CuotaIVA = 21m, Total = 121m });
            db.FacturasProveedor.Add(new FacturaProveedor { Proveedor = recambios, NumeroProveedor = "R-6", Total = 110m, Pagada = true });   // ya pagada: no cuenta
            db.PedidosProveedor.AddRange(
                new PedidoProveedor { Proveedor = recambios, Numero = "PED-1", Estado = EstadoPedidoProveedor.ParcialmenteRecibido,
                    Lineas = { new LineaPedidoProveedor { Articulo = filtro, CantidadPedida = 10, CantidadRecibida = 4, PrecioUnitario = 5m } } },
                new PedidoProveedor { Proveedor = recambios, Numero = "PED-2", Estado = EstadoPedidoProveedor.Recibido,
                    Lineas = { new LineaPedidoProveedor { Articulo = filtro, CantidadPedida = 2, CantidadRecibida = 2, PrecioUnitario = 7.5m } } });
            await db.SaveChangesAsync();
        }

        var vm = await Abrir<PrevisionTesoreriaViewModel>(p);
        await vm.CargarCommand.ExecuteAsync(null);

        // Customer totals fall into buckets by due date: 121 is overdue, 242 is due within 7 days
        // and 363 is due in 60 days. Nothing falls between 8 and 30 days, and the total is 726.
        Assert.Equal((121m, 242m, 0m, 363m, 726m), (vm.CobrosVencido, vm.Cobros7Dias, vm.Cobros30Dias, vm.CobrosMasAdelante, vm.TotalCobros));
        // PED-1 still owes 6 units × 5 = 30, and supplier invoice R-7 adds 121. Paid R-6 and the
        // fully received PED-2 are not payments, so the total is 151 and the expected balance 726
        // − 151 = 575.
        Assert.Equal([("PED-1", 30m), ("Fra. R-7", 121m)], vm.Pagos.Select(x => (x.Numero, x.Importe)));
        Assert.Equal((151m, 575m), (vm.TotalPagos, vm.SaldoPrevisto));
        // Only PED-2, fully received, counts as received but not invoiced: 2 × 7.5 = 15.
        Assert.Equal((1, 15m), (vm.PedidosRecibidosSinFacturar, vm.ImporteRecibidoSinFacturar));
    }

    [Fact]
    public async Task J92_Control_muestra_anuladas_descuadres_y_acciones_sensibles_solo_a_quien_gestiona_usuarios()
    {
        using var p = new ProgramaDePrueba();
        var ana = await NuevoCliente(p, "Ana Pérez");
        var anulada = await Facturar(p, ana.Id, 100m, DateTime.Today);
        await Anular(p, anulada.Id);
        using (var db = p.Db())
        {
            db.CierresCaja.AddRange(new CierreCaja { Fecha = DateTime.Today, Diferencia = -5m, CerradoPor = "luis" },
                new CierreCaja { Fecha = DateTime.Today.AddDays(-1), Diferencia = 0m },
                // Falta efectivo y sobra tarjeta: el total cuadra, cada medio no.
                new CierreCaja { Fecha = DateTime.Today.AddDays(-2), DiferenciaEfectivo = -5m, DiferenciaTarjeta = 5m });
            db.RegistrosActividad.AddRange(new RegistroActividad { Usuario = "luis", Accion = "Eliminar cliente" },
                new RegistroActividad { Usuario = "luis", Accion = "Inicio de sesión" });
            await db.SaveChangesAsync();
        }

        var vm = await Abrir<ControlVigilanciaViewModel>(p);
        await vm.CargarCommand.ExecuteAsync(null);
        var fila = Assert.Single(vm.FacturasAnuladas);
        Assert.Equal((anulada.Numero, "jefa", 121m), (fila.Numero, fila.Usuario, vm.TotalAnulado));
        // Yesterday's balanced close is left out. The close from two days ago balances in total
        // (0) but not per payment method, so it still appears with a difference of 0.
        Assert.Equal([(DateTime.Today, -5m), (DateTime.Today.AddDays(-2), 0m)], vm.DescuadresCaja.Select(d => (d.Fecha, d.Diferencia)));
        // Of the two activity records, only "Eliminar cliente" counts as sensitive; the login does
        // not.
        Assert.Equal("Eliminar cliente", Assert.Single(vm.AccionesSensibles).Accion);

        // A second program instance logged in with the Mecanico role cannot see the report and
        // gets a permission message.
        using var mecanico = new ProgramaDePrueba(RolUsuario.Mecanico);
        var sinPermiso = await Abrir<ControlVigilanciaViewModel>(mecanico);
        Assert.False(sinPermiso.PuedeVer);
        Assert.Contains("permiso", sinPermiso.Mensaje);
    }

    [Fact]
    public async Task J93_Remesa_SEPA_deja_fuera_al_cliente_sin_IBAN_y_el_XML_lleva_total_y_mandato()
    {
        using var p = new ProgramaDePrueba();
        var ana = await NuevoCliente(p, "Ana Pérez", iban: "ES91 2100 0418 4502 0005 1332", mandato: "MND-ANA-01");
        var luis = await NuevoCliente(p, "Luis Gil", mandato: "MND-LUIS-01");
        var fa = await Facturar(p, ana.Id, 100m, DateTime.Today, forma: FormaPago.Contado);
        await Facturar(p, ana.Id, 50m, DateTime.Today, forma: FormaPago.Contado);
        await Facturar(p, luis.Id, 70m, DateTime.Today, forma: FormaPago.Contado);

        var vm = await Abrir<SepaRemesaViewModel>(p);
        // Luis has a mandate but no IBAN, so only Ana's two cash invoices are offered: 121 + 60.50
        // = 181.50. Unticking the 50 invoice leaves 121.
        Assert.Equal(["Ana Pérez", "Ana Pérez"], vm.Lineas.Select(l => l.Cliente));
        Assert.Equal(181.50m, vm.TotalRemesa);
        vm.Lineas.Single(l => l.Factura.Id != fa.Id).Incluir = false;
        Assert.Equal(121m, vm.TotalRemesa);

        // Sin el add-on de la licencia no se genera nada.
        await vm.ExportarXmlCommand.ExecuteAsync(null);
        Assert.Contains("add-on", vm.Mensaje);
        using (var db = p.Db()) Assert.False(await db.RemesasSepa.AnyAsync());

        // Lo que hace el botón con el add-on: el pain.008 de las líneas marcadas.
        var xml = XDocument.Parse(p.Crear<SepaRemesaService>().GenerarPain008(
            new SepaCreditor("Talleres Ana", "ES7921000813610123456789", "CAIXESBBXXX", "ES12000B12345678"),
            vm.Lineas.Where(l => l.Incluir).Select(l => (l.Factura, l.Factura.Cliente!, l.Total)), DateTime.Today.AddDays(5)));
        XNamespace ns = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";
        Assert.Equal("121.00", xml.Descendants(ns + "GrpHdr").Single().Element(ns + "CtrlSum")!.Value);
        Assert.Equal("121.00", xml.Descendants(ns + "InstdAmt").Single().Value);
        Assert.Equal("MND-ANA-01", xml.Descendants(ns + "MndtId").Single().Value);
        Assert.Equal("2024-05-10", xml.Descendants(ns + "DtOfSgntr").Single().Value);
        Assert.Equal("ES9121000418450200051332", xml.Descendants(ns + "DbtrAcct").Single().Value);

        // Una factura en una remesa viva no se vuelve a ofrecer; al anular la remesa, sí.
        var remesa = new RemesaSepa { Numero = "REM-2026-0001", Total = 121m, Lineas = { new LineaRemesaSepa { FacturaId = fa.Id, Importe = 121m } } };
        using (var db = p.Db()) { db.RemesasSepa.Add(remesa); await db.SaveChangesAsync(); }
        await vm.CargarCommand.ExecuteAsync(null);
        Assert.DoesNotContain(vm.Lineas, l => l.Factura.Id == fa.Id);
        await vm.AnularAsync(vm.Remesas.Single());
        Assert.Contains(vm.Lineas, l => l.Factura.Id == fa.Id);
    }

    [Fact]
    public async Task J94_Verifactu_lista_la_factura_con_error_y_al_reintentar_queda_registrada_en_local()
    {
        using var p = new ProgramaDePrueba();
        var ana = await NuevoCliente(p, "Ana Pérez");
        var factura = await Facturar(p, ana.Id, 100m, DateTime.Today);
        using (var db = p.Db())
            await db.Facturas.Where(f => f.Id == factura.Id).ExecuteUpdateAsync(s => s.SetProperty(f => f.EstadoEnvioAEAT, EstadoEnvioAEAT.Error));

        var vm = await Abrir<VerifactuViewModel>(p);
        vm.FilaSeleccionada = Assert.Single(vm.Filas);
        Assert.Equal(EstadoEnvioAEAT.Error, vm.FilaSeleccionada.EstadoEnvio);

        // Sin el add-on de la licencia el botón no registra.
        await vm.RegistrarSeleccionadaCommand.ExecuteAsync(null);
        Assert.Contains("add-on", vm.Mensaje);

        // Lo que hace el botón con el add-on (modo local: el XML va a la carpeta, sin enviarse a la AEAT).
        var (ok, detalle) = await new VerifactuService(p.Db(), p.Crear<ConfiguracionTallerService>(), p.Carpeta).ReintentarAsync(factura.Id);
        Assert.True(ok);
        Assert.Equal(Path.Combine(p.Carpeta, "Verifactu"), Path.GetDirectoryName(detalle));
        Assert.Contains(factura.Numero, await File.ReadAllTextAsync(detalle));

        await vm.CargarCommand.ExecuteAsync(null);
        var fila = Assert.Single(vm.Filas);
        Assert.Equal((EstadoEnvioAEAT.NoConfigurado, detalle), (fila.EstadoEnvio, fila.DetalleIntento));

        // El autodiagnóstico es local: con el NIF del taller puesto, la cadena y el XML salen bien.
        var cfg = p.Crear<ConfiguracionTallerService>();
        var datos = cfg.Obtener();
        datos.NifCif = "B12345678";
        cfg.Guardar(datos);
        await vm.AutodiagnosticoCommand.ExecuteAsync(null);
        // Once the workshop NIF is set, the three local checks pass. The summary still opens with
        // a warning sign.
        Assert.Equal(["ok", "ok", "ok"], vm.Chequeos.Where(c => c.Nombre is "NIF del taller" or "Cadena de huellas" or "XML de registro").Select(c => c.Estado));
        Assert.StartsWith("⚠ Sin errores graves", vm.ResumenDiagnostico);
    }

    [Fact]
    public async Task J95_Modelo_347_declara_solo_a_quien_pasa_de_3005_06_en_el_ano_por_trimestres()
    {
        using var p = new ProgramaDePrueba();
        var ana = await NuevoCliente(p, "Ana Pérez", nif: "12345678Z");
        var luis = await NuevoCliente(p, "Luis Gil", nif: "87654321X");
        await Facturar(p, ana.Id, 2000m, new DateTime(2025, 2, 10));
        await Facturar(p, ana.Id, 1000m, new DateTime(2025, 8, 10));
        await Facturar(p, ana.Id, 5000m, new DateTime(2024, 12, 31)); // otro año
        // Luis's invoice at 0 % VAT totals exactly 3005.06 and is not declared, so the threshold
        // must be strictly exceeded. His cancelled invoice does not count either.
        await Facturar(p, luis.Id, 3005.06m, new DateTime(2025, 3, 1), iva: 0m); // justo el umbral: no se declara
        var anulada = await Facturar(p, luis.Id, 4000m, new DateTime(2025, 3, 2));
        await Anular(p, anulada.Id);

        var vm = await Abrir<Informe347ViewModel>(p);
        vm.AnoSeleccionado = 2025;
        await vm.CargarCommand.ExecuteAsync(null);

        var fila = Assert.Single(vm.Filas);
        // Ana's 2025 totals include VAT: 2000 × 1.21 = 2420 in Q1 and 1000 × 1.21 = 1210 in Q3,
        // giving 3630. Her previous-year invoice is excluded.
        Assert.Equal(("Ana Pérez", "12345678Z", 2420m, 0m, 1210m, 0m, 3630m), (fila.Cliente, fila.Nif, fila.T1, fila.T2, fila.T3, fila.T4, fila.Total));
        Assert.Equal(3630m, vm.TotalDeclarado);
    }
}
