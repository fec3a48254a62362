/*
 * Screen-level invoicing tests that drive FacturasViewModel and TpvViewModel through their
 * commands against a test program and database, then check the results in a fresh context. Helpers
 * set the shop's name and NIF, create a client with a car, open the screen and wait for its first
 * load, and key in a one-line invoice. Where a command shows a message box or opens a viewer, the
 * test calls the repository or service that the command uses, built with Pantalla.Crear on the
 * same context. The totals asserted add 21% to the net price: 100 becomes 121 and 20 becomes
 * 24.20.
 */
using Microsoft.EntityFrameworkCore;
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.Facturacion;

public class FacturasTests
{
    private const string Nif = "B12345674";

    /// <summary>
    /// Stores the shop name and NIF through the configuration service. It reads the current
    /// settings first and saves the same object, so the other fields keep their values.
    /// </summary>
    private static void DatosDelTaller(ProgramaDePrueba p)
    {
        var config = p.Crear<ConfiguracionTallerService>();
        var cfg = config.Obtener();
        (cfg.NombreTaller, cfg.NifCif) = ("Talleres Pérez", Nif);
        config.Guardar(cfg);
    }

    // La pantalla Facturas con su contexto; espera a su carga inicial (cola de CargaDatos).
    private static async Task<FacturasViewModel> FacturasAsync(ProgramaDePrueba p, TallerDbContext db)
    {
        var vm = Pantalla.Crear<FacturasViewModel>(p, db);
        await ProgramaDePrueba.Cola();
        return vm;
    }

    /// <summary>
    /// Follows the user's steps in order: new invoice, pick the client from the loaded list, add a
    /// line, fill it, recalculate, save. The saved invoice ends up in FacturaSeleccionada.
    /// </summary>
    private static async Task<Factura> FacturaAManoAsync(FacturasViewModel vm, Cliente cliente, decimal precio)
    {
        await vm.NuevaFacturaCommand.ExecuteAsync(null);
        vm.ClienteFormulario = vm.ClientesDisponibles.Single(c => c.Id == cliente.Id);
        vm.AgregarLineaCommand.Execute(null);
        (vm.Lineas[0].Descripcion, vm.Lineas[0].PrecioUnitario) = ("Diagnosis", precio);
        vm.RecalcularTotalesCommand.Execute(null);
        await vm.GuardarFacturaCommand.ExecuteAsync(null);
        return vm.FacturaSeleccionada!;
    }

    /// <summary>
    /// Builds the shared starting point of one saved invoice; with the default net price of 100 it
    /// totals 121.
    /// </summary>
    private static async Task<(FacturasViewModel vm, Factura factura)> UnaFacturaAsync(ProgramaDePrueba p, TallerDbContext db, decimal precio = 100m)
    {
        DatosDelTaller(p);
        var (cliente, _) = await PresupuestosTests.ClienteConCocheAsync(p);
        var vm = await FacturasAsync(p, db);
        return (vm, await FacturaAManoAsync(vm, cliente, precio));
    }

