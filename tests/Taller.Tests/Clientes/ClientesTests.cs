/*
 * Drives the Clientes screen as MainWindow builds it, through ClientesViewModel from
 * ProgramaDePrueba. Where a command would open a WPF MessageBox or file dialog, the test calls the
 * repositories and services that command calls instead. Helpers open the screen with its search
 * already run, create clients through ClienteRepository, save a vehicle by selecting its owner and
 * filling the form, and seed a graph with one SaveChanges. Checks on stored data open a new
 * context with p.Db(), so they see committed rows. DgtDePruebaAsync, also used by the quick entry
 * tests, starts a local DGT host and points the settings at it.
 */
using Microsoft.EntityFrameworkCore;
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.Clientes;

/// <summary>Pantalla de Clientes (J17–J26), como la crea MainWindow.</summary>
public class ClientesTests
{
    // La pantalla con su carga inicial ya hecha.
    private static async Task<ClientesViewModel> AbrirAsync(ProgramaDePrueba p)
    {
        var vm = p.Crear<ClientesViewModel>();
        // The client list is filled by BuscarCommand, so tests start from the loaded list.
        await vm.BuscarCommand.ExecuteAsync(null);
        return vm;
    }

    // GuardarClienteCommand no se puede ejecutar en Linux (su aviso de NIF dudoso es un MessageBox de WPF):
    // los clientes se dan de alta con lo que llama el comando.
    private static async Task<ClientesViewModel> AbrirConAsync(ProgramaDePrueba p, params string[] nombres)
    {
        // Clients are created before the screen opens, so the initial search lists them.
        foreach (var n in nombres) await p.Crear<ClienteRepository>().CrearAsync(new Cliente { Nombre = n });
        return await AbrirAsync(p);
    }

    private static async Task GuardarVehiculoAsync(ClientesViewModel vm, string cliente, string matricula, string marca)
    {
        // The selected client becomes the owner. NuevoVehiculoCommand then starts a new vehicle,
        // so the save creates one instead of editing the selected vehicle.
        vm.ClienteSeleccionado = vm.Clientes.Single(c => c.Nombre == cliente);
        vm.NuevoVehiculoCommand.Execute(null);
        vm.VehiculoMatricula = matricula;
        vm.VehiculoMarca = marca;
        await vm.GuardarVehiculoCommand.ExecuteAsync(null);
    }

    private static void Semilla(ProgramaDePrueba p, Action<TallerDbContext> preparar)
    {
        // One context per seed: preparar adds the graph and a single SaveChanges assigns the ids,
        // which tests then read from the same entity objects.
        using var db = p.Db();
        preparar(db);
        db.SaveChanges();
    }

