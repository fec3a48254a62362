/*
 * Tests for work-order screen tasks. Each test seeds clients, vehicles, operators and an article
 * through Semilla, then calls the repository or service that a screen command would call. It then
 * reopens the screen with Semilla.PantallaAsync, or reads a second context, to check what was
 * stored. Repos builds the work-order and invoice repositories over one context, sharing one
 * stock-movement repository. Configurar writes configuration changes before a test depends on
 * them. Generated PDFs are read back with PdfPig and deleted in finally blocks. The xUnit
 * collection attribute keeps these tests from running in parallel with other tests in the same
 * collection.
 */
using Microsoft.EntityFrameworkCore;
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;
using UglyToad.PdfPig;

namespace Taller.Tests.OrdenesTrabajo;

/// <summary>
/// Trabajos de la pantalla de OT cuyo comando confirma con MessageBox, elige fichero o abre una ventana
/// o el PDF con el shell de Windows: se prueban desde la llamada de debajo, con los mismos argumentos.
/// Los repositorios comparten un contexto, como en la pantalla del programa.
/// </summary>
[Collection("Carpeta de datos")]
public class OTEstadosDocumentosTests
{
    private static (OrdenTrabajoRepository Ots, FacturaRepository Facturas) Repos(TallerDbContext db)
    {
        var mov = new MovimientoStockRepository(db);
        var ots = new OrdenTrabajoRepository(db, mov);
        // The invoice repository receives this same work-order repository, so both see the same
        // tracked entities in one context.
        return (ots, new FacturaRepository(db, ots, mov));
    }

    private static string TextoPdf(string ruta)
    {
        using var pdf = PdfDocument.Open(ruta);
        // Words are joined with single spaces, so multi-word phrases match regardless of PDF
        // layout.
        return string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
    }

    private static ConfiguracionTaller Configurar(ProgramaDePrueba p, Action<ConfiguracionTaller> cambio)
    {
        var svc = p.Crear<ConfiguracionTallerService>();
        var cfg = svc.Obtener();
        cambio(cfg);
        svc.Guardar(cfg);
        // Returns the configuration as read back after saving, so callers use the stored values.
        return svc.Obtener();
    }

    [Fact]
    public async Task J31_la_OT_pasa_por_sus_estados_vuelve_al_anterior_y_se_entrega()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        var ot = await Semilla.OTAsync(p, t.Seat, "Frenos");
        // The approval flag is read from the current configuration and passed to each state
        // change.
        var requiere = p.Crear<ConfiguracionTallerService>().Obtener().RequiereAprobacionOT;
        using var db = p.Db();
        var (repo, _) = Repos(db);
        Assert.True(await repo.CambiarEstadoAsync(ot.Id, EstadoOT.EnCurso, "usuario", requiere));
        Assert.True(await repo.CambiarEstadoAsync(ot.Id, EstadoOT.Finalizado, "usuario", requiere));

        var vm = await Semilla.PantallaAsync(p, ot.Id);
        Assert.Equal(EstadoOT.Finalizado, vm.EstadoActual);
        Assert.True(vm.PuedeRevertirEstado);
        var anterior = vm.HistorialEstados.Last(h => h.Estado != vm.EstadoActual).Estado; // a donde vuelve «Volver al estado anterior»
        Assert.Equal(EstadoOT.EnCurso, anterior);
        Assert.True(await repo.CambiarEstadoAsync(ot.Id, anterior, "usuario", requiere));
        Assert.True(await repo.CambiarEstadoAsync(ot.Id, EstadoOT.Entregado, "usuario", requiere));
        // An order with no invoice cannot move to Facturado; the call reports this by returning
        // false.
        Assert.False(await repo.CambiarEstadoAsync(ot.Id, EstadoOT.Facturado, "usuario")); // sin factura no se pasa a Facturada