    [Fact]
    public async Task J48_dos_OT_finalizadas_van_en_una_factura_con_su_registro_VeriFactu()
    {
        using var p = new ProgramaDePrueba();
        DatosDelTaller(p);
        var (_, vehiculo) = await PresupuestosTests.ClienteConCocheAsync(p);
        using (var semilla = p.Db())
        {
            // Two finalized orders on the same vehicle, 100 and 50 net: 150 together, or 181.50
            // once tax is added.
            foreach (var (texto, precio) in new[] { ("Frenos", 100m), ("Aceite", 50m) })
                semilla.OrdenesTrabajo.Add(new OrdenTrabajo { VehiculoId = vehiculo.Id, Descripcion = texto, Estado = EstadoOT.Finalizado,
                    Lineas = [new LineaOT { Descripcion = texto, Cantidad = 1, PrecioUnitario = precio }] });
            semilla.SaveChanges();
        }
        using var db = p.Db();
        var vm = await FacturasAsync(p, db);

        await vm.NuevaFacturaCommand.ExecuteAsync(null);
        // Marking every available order and loading lines copies one line per order and fills the
        // client from the vehicle's owner.
        foreach (var ot in vm.OrdenesDisponibles) ot.Seleccionado = true;
        vm.CargarLineasDesdeOrdenesCommand.Execute(null);
        Assert.Equal(2, vm.Lineas.Count);
        Assert.Equal("Ana Pérez", vm.ClienteFormulario?.Nombre);
        Assert.Equal(181.50m, vm.TotalCalculado);
        await vm.GuardarFacturaCommand.ExecuteAsync(null);

        var factura = vm.FacturaSeleccionada!;
        Assert.StartsWith("Factura FAC-", vm.Mensaje);
        Assert.Equal(181.50m, factura.Total);
        Assert.NotNull(factura.HashActual);
        // After saving, the invoiced orders leave the available list and are set to Facturado, and
        // exactly one VeriFactu attempt exists for the invoice.
        Assert.Empty(vm.OrdenesDisponibles);
        using var comprobar = p.Db();
        Assert.Single(comprobar.VerifacturaIntentos, i => i.FacturaId == factura.Id);
        Assert.All(comprobar.OrdenesTrabajo, o => Assert.Equal(EstadoOT.Facturado, o.Estado));
    }

    [Fact]
    public async Task J48_dos_facturas_seguidas_llevan_numeros_consecutivos_y_la_segunda_encadena_la_huella_de_la_primera()
    {
        using var p = new ProgramaDePrueba();
        using var db = p.Db();
        var (vm, primera) = await UnaFacturaAsync(p, db);
        var segunda = await FacturaAManoAsync(vm, vm.ClientesDisponibles.Single(), 20m);

        Assert.Equal(121m, primera.Total);
        Assert.Equal(24.20m, segunda.Total);
        // Numbers are FAC-, the year and a dash (nine characters), followed by a counter, so the
        // part after index 9 must go up by one.
        Assert.Equal($"FAC-{DateTime.Today.Year}-", segunda.Numero[..9]);
        Assert.Equal(int.Parse(primera.Numero[9..]) + 1, int.Parse(segunda.Numero[9..]));
        // The first invoice starts the chain with no previous hash; the second stores the first
        // one's hash and number, and a sequence one higher.
        Assert.Null(primera.HashAnterior);
        Assert.Equal(primera.HashActual, segunda.HashAnterior);
        Assert.Equal(primera.Numero, segunda.NumeroAnterior);
        Assert.Equal(primera.SecuenciaCadena + 1, segunda.SecuenciaCadena);
        Assert.NotEqual(primera.HashActual, segunda.HashActual);
    }

    [Fact]
    public async Task J49_ticket_simplificado_desde_la_pantalla_de_facturas_queda_pagado()
    {
        using var p = new ProgramaDePrueba();
        DatosDelTaller(p);
        using var db = p.Db();
        var vm = await FacturasAsync(p, db);

        // Ticket mode produces a simplified invoice that is saved as already paid for its full
        // total, 10 net giving 12.10.
        vm.NuevoTicketCommand.Execute(null);
        vm.AgregarLineaCommand.Execute(null);
        (vm.Lineas[0].Descripcion, vm.Lineas[0].PrecioUnitario) = ("Escobillas", 10m);
        vm.RecalcularTotalesCommand.Execute(null);
        await vm.GuardarFacturaCommand.ExecuteAsync(null);

        var ticket = vm.FacturaSeleccionada!;
        Assert.StartsWith("Ticket TKT-", vm.Mensaje);
        Assert.Equal(TipoFactura.Simplificada, ticket.TipoFactura);
        Assert.Equal(EstadoFactura.Pagada, ticket.Estado);
        Assert.Equal(12.10m, ticket.ImportePagado);
        Assert.True(vm.ModoSimplificado);
    }