    [Fact]
    public async Task J17_alta_y_edicion_de_cliente_con_control_de_version_y_su_ficha_con_vehiculos()
    {
        using var p = new ProgramaDePrueba();
        // Lo que hace GuardarClienteCommand: buscar el nombre repetido, CrearAsync o ActualizarAsync con la versión leída.
        var repo = p.Crear<ClienteRepository>();
        await repo.CrearAsync(new Cliente { Nombre = "Ana Pérez", Telefono = "600111222", FormaPago = FormaPago.Domiciliado, PlazoPagoDias = 30 });
        await repo.CrearAsync(new Cliente { Nombre = "Talleres Bea SL", Vehiculos = { new Vehiculo { Matricula = "1234BCD" }, new Vehiculo { Matricula = "5678CDF" } } });
        // Search ignores case, so "ana pérez" finds "Ana Pérez".
        Assert.Contains(await repo.BuscarAsync("ana pérez"), c => c.Nombre == "Ana Pérez");

        var vm = await AbrirAsync(p);
        Assert.Equal(["Ana Pérez", "Talleres Bea SL"], vm.Clientes.Select(c => c.Nombre));
        // Index 1 is Talleres Bea SL, and selecting it loads its two vehicles.
        vm.ClienteSeleccionado = vm.Clientes[1];
        Assert.Equal(["1234BCD", "5678CDF"], vm.Vehiculos.Select(v => v.Matricula).Order());
        vm.ClienteSeleccionado = vm.Clientes[0];
        // Selecting a client copies its phone, payment method and term into the edit form.
        Assert.Equal(("600111222", FormaPago.Domiciliado, 30), (vm.ClienteTelefono, vm.ClienteFormaPago, vm.ClientePlazoPagoDias));

        // The version is read from the list entry before the edit, and ActualizarAsync with it
        // succeeds once.
        var version = vm.ClienteSeleccionado.Version;
        var ana = (await repo.ObtenerAsync(vm.ClienteIdEdicion))!;
        ana.Email = "ana@correo.es";
        await repo.ActualizarAsync(ana, version);

        // Otro puesto que guarda con la versión que leyó antes: conflicto, no pisa el cambio.
        using var otroPuesto = p.Db();
        var otro = new ClienteRepository(otroPuesto);
        var copia = (await otro.ObtenerAsync(ana.Id))!;
        copia.Email = "otro@correo.es";
        // The second context saves with that same old version. Ana's save has already changed it,
        // so EF throws DbUpdateConcurrencyException and the first email stays.
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => otro.ActualizarAsync(copia, version));
        using var db = p.Db();
        Assert.Equal("ana@correo.es", db.Clientes.Single(c => c.Id == ana.Id).Email);
    }

    [Fact]
    public async Task J18_anade_y_edita_vehiculos_del_cliente_y_rechaza_matricula_repetida()
    {
        using var p = new ProgramaDePrueba();
        var vm = await AbrirConAsync(p, "Ana", "Bea");

        // The plate is typed with a space and in lower case, and is stored as 1234BCD, as the
        // later assertions show.
        await GuardarVehiculoAsync(vm, "Ana", "1234 bcd", "Seat");
        Assert.Equal("Vehículo creado correctamente.", vm.Mensaje);
        await GuardarVehiculoAsync(vm, "Ana", "5678-CDF", "Opel");
        Assert.Equal(["1234BCD", "5678CDF"], vm.Vehiculos.Select(v => v.Matricula).Order());

        // Selecting an existing vehicle without NuevoVehiculoCommand makes the next save an
        // update.
        vm.VehiculoSeleccionado = vm.Vehiculos.Single(v => v.Matricula == "1234BCD");
        vm.VehiculoKm = 120000;
        vm.VehiculoFechaITV = new DateTime(2027, 3, 1);
        await vm.GuardarVehiculoCommand.ExecuteAsync(null);
        Assert.Equal("Vehículo actualizado correctamente.", vm.Mensaje);

        // Another client entering the same plate in another format is refused once it is
        // normalized to 1234BCD.
        await GuardarVehiculoAsync(vm, "Bea", "1234-BCD", "Fiat");
        Assert.Equal("Ya existe un vehículo con la matrícula 1234BCD.", vm.Mensaje);

        using var db = p.Db();
        var seat = db.Vehiculos.Include(v => v.Cliente).Single(v => v.Matricula == "1234BCD");
        Assert.Equal(("Ana", "Seat", 120000, new DateTime(2027, 3, 1)), (seat.Cliente!.Nombre, seat.Marca, seat.Km, seat.FechaITV!.Value));
        // Two vehicles remain, so the refused save created nothing.
        Assert.Equal(2, db.Vehiculos.Count());
    }

    [Fact]
    public async Task J19_la_consulta_dgt_rellena_el_vehiculo_y_avisa_si_no_conoce_la_matricula()
    {
        using var p = new ProgramaDePrueba();
        await using var dgt = await DgtDePruebaAsync(p);
        var vm = await AbrirAsync(p);

        // The local host knows "5678 FGH", and the lookup must match it typed in lower case with a
        // space.
        vm.VehiculoMatricula = "5678 fgh";
        await vm.ConsultarDgtCommand.ExecuteAsync(null);
        Assert.Equal("Datos obtenidos: Renault Clio (2018)", vm.Mensaje);
        Assert.Equal(("Renault", "Clio", 2018, "VF1RJA00000000001"), (vm.VehiculoMarca, vm.VehiculoModelo, vm.VehiculoAnio!.Value, vm.VehiculoBastidor));

        vm.NuevoVehiculoCommand.Execute(null);
        vm.VehiculoMatricula = "9999ZZZ";
        vm.VehiculoMarca = "Seat";
        // For an unknown plate the form keeps what was typed: Marca stays Seat and Modelo stays
        // empty.
        await vm.ConsultarDgtCommand.ExecuteAsync(null);
        Assert.Equal("No se encontraron datos. Comprueba que la matrícula es correcta y que la URL de la API está configurada en Ajustes.", vm.Mensaje);
        Assert.Equal(("Seat", ""), (vm.VehiculoMarca, vm.VehiculoModelo));
    }

    /// <summary>El sustituto del servicio DGT (stubs/Hosts), configurado en Ajustes, que conoce un Renault Clio.</summary>
    internal static async Task<Hosts.Anfitrion> DgtDePruebaAsync(ProgramaDePrueba p)
    {
        var host = await Hosts.Anfitrion.ArrancarAsync();
        // The host reads vehiculos.json from its data folder, so this single record is the only
        // plate it knows.
        File.WriteAllText(Path.Combine(host.Datos, "vehiculos.json"),
            """[{"matricula":"5678 FGH","marca":"Renault","modelo":"Clio","anio":2018,"bastidor":"VF1RJA00000000001"}]""");
        var ajustes = p.Crear<ConfiguracionTallerService>();
        var cfg = ajustes.Obtener();
        // Saving DgtApiUrl through the fixture's settings service points the app's DGT lookup at
        // the local host.
        cfg.DgtApiUrl = $"{host.Url}/dgt";
        ajustes.Guardar(cfg);
        return host;
    }

    [Fact]
    public async Task J20_eliminar_vehiculo_y_clientes_conservando_el_nombre_en_sus_facturas()
    {
        using var p = new ProgramaDePrueba();
        var ana = new Cliente { Nombre = "Ana", Vehiculos = { new Vehiculo { Matricula = "1234BCD" } } };
        var bea = new Cliente { Nombre = "Bea", NifCif = "12345678Z", Vehiculos = { new Vehiculo { Matricula = "5678CDF" } } };
        Semilla(p, db =>
        {
            db.Clientes.AddRange(ana, bea);
            // Bea has an invoice, so deleting her must keep her name and NIF on it.
            db.Facturas.Add(new Factura { Numero = "F-1", Cliente = bea, Total = 100m });
            // Las citas se quedan, desvinculadas.
            db.Citas.AddRange(new Cita { Vehiculo = ana.Vehiculos[0] }, new Cita { Cliente = bea, Vehiculo = bea.Vehiculos[0] });
        });

        // EliminarVehiculoCommand / EliminarClienteCommand piden confirmación (MessageBox); tras ella llaman a:
        await p.Crear<VehiculoRepository>().EliminarAsync(ana.Vehiculos[0].Id);
        // The activity entry is written as the command writes it after deleting, and must carry
        // the fixture's user name.
        await p.Crear<ActividadService>().RegistrarAsync("Eliminó vehículo", $"#{ana.Vehiculos[0].Id} 1234BCD");
        var clientes = p.Crear<ClienteRepository>();
        await clientes.EliminarAsync(ana.Id);
        await clientes.EliminarAsync(bea.Id);

        using var db = p.Db();
        Assert.Empty(db.Clientes);
        Assert.Empty(db.Vehiculos);
        // Destinatario joins name and NIF as "Bea (12345678Z)".
        Assert.Equal("Bea (12345678Z)", db.Facturas.Single().Destinatario);
        // Both appointments survive with their client and vehicle links cleared.
        Assert.Equal(2, db.Citas.Count(c => c.ClienteId == null && c.VehiculoId == null));
        Assert.Equal("usuario", db.RegistrosActividad.Single(r => r.Accion == "Eliminó vehículo").Usuario);
    }

    [Fact]
    public async Task J20_vehiculo_con_ordenes_no_se_puede_eliminar()
    {
        using var p = new ProgramaDePrueba();
        var v = new Vehiculo { Matricula = "1234BCD", Cliente = new Cliente { Nombre = "Ana" } };
        Semilla(p, db => db.OrdenesTrabajo.Add(new OrdenTrabajo { Vehiculo = v, Descripcion = "Frenos" }));

        // Record.ExceptionAsync captures the failure, so either the database refusing the delete
        // or the repository refusing it passes.
        var ex = await Record.ExceptionAsync(() => p.Crear<VehiculoRepository>().EliminarAsync(v.Id));

        Assert.True(ex is DbUpdateException or InvalidOperationException);
        using var db = p.Db();
        Assert.Equal(1, db.Vehiculos.Count());
    }

    [Fact]
    public async Task J21_rgpd_anonimiza_al_cliente_con_facturas_y_borra_al_que_no_tiene_nada()
    {
        using var p = new ProgramaDePrueba();
        var ana = new Cliente { Nombre = "Ana Pérez", NifCif = "12345678Z", Telefono = "600111222", IBAN = "ES9121000418450200051332" };
        var bea = new Cliente { Nombre = "Bea" };
        Semilla(p, db =>
        {
            db.Clientes.AddRange(ana, bea);
            db.Facturas.Add(new Factura { Numero = "F-1", Cliente = ana, Total = 50m });
            db.OrdenesTrabajo.Add(new OrdenTrabajo
            {
                Vehiculo = new Vehiculo { Matricula = "1234BCD", Cliente = ana }, Descripcion = "Aceite", TokenSeguimiento = "tok-1",
            });
            db.RegistrosActividad.Add(new RegistroActividad { Accion = "Creó cliente", Detalle = "Ana Pérez" });
        });
        var repo = p.Crear<ClienteRepository>();

        // Tracking tokens are read before the erasure, while they still exist.
        Assert.Equal(["tok-1"], await repo.ObtenerTokensSeguimientoAsync(ana.Id));
        // Ana has an invoice, returns (true, 1) and is kept. Bea has nothing, returns (false, 0)
        // and is removed, which leaves a single client.
        Assert.Equal((true, 1), await repo.BorrarDatosRgpdAsync(ana.Id));
        Assert.Equal((false, 0), await repo.BorrarDatosRgpdAsync(bea.Id));

        using var db = p.Db();
        var anonimo = db.Clientes.Single();
        // The name becomes "Cliente anonimizado #" plus the id, and NIF, phone and IBAN become
        // null.
        Assert.Equal(($"Cliente anonimizado #{ana.Id}", null, null, null, true),
            (anonimo.Nombre, anonimo.NifCif, anonimo.Telefono, anonimo.IBAN, anonimo.Anonimizado));
        Assert.Null(db.OrdenesTrabajo.Single().TokenSeguimiento);
        // The name is also removed from the activity log detail.
        Assert.DoesNotContain("Ana Pérez", db.RegistrosActividad.Single().Detalle);
        // The invoice still points to the anonymized client.
        Assert.Equal(1, db.Facturas.Count(f => f.ClienteId == ana.Id));
    }

    [Fact]
    public async Task J22_traspasa_un_vehiculo_a_otro_cliente()
    {
        using var p = new ProgramaDePrueba();
        var vm = await AbrirConAsync(p, "Ana", "Bea");
        await GuardarVehiculoAsync(vm, "Ana", "1234BCD", "Seat");
        await GuardarVehiculoAsync(vm, "Ana", "5678CDF", "Opel");

        vm.VehiculoSeleccionado = vm.Vehiculos.Single(v => v.Matricula == "5678CDF");
        vm.ClienteDestinoTraspaso = vm.Clientes.Single(c => c.Nombre == "Bea");
        await vm.TraspasarVehiculoCommand.ExecuteAsync(null);

        Assert.Equal("Vehículo traspasado correctamente.", vm.Mensaje);
        using var db = p.Db();
        // Only the selected vehicle moved; the other stays with Ana.
        Assert.Equal(["1234BCD"], db.Vehiculos.Where(v => v.Cliente!.Nombre == "Ana").Select(v => v.Matricula));
        Assert.Equal(["5678CDF"], db.Vehiculos.Where(v => v.Cliente!.Nombre == "Bea").Select(v => v.Matricula));
    }

    [Fact]
    public async Task J23_historial_del_vehiculo_con_sus_ordenes_y_el_registro_de_mantenimiento()
    {
        using var p = new ProgramaDePrueba();
        // GarantiaHasta is yesterday, so the warranty counts as expired.
        var v = new Vehiculo { Matricula = "1234BCD", Km = 90000, GarantiaHasta = DateTime.Today.AddDays(-1), Cliente = new Cliente { Nombre = "Ana" } };
        // Frenos is 30 days older, so the history, newest first, lists Aceite and then Frenos.
        var frenos = new OrdenTrabajo { Vehiculo = v, Descripcion = "Frenos", FechaCreacion = DateTime.Today.AddDays(-30) };
        var aceite = new OrdenTrabajo { Vehiculo = v, Descripcion = "Aceite", FechaCreacion = DateTime.Today };
        Semilla(p, db =>
        {
            db.OrdenesTrabajo.AddRange(frenos, aceite);
            db.FacturasOrdenesTrabajo.AddRange(
                new FacturaOrdenTrabajo { OrdenTrabajo = frenos, Factura = new Factura { Numero = "F-1", Total = 121m } },
                new FacturaOrdenTrabajo { OrdenTrabajo = aceite, Factura = new Factura { Numero = "F-2", Total = 80m, Estado = EstadoFactura.Anulada } });
        });

        // Lo que hace HistorialVehiculoWindow al abrirse desde Clientes.
        var vm = p.Crear<HistorialVehiculoViewModel>();
        await vm.CargarAsync(v.Id);
        Assert.Equal(["Aceite", "Frenos"], vm.Historial.Select(o => o.Descripcion));
        // Only F-1's 121 counts: F-2 is Anulada, so its 80 is left out.
        Assert.Equal((121m, true, "Ana"), (vm.TotalFacturado, vm.GarantiaVencida, vm.Vehiculo!.Cliente!.Nombre));

        vm.TipoMantenimientoForm = TipoMantenimiento.Aceite;
        vm.KmMantenimientoForm = 90000;
        vm.ProximaRevisionKmForm = 105000;
        // Historial[0] is the Aceite order, which the oil record is linked to.
        vm.OrdenMantenimientoForm = vm.Historial[0];
        vm.DescripcionMantenimientoForm = "5W30";
        await vm.GuardarMantenimientoCommand.ExecuteAsync(null);
        vm.TipoMantenimientoForm = TipoMantenimiento.Frenos;
        // The second record is dated 30 days back. The list shows Aceite then Frenos, so index 1
        // below is the Frenos record.
        vm.FechaMantenimientoForm = DateTime.Today.AddDays(-30);
        await vm.GuardarMantenimientoCommand.ExecuteAsync(null);
        Assert.Equal("Registro de mantenimiento guardado.", vm.Mensaje);
        Assert.Equal([TipoMantenimiento.Aceite, TipoMantenimiento.Frenos], vm.RegistrosMantenimiento.Select(r => r.Tipo));
        // A successful save clears the description field.
        Assert.Null(vm.DescripcionMantenimientoForm);

        // Borrar pide confirmación (MessageBox); tras ella el comando llama a:
        await p.Crear<MantenimientoRepository>().EliminarAsync(vm.RegistrosMantenimiento[1].Id);
        using var db = p.Db();
        var queda = db.RegistrosMantenimiento.Single();
        // The oil record remains, linked to the Aceite order with a next revision at 105000 km.
        Assert.Equal((aceite.Id, 105000, "5W30"), (queda.OrdenTrabajoId!.Value, queda.ProximaRevisionKm!.Value, queda.Descripcion));
    }

    [Fact]
    public async Task J24_historial_de_facturas_del_cliente_con_lo_facturado_y_lo_pendiente()
    {
        using var p = new ProgramaDePrueba();
        var ana = new Cliente { Nombre = "Ana" };
        Semilla(p, db => db.Facturas.AddRange(
            new Factura { Numero = "F-1", Cliente = ana, Total = 100m, Estado = EstadoFactura.Pagada, ImportePagado = 100m },
            new Factura { Numero = "F-2", Cliente = ana, Total = 200m, Estado = EstadoFactura.Emitida, ImportePagado = 50m },
            new Factura { Numero = "F-3", Cliente = ana, Total = 999m, Estado = EstadoFactura.Anulada },
            new Factura { Numero = "F-4", Cliente = new Cliente { Nombre = "Bea" }, Total = 10m }));

        var vm = p.Crear<HistorialFacturasClienteViewModel>();
        // Only Ana's invoices F-1 to F-3 load; Bea's F-4 does not.
        await vm.CargarAsync(ana);

        Assert.Equal(["F-1", "F-2", "F-3"], vm.Facturas.Select(f => f.Numero).Order());
        // Anulada F-3 is left out: billed 100 + 200 = 300, pending (100 − 100) + (200 − 50) = 150.
        Assert.Equal((300m, 150m), (vm.TotalFacturado, vm.TotalPendiente));
        Assert.Null(vm.Mensaje);
    }

    [Fact]
    public async Task J25_importa_clientes_y_vehiculos_desde_la_plantilla_csv()
    {
        using var p = new ProgramaDePrueba();
        // 0000AAA already exists, so the CSV line carrying it cannot add that vehicle again.
        Semilla(p, db => db.Vehiculos.Add(new Vehiculo { Matricula = "0000AAA", Cliente = new Cliente { Nombre = "Ya estaba" } }));
        var ruta = Path.Combine(p.Carpeta, "clientes.csv");
        // After the template header come Ana with 1234 BCD, Ana again with 5678-cdf, Bea with the
        // existing plate, and a line with no client name.
        File.WriteAllText(ruta, ImportacionService.PlantillaCsv() +
            "Ana Pérez;12345678Z;600111222;;;Transferencia;30;5;1234 BCD;Seat;Ibiza;2015;90000;\r\n" +
            "Ana Pérez;12345678Z;;;;;;;5678-cdf;Opel;Corsa;;;\r\n" +
            "Bea;;;;;;;;0000AAA;Fiat;Punto;;;\r\n" +
            ";;;;;;;;9999ZZZ;;;;;\r\n");

        // Lo que hace ImportarCsvCommand con el fichero elegido (OpenFileDialog).
        var r = await p.Crear<ImportacionService>().ImportarClientesVehiculosAsync(ruta);

        // Ana appears in two lines but is created once, both of her plates are stored, and the
        // nameless line gives the only error.
        Assert.Equal((2, 2, 1), (r.ClientesCreados, r.VehiculosCreados, r.FilasIgnoradas));
        Assert.Equal(["Fila 5: falta el nombre del cliente."], r.Errores);
        var vm = await AbrirAsync(p);
        var ana = vm.Clientes.Single(c => c.Nombre == "Ana Pérez");
        // The payment method, term and discount come from Ana's first line.
        Assert.Equal((FormaPago.Transferencia, 30, 5m), (ana.FormaPago, ana.PlazoPagoDias, ana.DescuentoPorcentaje));
        Assert.Equal(["1234BCD", "5678CDF"], ana.Vehiculos.Select(v => v.Matricula).Order());
    }

    [Fact]
    public async Task J26_nuevo_presupuesto_para_el_cliente_y_vehiculo_seleccionados()
    {
        using var p = new ProgramaDePrueba();
        var vm = await AbrirConAsync(p, "Ana");
        (int, int?)? pedido = null;
        // The view model does not navigate itself. It calls this delegate with the client id and
        // an optional vehicle id, captured here.
        vm.NavegarANuevoPresupuesto = (c, v) => pedido = (c, v);
        vm.CrearPresupuestoParaVehiculoCommand.Execute(null);
        // With no client selected the delegate is not called, and only the message is set.
        Assert.Equal("Selecciona (o crea) primero un cliente.", vm.Mensaje);

        await GuardarVehiculoAsync(vm, "Ana", "1234BCD", "Seat");
        await GuardarVehiculoAsync(vm, "Ana", "5678CDF", "Opel");
        vm.VehiculoSeleccionado = vm.Vehiculos.Single(v => v.Matricula == "5678CDF");
        vm.CrearPresupuestoParaVehiculoCommand.Execute(null);
        Assert.Equal((vm.ClienteSeleccionado!.Id, vm.VehiculoSeleccionado!.Id), pedido);

        // MainWindow abre Presupuestos y llama a IniciarNuevoParaAsync con esos ids.
        var presupuestos = p.Crear<PresupuestosViewModel>();
        // The captured ids go to IniciarNuevoParaAsync, as MainWindow passes them, and the form
        // must show that client and vehicle.
        await presupuestos.IniciarNuevoParaAsync(pedido!.Value.Item1, pedido.Value.Item2);
        Assert.Equal("Ana", presupuestos.ClienteFormulario?.Nombre);
        Assert.Equal("5678CDF", presupuestos.VehiculoFormulario?.Matricula);
    }
}