        using var otro = p.Db();
        // A separate context reads the stored state, not the one tracked by the repository's
        // context.
        var guardada = await otro.OrdenesTrabajo.Include(o => o.HistorialEstados).SingleAsync();
        Assert.Equal((EstadoOT.Entregado, false), (guardada.Estado, guardada.PendienteAprobacion));
        // The history starts with Pendiente from creation and records the return to EnCurso as its
        // own entry.
        Assert.Equal([EstadoOT.Pendiente, EstadoOT.EnCurso, EstadoOT.Finalizado, EstadoOT.EnCurso, EstadoOT.Entregado],
            guardada.HistorialEstados.OrderBy(h => h.Id).Select(h => h.Estado));
    }

    [Fact]
    public async Task J33_con_aprobacion_la_OT_terminada_espera_al_jefe_y_solo_el_jefe_la_acepta()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        var ot = await Semilla.OTAsync(p, t.Seat, "Frenos");
        // Approval is switched on before the order is finished, so finishing it leaves it waiting
        // for approval.
        var cfg = Configurar(p, c => c.RequiereAprobacionOT = true);
        using var db = p.Db();
        var (repo, _) = Repos(db);
        Assert.True(await repo.CambiarEstadoAsync(ot.Id, EstadoOT.Finalizado, "mecanico", cfg.RequiereAprobacionOT));

        var vm = await Semilla.PantallaAsync(p, ot.Id);
        Assert.True(vm.OrdenSeleccionada!.PendienteAprobacion);
        Assert.True(vm.AceptarOrdenCommand.CanExecute(null));
        // The role is changed on the shared user object, and PuedeAceptar reflects it on the next
        // read. The role is restored before acceptance.
        p.Usuario.Rol = RolUsuario.Mecanico;
        Assert.False(vm.PuedeAceptar);
        p.Usuario.Rol = RolUsuario.Jefe;

        Assert.True(await repo.AceptarOrdenAsync(ot.Id, "usuario"));
        // After accepting, the search is rerun and the order reselected, and the queued load must
        // be awaited before its history and approval fields are checked.
        await vm.BuscarCommand.ExecuteAsync(null);
        vm.OrdenSeleccionada = vm.OrdenesTrabajo.Single();
        await ProgramaDePrueba.Cola();
        Assert.False(vm.PuedeAceptar);
        Assert.Equal("usuario", vm.OrdenSeleccionada.AprobadaPor);
        // The acceptance is recorded in the state history under the user name followed by a
        // marker.
        Assert.Equal("usuario (visto bueno del trabajo)", vm.HistorialEstados.Last().Usuario);
    }

    [Fact]
    public async Task J36_dos_fotos_se_copian_a_la_carpeta_de_la_OT_y_se_quitan_desde_la_pantalla()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        var ot = await Semilla.OTAsync(p, t.Seat, "Golpe lateral");
        var repo = p.Crear<OrdenTrabajoRepository>();
        foreach (var nombre in new[] { "frontal.jpg", "lateral.png" })
        {
            var origen = Path.Combine(p.Carpeta, nombre);
            // Three-byte files are written in the test folder to stand for the chosen pictures.
            await File.WriteAllBytesAsync(origen, [1, 2, 3]);
            await repo.AgregarImagenAsync(ot.Id, origen); // lo que AgregarImagenCommand hace con el fichero elegido
        }

        var vm = await Semilla.PantallaAsync(p, ot.Id);
        // Stored paths are turned into absolute ones before they are checked on disk.
        var rutas = vm.Imagenes.Select(i => CarpetaDatos.AAbsoluta(i.RutaArchivo)!).ToList();
        Assert.Equal([".jpg", ".png"], rutas.Select(Path.GetExtension).Order());
        Assert.All(rutas, r => Assert.Equal([1, 2, 3], File.ReadAllBytes(r)));

        // The list is copied first, because each removal reloads Imagenes.
        foreach (var imagen in vm.Imagenes.ToList())
        {
            await vm.EliminarImagenCommand.ExecuteAsync(imagen);
            await ProgramaDePrueba.Cola();   // la carga que encola al volver a elegir la OT
        }
        Assert.Empty(vm.Imagenes);
        // Removing an image from the screen also deletes its copied file.
        Assert.All(rutas, r => Assert.False(File.Exists(r)));
    }

    [Fact]
    public async Task J37_la_ficha_de_recepcion_firmada_sale_en_PDF_y_al_cambiar_lo_firmado_se_retira_la_firma()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        var ot = await Semilla.OTAsync(p, t.Seat, "Golpe trasero");
        var repo = p.Crear<FichaRecepcionVehiculoRepository>(); // el de la pantalla, que recibe la ventana

        // Como la ventana: ficha nueva con los km de la OT, se marca y firma, y se imprime.
        var ficha = await repo.ObtenerPorOTAsync(ot.Id) ?? new FichaRecepcionVehiculo { OrdenTrabajoId = ot.Id, KmEntrada = 120000 };
        ficha.NivelCombustible = "1/2";
        ficha.DanioCapo = true;
        ficha.DanioTraseroDer = true;
        ficha.TieneRuedaRepuesto = true;
        ficha.FirmaCliente = "Ana Pérez";
        // The first save with a signature sets FechaFirma and leaves the signature valid.
        var guardada = await repo.GuardarAsync(ficha);
        Assert.False(guardada.FirmaAnulada);
        Assert.NotNull(guardada.Ficha.FechaFirma);
        var ruta = await repo.GenerarPdfAsync(ot.Id, new DatosTaller { Nombre = "Talleres Prueba" });
        try
        {
            Assert.StartsWith($"FichaRecepcion_OT{ot.Id}_", Path.GetFileName(ruta));
            var texto = TextoPdf(ruta);
            // The PDF must show the seeded plate, the entry data, the signer, and the bonnet
            // marked as damaged.
            foreach (var esperado in new[] { "FICHA DE RECEPCIÓN DEL VEHÍCULO", "1234BCD", "Km entrada: 120000", "Combustible: 1/2", "Firma: Ana Pérez", "⚠ Capó" })
                Assert.Contains(esperado, texto);
        }
        finally { File.Delete(ruta); }

        // Se vuelve a abrir y se quita un daño que el cliente firmó: la firma ya no vale.
        var reabierta = await repo.ObtenerPorOTAsync(ot.Id);
        reabierta.DanioCapo = false;
        // Changing something the client signed for voids the signature on save.
        Assert.True((await repo.GuardarAsync(reabierta)).FirmaAnulada);
        using var db = p.Db();
        var final = await db.FichasRecepcionVehiculo.SingleAsync();
        // Only the changed damage flag is altered. The rear damage stays, while signature and
        // signature date are cleared.
        Assert.Equal((false, true, null, null), (final.DanioCapo, final.DanioTraseroDer, final.FirmaCliente, final.FechaFirma));
    }

    [Fact]
    public async Task J38_parte_de_trabajo_y_nota_de_entrega_en_PDF_con_operarios_y_lineas()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        var ot = await Semilla.OTAsync(p, t.Seat, "Revisión anual", Semilla.Linea("Aceite 5W30", 4m, 9m, TipoLineaOT.Material), Semilla.Linea("Mano de obra revisión", 1m, 60m));
        // Two operators are assigned with hours, and both must appear on the work sheet.
        await Semilla.AsignarAsync(p, ot.Id, (t.Luis, 1m), (t.Marta, 0.5m));
        var cfg = Configurar(p, c => { c.NombreTaller = "Talleres Prueba"; c.NifCif = "B12345674"; });

        // Opened with no order selected, both commands only report a selection message.
        var vm = await Semilla.PantallaAsync(p);
        await vm.ImprimirParteCommand.ExecuteAsync(null);
        Assert.Equal("Selecciona una orden de trabajo.", vm.Mensaje);
        await vm.GenerarNotaEntregaCommand.ExecuteAsync(null);
        Assert.Equal("Selecciona primero una OT.", vm.Mensaje);

        // The workshop data mirrors the configuration just saved, as the screen would pass it.
        var datos = new DatosTaller { Nombre = cfg.NombreTaller, NifCif = cfg.NifCif, Direccion = cfg.Direccion, Telefono = cfg.Telefono, LogoPath = cfg.LogoPathODefecto };
        var repo = p.Crear<OrdenTrabajoRepository>();
        var parte = await repo.GenerarParteAsync(ot.Id, datos);
        var nota = await repo.GenerarNotaEntregaAsync(ot.Id, datos);
        try
        {
            Assert.StartsWith($"Parte_{ot.Id}_", Path.GetFileName(parte));
            Assert.StartsWith($"NotaEntrega_{ot.Id}_", Path.GetFileName(nota));
            var textoParte = TextoPdf(parte);
            foreach (var esperado in new[] { "Talleres Prueba", $"Parte de Trabajo — OT #{ot.Id}", "Luis", "Marta", "Aceite 5W30", "Mano de obra revisión" })
                Assert.Contains(esperado, textoParte);
            var textoNota = TextoPdf(nota);
            foreach (var esperado in new[] { $"NOTA DE ENTREGA — OT #{ot.Id}", "1234BCD", "Ana Pérez", "Aceite 5W30", "Mano de obra revisión" })
                Assert.Contains(esperado, textoNota);
        }
        finally { File.Delete(parte); File.Delete(nota); }
    }

    [Fact]
    public async Task J40_la_mano_de_obra_sale_de_las_horas_fichadas_o_estimadas_y_sustituye_la_automatica_anterior()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        var ot = await Semilla.OTAsync(p, t.Seat, "Embrague", Semilla.Linea("Diagnosis", 1m, 30m), Semilla.Linea("Mano de obra — antigua", 5m, 40m));
        await Semilla.AsignarAsync(p, ot.Id, (t.Luis, 2m), (t.Marta, 1m));
        // Luis logs 3 real hours; Marta has only her 1 estimated hour.
        await p.Crear<ControlTiemposRepository>().RegistrarTiempoAsync(ot.Id, t.Luis.Id, DateTime.Today, null, null, 3m, "Desmontaje");

        // La ventana «Mano de obra desde tiempos» con su modelo, como lo crea la pantalla de OT.
        var vm = new ManoObraDesdeTiemposViewModel(p.Crear<OrdenTrabajoRepository>(), p.Crear<ControlTiemposRepository>(), ot.Id);
        await vm.Cargando;
        // Real hours are used where they exist (Luis, 3) and estimated ones otherwise (Marta, 1).
        Assert.Equal([("Luis", true, 3m), ("Marta", false, 1m)], vm.Filas.Select(f => (f.NombreOperario, f.UsarReales, f.HorasAFacturar)));

        // With every row unticked, generating must refuse and leave the lines unchanged.
        foreach (var f in vm.Filas) f.Incluir = false;
        await vm.GenerarCommand.ExecuteAsync(null);
        Assert.Equal("Marca al menos un operario para facturar sus horas.", vm.Mensaje);
        foreach (var f in vm.Filas) f.Incluir = true;
        await vm.GenerarCommand.ExecuteAsync(null);
        Assert.True(vm.SeGeneraronLineas);
        Assert.Equal("2 línea(s) de mano de obra añadida(s) a la OT.", vm.Mensaje);

        using var otro = p.Db();
        // The previous automatic labour line (5 × 40) is replaced, not kept alongside, while
        // Diagnosis stays. 120 for 3 h and 30 for 1 h imply per-operator rates of 40 and 30.
        Assert.Equal([("Diagnosis", 30m), ("Mano de obra — Luis (3 h reales)", 120m), ("Mano de obra — Marta (1 h estimadas)", 30m)],
            otro.LineasOT.OrderBy(l => l.Orden).Select(l => ValueTuple.Create(l.Descripcion, l.Subtotal)));
    }

    [Fact]
    public async Task J42_la_OT_se_factura_una_sola_vez_queda_cerrada_y_a_0_euros_no_se_factura()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        // The lines give 4 × 9 = 36 plus 60, a subtotal of 96.
        var ot = await Semilla.OTAsync(p, t.Seat, "Revisión", Semilla.Linea("Aceite 5W30", 4m, 9m, TipoLineaOT.Material), Semilla.Linea("Revisión", 1m, 60m));
        var gratis = await Semilla.OTAsync(p, t.Ford, "Garantía", Semilla.Linea("Revisión en garantía", 1m, 0m));
        var nif = Configurar(p, c => c.NifCif = "B12345674").NifCif!;
        var vm = await Semilla.PantallaAsync(p, ot.Id);

        // Lo que FacturarOTCommand pasa a la factura (tras sus confirmaciones con MessageBox).
        var lineas = vm.LineasOT.Select((l, i) => new LineaFactura
        {
            Descripcion = l.Descripcion, Cantidad = l.Cantidad, PrecioUnitario = l.PrecioUnitario,
            DescuentoPorcentaje = l.DescuentoPorcentaje ?? 0m, TipoIVALinea = l.TipoIVALinea, Orden = i,
        }).ToList();
        using var db = p.Db();
        var (repoOt, facturas) = Repos(db);
        var emision = await facturas.EmitirDesdeOrdenesAsync([ot.Id], t.Seat.ClienteId, null, lineas, FormaPago.Tarjeta, null, 0m, "usuario", nif, false, null);
        Assert.True(emision.EsNueva);
        // The QR image written on issue is deleted so it does not stay in the data folder.
        File.Delete(emision.Factura.CodigoQR!);
        Assert.Equal((96m, 2), (emision.Factura.Subtotal, emision.Factura.Lineas.Count));
        // Issuing again for the same order returns the existing invoice with EsNueva false instead
        // of creating a second one.
        var otraVez = await facturas.EmitirDesdeOrdenesAsync([ot.Id], t.Seat.ClienteId, null, lineas, FormaPago.Tarjeta, null, 0m, "usuario", nif, false, null);
        Assert.Equal((false, emision.Factura.Id), (otraVez.EsNueva, otraVez.Factura.Id));
        Assert.Equal(EstadoOT.Facturado, (await repoOt.ObtenerAsync(ot.Id))!.Estado);

        // Facturada, la OT ya no admite líneas ni vuelve atrás.
        vm.LineaDescripcion = "Escobillas";
        vm.LineaPrecio = 15m;
        // Once invoiced, adding a line is refused with a message, and moving back to EnCurso
        // returns false.
        await vm.AgregarLineaOTCommand.ExecuteAsync(null);
        Assert.Equal("Esta OT ya está facturada: no se le pueden añadir líneas. Abre una OT nueva para el trabajo adicional.", vm.Mensaje);
        Assert.False(await repoOt.CambiarEstadoAsync(ot.Id, EstadoOT.EnCurso, "usuario"));

        // The zero-priced order throws instead of producing a 0 € invoice.
        var cero = await Assert.ThrowsAsync<InvalidOperationException>(() => facturas.EmitirDesdeOrdenesAsync([gratis.Id], t.Ford.ClienteId, null,
            [new LineaFactura { Descripcion = "Revisión en garantía", Cantidad = 1m }], FormaPago.Tarjeta, null, 0m, "usuario", nif, false, null));
        Assert.Equal("La factura saldría a 0 €. Añade líneas con importe a la OT antes de facturarla.", cero.Message);
    }

    [Fact]
    public async Task J43_borrar_una_OT_devuelve_su_material_al_stock_y_la_facturada_no_se_borra()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        var ot = await Semilla.OTAsync(p, t.Seat, "Cambio de aceite");
        var facturada = await Semilla.OTAsync(p, t.Ford, "Revisión", Semilla.Linea("Revisión", 1m, 60m));
        using var db = p.Db();
        var (repo, facturas) = Repos(db);
        // Two filters taken as material lower the seeded stock from 10 to 8.
        await repo.AgregarLineaAsync(ot.Id, new LineaOT { Tipo = TipoLineaOT.Material, ArticuloId = t.Filtro.Id, Descripcion = "Filtro de aceite", Cantidad = 2m, PrecioUnitario = 12m });
        // The other order is invoiced so that deleting it fails, and its QR file is removed.
        File.Delete((await facturas.EmitirOrdenAsync(facturada.Id, "usuario", "B12345674")).Factura.CodigoQR!);
        Assert.Equal(8m, (await db.Articulos.AsNoTracking().SingleAsync()).StockActual);

        // EliminarOrdenCommand confirma con MessageBox y llama a EliminarAsync con la OT abierta.
        await repo.EliminarAsync(ot.Id);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => repo.EliminarAsync(facturada.Id));
        Assert.StartsWith("No se puede borrar la orden porque tiene facturas asociadas", error.Message);

        var vm = await Semilla.PantallaAsync(p);
        // Only the invoiced order remains on the screen.
        Assert.Equal(facturada.Id, Assert.Single(vm.OrdenesTrabajo).Id);
        Assert.Equal(10m, (await db.Articulos.AsNoTracking().SingleAsync()).StockActual);
    }
}