    [Fact]
    public async Task J51_dos_cobros_el_segundo_mayor_que_lo_pendiente_dejan_la_factura_pagada_sin_cobrar_de_mas()
    {
        using var p = new ProgramaDePrueba();
        using var db = p.Db();
        var (vm, factura) = await UnaFacturaAsync(p, db);

        // Paying 50 of 121 leaves the invoice Emitida. The second charge of 100 is more than the
        // 71 still owed, so only 71 is recorded and the invoice becomes Pagada at 121.
        vm.ImporteCobro = 50m;
        await vm.RegistrarCobroCommand.ExecuteAsync(null);
        Assert.Equal("Cobro registrado correctamente.", vm.Mensaje);
        Assert.Equal(EstadoFactura.Emitida, vm.FacturaSeleccionada!.Estado);

        vm.ImporteCobro = 100m;
        vm.MedioDeCobro = FormaPago.Tarjeta;
        await vm.RegistrarCobroCommand.ExecuteAsync(null);
        Assert.Equal(EstadoFactura.Pagada, vm.FacturaSeleccionada!.Estado);
        Assert.Equal(121m, vm.FacturaSeleccionada.ImportePagado);
        using (var comprobar = p.Db())
            Assert.Equal(new[] { 50m, 71m }, comprobar.CobrosFactura.Where(c => c.FacturaId == factura.Id).OrderBy(c => c.Id).Select(c => c.Importe));

        // A further charge on a fully paid invoice is refused with a message.
        vm.ImporteCobro = 10m;
        await vm.RegistrarCobroCommand.ExecuteAsync(null);
        Assert.Equal("Esta factura ya está cobrada por completo.", vm.Mensaje);
    }

    [Fact]
    public async Task J50_pagar_y_anular_una_factura_y_sin_permiso_no_se_anula()
    {
        using var p = new ProgramaDePrueba();
        using var db = p.Db();
        var (vm, factura) = await UnaFacturaAsync(p, db);
        // CambiarEstadoAsync lleva el MessageBox del aviso Veri*Factu en el mismo método: no se compila sin WPF.
        // Se sigue desde el repositorio al que llama, con los mismos argumentos.
        var repo = Pantalla.Crear<FacturaRepository>(p, db);
        // Pays and then annuls through the repository. Reloading the invoice in the screen shows
        // the whole history, starting with the Emitida entry written when the invoice was saved.
        Assert.True(await repo.CambiarEstadoAsync(factura.Id, EstadoFactura.Pagada, p.Usuario.NombreUsuario));
        Assert.True(await repo.CambiarEstadoAsync(factura.Id, EstadoFactura.Anulada, p.Usuario.NombreUsuario));
        await vm.SeleccionarFacturaIdAsync(factura.Id);
        Assert.Equal(new[] { EstadoFactura.Emitida, EstadoFactura.Pagada, EstadoFactura.Anulada }, vm.HistorialEstados.Select(h => h.Estado));

        vm.ImporteCobro = 10m;
        await vm.RegistrarCobroCommand.ExecuteAsync(null);
        Assert.Equal("No se puede registrar el cobro: la factura está anulada.", vm.Mensaje);

        // Lo que el comando comprueba antes de anular: un recepcionista no tiene el permiso.
        using var recepcion = new ProgramaDePrueba(RolUsuario.Recepcionista);
        Assert.False(recepcion.Crear<SessionService>().Puede(Permiso.AnularFacturas));
    }

    [Fact]
    public async Task J59_en_el_mostrador_se_pitan_articulos_y_se_cobra_un_ticket_que_descuenta_stock()
    {
        using var p = new ProgramaDePrueba();
        DatosDelTaller(p);
        await PresupuestosTests.ClienteConCocheAsync(p);
        using var db = p.Db();
        var tpv = Pantalla.Crear<TpvViewModel>(p, db);

        await tpv.CobrarCommand.ExecuteAsync(null);
        Assert.Equal("El ticket está vacío. Pita alguna pieza.", tpv.Mensaje);

        // The same code in a different case is read as the same article, so both scans add up on
        // one line with quantity 2; an unknown code only sets a message.
        foreach (var codigo in new[] { "FIL-01", "fil-01" })
        {
            tpv.CodigoEscaneado = codigo;
            await tpv.ProcesarCodigoCommand.ExecuteAsync(null);
        }
        tpv.CodigoEscaneado = "NO-EXISTE";
        await tpv.ProcesarCodigoCommand.ExecuteAsync(null);
        Assert.Equal("No se encontró ningún artículo con el código «NO-EXISTE».", tpv.Mensaje);
        var linea = tpv.Lineas.Single();
        Assert.Equal(2m, linea.Cantidad);
        // Each unit costs 60.50 with tax: three units make 181.50, and going back to two makes
        // 121.
        tpv.IncrementarCommand.Execute(linea);
        Assert.Equal(181.50m, tpv.Total);
        tpv.DecrementarCommand.Execute(linea);
        Assert.Equal(121m, tpv.Total);

        // Handing over 150 against 121 leaves 29 in change. The message is compared with commas
        // because the decimal separator depends on the culture.
        tpv.Entregado = 150m;
        await tpv.CobrarCommand.ExecuteAsync(null);
        Assert.StartsWith("✓ Ticket TKT-", tpv.Mensaje);
        Assert.Contains("Cambio a devolver: 29,00 €", tpv.Mensaje.Replace('.', ','));
        Assert.Empty(tpv.Lineas);

        using var comprobar = p.Db();
        var ticket = comprobar.Facturas.Single();
        Assert.Equal((TipoFactura.Simplificada, EstadoFactura.Pagada, 121m), (ticket.TipoFactura, ticket.Estado, ticket.Total));
        Assert.Equal(3m, comprobar.Articulos.Single().StockActual);
        // Charging also writes the ticket's PDF to the invoices folder under the ticket number;
        // the test deletes it so the file does not stay behind.
        File.Delete(Path.Combine(TallerDbContext.FacturasFolder(), ticket.Numero + ".pdf"));
    }

    [Fact]
    public async Task J52_J53_rectificativa_y_anulacion_del_registro_enviado_encadenan_en_la_misma_huella()
    {
        using var p = new ProgramaDePrueba();
        using var db = p.Db();
        var (_, factura) = await UnaFacturaAsync(p, db);
        // Los dos comandos confirman con un MessageBox: se sigue desde lo que llaman, con los mismos argumentos.
        var repo = Pantalla.Crear<FacturaRepository>(p, db);
        var verifactu = Pantalla.Crear<VerifactuService>(p, db);

        // The corrective invoice negates the total to -121, and its HashAnterior is the original's
        // fingerprint. Registering it adds it to the chain.
        var abono = await repo.EmitirRectificativaAsync(factura.Id, p.Usuario.NombreUsuario, Nif);
        await verifactu.RegistrarAsync(abono);
        Assert.Equal(TipoFactura.Rectificativa, abono.TipoFactura);
        Assert.Equal(-121m, abono.Total);
        Assert.Equal(factura.HashActual, abono.HashAnterior);

        var enviada = await db.Facturas.SingleAsync(f => f.Id == factura.Id);
        // Marks the original as sent so that it has a registered record to annul. The detail
        // returned is the path of the annulment XML, named ANULA- plus the invoice number.
        enviada.EstadoEnvioAEAT = EstadoEnvioAEAT.Enviado;
        await db.SaveChangesAsync();
        var (ok, detalle) = await verifactu.AnularRegistroAsync(factura.Id, p.Usuario.NombreUsuario);
        Assert.True(ok, detalle);
        Assert.EndsWith($"ANULA-{factura.Numero}.xml", detalle);
        File.Delete(detalle);

        using var comprobar = p.Db();
        Assert.Equal(EstadoFactura.Anulada, comprobar.Facturas.Find(factura.Id)!.Estado);
        var anulacion = comprobar.RegistrosAnulacion.Single();
        // The annulment record follows the corrective invoice in the chain: its previous
        // fingerprint is the corrective invoice's hash, its sequence is one higher, and it is the
        // last chain record.
        Assert.Equal(abono.HashActual, anulacion.HuellaAnterior);
        Assert.Equal(abono.SecuenciaCadena + 1, anulacion.SecuenciaCadena);
        Assert.Equal(TipoRegistroCadena.Anulacion, comprobar.RegistrosCadena.OrderBy(r => r.Secuencia).Last().Tipo);

        // Aceptada con errores también está registrada en la AEAT: su registro se puede anular.
        var conErrores = await db.Facturas.SingleAsync(f => f.Id == abono.Id);
        conErrores.EstadoEnvioAEAT = EstadoEnvioAEAT.AceptadoConErrores;
        await db.SaveChangesAsync();
        (ok, detalle) = await verifactu.AnularRegistroAsync(abono.Id, p.Usuario.NombreUsuario);
        Assert.True(ok, detalle);
        File.Delete(detalle);
    }

    [Fact]
    public async Task J54_J57_PDF_con_QR_y_FacturaE_de_la_factura()
    {
        using var p = new ProgramaDePrueba();
        using var db = p.Db();
        var (vm, _) = await UnaFacturaAsync(p, db);
        var factura = await FacturaAManoAsync(vm, vm.ClientesDisponibles.Single(), 30m); // otro número que el de Pdf/PdfTests
        // Los comandos abren el fichero con el visor del sistema (Process.Start): se sigue desde el repositorio.
        var repo = Pantalla.Crear<FacturaRepository>(p, db);
        var datos = new DatosTaller { Nombre = "Talleres Pérez", NifCif = Nif };

        // GenerarPdfAsync names the PDF after the invoice number and also writes a QR image whose
        // path is then stored in CodigoQR.
        var pdf = await repo.GenerarPdfAsync(factura.Id, datos);
        Assert.Equal($"{factura.Numero}.pdf", Path.GetFileName(pdf));
        Assert.StartsWith("%PDF", File.ReadAllText(pdf)[..4]);
        var qr = (await repo.ObtenerAsync(factura.Id))!.CodigoQR!;
        Assert.True(File.Exists(qr));
        File.Delete(pdf);
        File.Delete(qr);

        var xml = await repo.ExportarFacturaEAsync(factura.Id, datos);
        var texto = File.ReadAllText(xml);
        File.Delete(xml);
        // The Facturae XML must contain the counter part of the number and the shop's NIF.
        Assert.Contains("facturae", texto, StringComparison.OrdinalIgnoreCase);
        Assert.Contains(factura.Numero[9..], texto);
        Assert.Contains(Nif, texto);
        Assert.NotNull(System.Xml.Linq.XDocument.Parse(texto).Root!.Element("FileHeader")); // hijos sin espacio de nombres, como pide el esquema
    }

    [Fact]
    public async Task J58_exportaciones_para_la_gestoria_del_trimestre()
    {
        using var p = new ProgramaDePrueba();
        using var db = p.Db();
        var (vm, factura) = await UnaFacturaAsync(p, db);
        vm.AnoExport = factura.FechaEmision.Year;
        // The quarter comes from the issue month: May gives (5 - 1) / 3 + 1 = 2, so "2T".
        vm.TrimestreExport = $"{(factura.FechaEmision.Month - 1) / 3 + 1}T";

        foreach (var comando in new[] { vm.ExportarLibroExcelCommand, vm.ExportarLibroCsvCommand, vm.ExportarAsientosCommand })
        {
            await comando.ExecuteAsync(null);
            // Each command reports "generado: " followed by the file name. The name is cut after
            // those ten characters and searched for under the data folder.
            var nombre = vm.Mensaje![(vm.Mensaje.IndexOf("generado: ") + 10)..];
            var ruta = Directory.GetFiles(CarpetaDatos.Raiz(), nombre, SearchOption.AllDirectories).Single();
            // Only the CSV is read back to look for the invoice number; every generated file is
            // deleted.
            if (ruta.EndsWith(".csv")) Assert.Contains(factura.Numero, File.ReadAllText(ruta));
            File.Delete(ruta);
        }
    }
}
