/*
 * Drives the work-order screen's view model end to end against a seeded test program. Each test
 * seeds two clients with vehicles, two operators and one stocked article through Semilla, opens
 * the screen, sets view-model properties and runs its commands. It then checks the resulting
 * Mensaje text and rereads the database through a fresh context. Seeding and order creation each
 * use their own short-lived context, so the screen reads only what earlier steps saved. After a
 * selection or command that sets off further loading, the tests await ProgramaDePrueba.Cola before
 * asserting.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.OrdenesTrabajo;

/// <summary>Dos clientes con coche, dos operarios y un filtro de aceite con 10 en stock.</summary>
internal sealed record Semilla(Vehiculo Seat, Vehiculo Ford, Operario Luis, Operario Marta, Articulo Filtro)
{
    /// <summary>
    /// Adds both vehicles, the operators and the article in one SaveChangesAsync. Each client goes
    /// in with its vehicle through the navigation property. The returned entities then carry the
    /// Ids the tests use for lookups. Only the Seat's client has an email, which J35 relies on.
    /// </summary>
    public static async Task<Semilla> SembrarAsync(ProgramaDePrueba p)
    {
        using var db = p.Db();
        var t = new Semilla(
            new Vehiculo { Matricula = "1234BCD", Marca = "Seat", Modelo = "Ibiza", Cliente = new Cliente { Nombre = "Ana Pérez", Email = "ana@example.com" } },
            new Vehiculo { Matricula = "5678FGH", Marca = "Ford", Modelo = "Focus", Cliente = new Cliente { Nombre = "Blas Gil" } },
            new Operario { Nombre = "Luis", PrecioHoraVenta = 40m },
            new Operario { Nombre = "Marta", PrecioHoraVenta = 30m },
            new Articulo { Referencia = "F-1", Descripcion = "Filtro de aceite", PrecioVenta = 12m, StockActual = 10m });
        db.AddRange(t.Seat, t.Ford, t.Luis, t.Marta, t.Filtro);
        await db.SaveChangesAsync();
        return t;
    }

    /// <summary>
    /// Creates the order through OrdenTrabajoRepository.CrearAsync rather than a bare insert, so
    /// the repository's own creation steps run. The lines passed in become the order's initial
    /// lines, and the caller gets back the order the repository returns.
    /// </summary>
    public static async Task<OrdenTrabajo> OTAsync(ProgramaDePrueba p, Vehiculo v, string descripcion, params LineaOT[] lineas)
    {
        using var db = p.Db();
        // Número de OT al azar: los PDF y fotos van a carpetas comunes con el número en el nombre.
        var ot = new OrdenTrabajo { Id = Random.Shared.Next(1000, 1_000_000), VehiculoId = v.Id, Descripcion = descripcion, Lineas = lineas.ToList() };
        return await new OrdenTrabajoRepository(db, new MovimientoStockRepository(db)).CrearAsync(ot, "usuario");
    }

    /// <summary>
    /// Writes operator assignments straight into OrdenesTrabajoOperarios, one row with estimated
    /// hours per tuple, without going through the screen.
    /// </summary>
    public static async Task AsignarAsync(ProgramaDePrueba p, int otId, params (Operario Op, decimal Horas)[] operarios)
    {
        using var db = p.Db();
        db.OrdenesTrabajoOperarios.AddRange(operarios.Select(o => new OrdenTrabajoOperario { OrdenTrabajoId = otId, OperarioId = o.Op.Id, HorasEstimadas = o.Horas }));
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Subtotal is filled in up front as cantidad × precio; for example, 4 × 9 gives 36 for the oil
    /// line in J30. The type defaults to labour unless a material line is asked for.
    /// </summary>
    public static LineaOT Linea(string descripcion, decimal cantidad, decimal precio, TipoLineaOT tipo = TipoLineaOT.ManoDeObra)
        => new() { Tipo = tipo, Descripcion = descripcion, Cantidad = cantidad, PrecioUnitario = precio, Subtotal = cantidad * precio };

    /// <summary>La pantalla abierta con la OT elegida en la lista, con lo que carga al elegirla.</summary>
    public static async Task<OrdenesTrabajoViewModel> PantallaAsync(ProgramaDePrueba p, int? otId = null)
    {
        var vm = p.Crear<OrdenesTrabajoViewModel>();
        // Awaiting Cargando lets the initial load finish, so the order list is filled before one
        // is picked; Single throws if the requested order is not in it.
        await vm.Cargando;
        if (otId is int id) vm.OrdenSeleccionada = vm.OrdenesTrabajo.Single(o => o.Id == id);
        // Lets whatever the selection sets off settle before the caller asserts on the selected
        // order's details.
        await ProgramaDePrueba.Cola();
        return vm;
    }
}

public class OrdenesTrabajoTests
{
    [Fact]
    public async Task J27_al_abrir_carga_lista_vehiculos_avisos_y_plantillas_y_filtra_por_estado_mis_OT_y_texto()
    {
        // The seed adds two orders: Frenos, in progress with Luis assigned, and Aceite, which
        // keeps the default state.
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        using (var db = p.Db())
        {
            db.OrdenesTrabajo.AddRange(
                new OrdenTrabajo { VehiculoId = t.Seat.Id, Descripcion = "Frenos", Estado = EstadoOT.EnCurso, Operarios = { new OrdenTrabajoOperario { OperarioId = t.Luis.Id } } },
                new OrdenTrabajo { VehiculoId = t.Ford.Id, Descripcion = "Aceite" });
            db.AvisosPreorden.Add(new AvisoPreorden { MatriculaTexto = "9999XYZ", Descripcion = "Ruido al frenar" });
            db.PlantillasOT.Add(new PlantillaOT { Nombre = "Revisión", Lineas = { new LineaPlantillaOT { Descripcion = "Aceite", Cantidad = 1 } } });
            await db.SaveChangesAsync();
        }
        // Linking the current user to Luis is what lets the "my orders" filter keep only Frenos,
        // the one order Luis is assigned to.
        p.Usuario.OperarioId = t.Luis.Id;

        var vm = await Semilla.PantallaAsync(p);
        // The expected counts follow the seed: two orders, two vehicles, the single notice and
        // template added above, the one article and both operators.
        Assert.Equal(2, vm.OrdenesTrabajo.Count);
        Assert.Equal(2, vm.VehiculosDisponibles.Count);
        Assert.Single(vm.Avisos);
        Assert.Single(vm.PlantillasOT);
        Assert.Single(vm.ArticulosDisponibles);
        Assert.Equal(2, vm.OperariosSeleccionables.Count);

        vm.FiltroEstadoSeleccionado = "EnCurso";
        await ProgramaDePrueba.Cola();
        Assert.Equal("Frenos", Assert.Single(vm.OrdenesTrabajo).Descripcion);
        vm.FiltroEstadoSeleccionado = "Todos";
        vm.SoloMisOrdenes = true;
        await ProgramaDePrueba.Cola();
        Assert.Equal("Frenos", Assert.Single(vm.OrdenesTrabajo).Descripcion);
        vm.SoloMisOrdenes = false;
        await ProgramaDePrueba.Cola();
        vm.Busqueda = "5678";   // busca sola tras 300 ms, por la cola: se espera antes de pulsar Buscar
        // Passes only once the delayed search has narrowed the list to one order.
        Assert.True(await Hosts.Anfitrion.EsperarAsync(() => Task.FromResult(vm.OrdenesTrabajo.Count == 1)));
        await ProgramaDePrueba.Cola();
        // Running Buscar afterwards must give the same single result: the Ford order, found by its
        // plate 5678FGH.
        await vm.BuscarCommand.ExecuteAsync(null);
        Assert.Equal("Aceite", Assert.Single(vm.OrdenesTrabajo).Descripcion);
    }

    [Fact]
    public async Task J28_nueva_OT_sin_vehiculo_avisa_con_vehiculo_se_crea_con_dos_operarios_y_sus_horas_y_se_edita()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        var vm = await Semilla.PantallaAsync(p);

        // Saving a new order that has a description but no vehicle is refused with a message.
        vm.NuevaOrdenCommand.Execute(null);
        vm.DescripcionFormulario = "Cambio de embrague";
        await vm.GuardarOrdenCommand.ExecuteAsync(null);
        Assert.Equal("Selecciona un vehículo para la OT.", vm.Mensaje);

        vm.VehiculoFormulario = vm.VehiculosDisponibles.Single(v => v.Id == t.Seat.Id);
        vm.TipoTrabajoFormulario = TipoTrabajoOT.Chapa;
        vm.KmEntradaFormulario = 120000;
        vm.EsGarantia = true;
        vm.CosteGarantia = 50m;
        // Luis gets 2 h and Marta 1.5 h, and both are ticked before the save, so both are stored
        // as the order's operators with those hours.
        foreach (var op in vm.OperariosSeleccionables)
        {
            op.HorasEstimadas = op.Operario.Id == t.Luis.Id ? 2m : 1.5m;
            op.Seleccionado = true;
        }
        await vm.GuardarOrdenCommand.ExecuteAsync(null);
        await ProgramaDePrueba.Cola();
        Assert.Equal("Orden de trabajo creada correctamente.", vm.Mensaje);
        using (var db = p.Db())
        {
            // SingleAsync also shows that the refused first attempt stored nothing.
            var ot = await db.OrdenesTrabajo.Include(o => o.Operarios).Include(o => o.HistorialEstados).SingleAsync();
            Assert.Equal((t.Seat.Id, TipoTrabajoOT.Chapa, 120000, true, 50m), (ot.VehiculoId, ot.TipoTrabajo, ot.KmEntrada, ot.EsGarantia, ot.CosteGarantia));
            Assert.Equal([(t.Luis.Id, 2m), (t.Marta.Id, 1.5m)], ot.Operarios.OrderBy(o => o.OperarioId).Select(o => (o.OperarioId, o.HorasEstimadas)));
            // A newly created order has exactly one history entry, in state Pendiente.
            Assert.Equal(EstadoOT.Pendiente, Assert.Single(ot.HistorialEstados).Estado);
            // After creating, the screen selects the new order, which is why the next save reports
            // an update instead of a second creation.
            Assert.Equal(ot.Id, vm.OrdenSeleccionada?.Id);
        }

        // Desmarcar a Marta se guarda al momento; la descripción, al guardar.
        Assert.All(vm.OperariosSeleccionables, o => Assert.True(o.Seleccionado));
        vm.OperariosSeleccionables.Single(o => o.Operario.Id == t.Marta.Id).Seleccionado = false;
        vm.DescripcionFormulario = "Embrague y volante motor";
        // Lets the immediate unassignment of Marta finish before the form is saved.
        await ProgramaDePrueba.Cola();
        await vm.GuardarOrdenCommand.ExecuteAsync(null);
        await ProgramaDePrueba.Cola();
        Assert.Equal("Orden de trabajo actualizada correctamente.", vm.Mensaje);
        using (var db = p.Db())
        {
            var ot = await db.OrdenesTrabajo.Include(o => o.Operarios).SingleAsync();
            Assert.Equal("Embrague y volante motor", ot.Descripcion);
            // Only Luis remains assigned, although the save also changed the description.
            Assert.Equal(t.Luis.Id, Assert.Single(ot.Operarios).OperarioId);
        }
    }

    [Fact]
    public async Task J29_lineas_de_material_y_mano_de_obra_mueven_el_stock_y_la_cantidad_0_se_rechaza()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        var ot = await Semilla.OTAsync(p, t.Seat, "Cambio de aceite");
        var vm = await Semilla.PantallaAsync(p, ot.Id);

        // The only article is the seeded oil filter, priced at 12 with 10 in stock.
        vm.ArticuloLineaSeleccionado = vm.ArticulosDisponibles.Single();
        vm.LineaCantidad = 0m;
        await vm.AgregarLineaOTCommand.ExecuteAsync(null);
        Assert.Equal("La cantidad debe ser mayor que cero.", vm.Mensaje);

        // Adding 2 filters as material takes them from stock, 10 → 8, and records one SalidaOT
        // movement.
        vm.LineaCantidad = 2m;
        await vm.AgregarLineaOTCommand.ExecuteAsync(null);
        // Changing LineaTipo is what fills LineaPrecio; description and quantity are then set for
        // the labour line.
        vm.LineaTipo = TipoLineaOT.ManoDeObra;
        Assert.Equal(45m, vm.LineaPrecio); // la tarifa de mano de obra del taller
        vm.LineaDescripcion = "Cambio de filtro";
        vm.LineaCantidad = 0.5m;
        await vm.AgregarLineaOTCommand.ExecuteAsync(null);
        await ProgramaDePrueba.Cola();
        Assert.Equal("Línea añadida.", vm.Mensaje);
        Assert.Equal(["Filtro de aceite", "Cambio de filtro"], vm.LineasOT.Select(l => l.Descripcion));
        // 2 × 12 + 0.5 × 45 = 24 + 22.5 = 46.5.
        Assert.Equal(2 * 12m + 0.5m * 45m, vm.TotalLineas);
        using (var db = p.Db())
        {
            // Only the material line touches stock, so there is a single movement; the labour line
            // creates none.
            Assert.Equal(8m, (await db.Articulos.SingleAsync()).StockActual);
            Assert.Equal((TipoMovimiento.SalidaOT, 2m), await db.MovimientosStock.Select(m => ValueTuple.Create(m.Tipo, m.Cantidad)).SingleAsync());
        }

        // Deleting the material line returns its 2 units, 8 → 10. This is logged as a DevolucionOT
        // movement next to the original SalidaOT, which is kept.
        await vm.EliminarLineaOTCommand.ExecuteAsync(vm.LineasOT.Single(l => l.Tipo == TipoLineaOT.Material));
        await ProgramaDePrueba.Cola();
        Assert.Equal("Cambio de filtro", Assert.Single(vm.LineasOT).Descripcion);
        using (var db = p.Db())
        {
            Assert.Equal(10m, (await db.Articulos.SingleAsync()).StockActual);
            Assert.Equal([TipoMovimiento.SalidaOT, TipoMovimiento.DevolucionOT], db.MovimientosStock.OrderBy(m => m.Id).Select(m => m.Tipo));
        }
    }

    [Fact]
    public async Task J30_las_lineas_de_una_OT_se_guardan_como_plantilla_se_cargan_en_otra_y_la_plantilla_se_borra()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        // Source lines: 4 × 9 = 36 as material and 1 × 60 = 60 as labour.
        var origen = await Semilla.OTAsync(p, t.Seat, "Revisión", Semilla.Linea("Aceite 5W30", 4m, 9m, TipoLineaOT.Material), Semilla.Linea("Revisión 30.000 km", 1m, 60m));
        var destino = await Semilla.OTAsync(p, t.Ford, "Revisión");
        var vm = await Semilla.PantallaAsync(p, origen.Id);

        // Without a name the template is refused, and nothing is added to PlantillasOT.
        await vm.GuardarComoPlantillaOTCommand.ExecuteAsync(null);
        Assert.Equal("Escribe un nombre para la plantilla.", vm.Mensaje);
        vm.NombrePlantillaOT = "Revisión 30.000";
        await vm.GuardarComoPlantillaOTCommand.ExecuteAsync(null);
        var plantilla = Assert.Single(vm.PlantillasOT);
        Assert.Equal(["Aceite 5W30", "Revisión 30.000 km"], plantilla.Lineas.Select(l => l.Descripcion));

        // Switching to the Ford order and letting it load makes that order the target the template
        // is loaded into.
        vm.OrdenSeleccionada = vm.OrdenesTrabajo.Single(o => o.Id == destino.Id);
        await ProgramaDePrueba.Cola();
        // Loading copies both lines into the target order in the same order, keeping their types
        // and subtotals (36 and 60).
        await vm.CargarDesdePlantillaOTCommand.ExecuteAsync(plantilla);
        await ProgramaDePrueba.Cola();
        Assert.Equal("Plantilla 'Revisión 30.000' cargada (2 líneas).", vm.Mensaje);
        Assert.Equal([(TipoLineaOT.Material, 36m), (TipoLineaOT.ManoDeObra, 60m)], vm.LineasOT.Select(l => (l.Tipo, l.Subtotal)));

        // Deletion removes the template both from the screen list and from the database.
        await vm.EliminarPlantillaOTCommand.ExecuteAsync(plantilla);
        Assert.Empty(vm.PlantillasOT);
        using var db = p.Db();
        Assert.Empty(db.PlantillasOT);
    }

    [Fact]
    public async Task J32_la_OT_que_espera_una_pieza_se_reanuda_desde_la_pantalla()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        var ot = await Semilla.OTAsync(p, t.Seat, "Bomba de agua");
        // Marcarla pide la pieza con un InputBox de Windows: se prueba desde el repositorio con lo que devolvería.
        Assert.True(await p.Crear<OrdenTrabajoRepository>().MarcarEsperandoPiezaAsync(ot.Id, "  Bomba de agua Seat  "));
        // The note was stored trimmed: the surrounding spaces passed to the repository are gone.
        var vm = await Semilla.PantallaAsync(p, ot.Id);
        Assert.True(vm.OrdenSeleccionada!.EsperandoPieza);
        Assert.Equal("Bomba de agua Seat", vm.OrdenSeleccionada.NotaEsperaPieza);

        // On an order that is waiting for a part, the toggle resumes it. This clears the flag and
        // removes the stored note.
        await vm.ToggleEsperandoPiezaCommand.ExecuteAsync(null);
        await ProgramaDePrueba.Cola();
        Assert.Equal("OT reanudada: ya no está esperando pieza.", vm.Mensaje);
        Assert.False(vm.OrdenSeleccionada!.EsperandoPieza);
        using var db = p.Db();
        var guardada = await db.OrdenesTrabajo.SingleAsync();
        Assert.False(guardada.EsperandoPieza);
        Assert.Null(guardada.NotaEsperaPieza);
    }

    [Fact]
    public async Task J34_el_enlace_de_seguimiento_pide_canal_y_licencia_antes_de_llamar_al_portal()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        var ot = await Semilla.OTAsync(p, t.Seat, "Frenos");
        var vm = await Semilla.PantallaAsync(p, ot.Id);

        // With no channel configured, the command stops at its first check.
        await vm.EnviarSeguimientoCommand.ExecuteAsync(null);
        Assert.Equal("Configura WhatsApp (Twilio) o SMTP y asegúrate de que el cliente tiene teléfono o email.", vm.Mensaje);
        // Once SMTP is configured and the Seat client has an email, the next check is the license.
        // The command stops there and leaves TokenSeguimiento unset.
        ConfigurarSmtp(p, 25);
        await vm.EnviarSeguimientoCommand.ExecuteAsync(null);
        Assert.Equal("Activa la licencia antes de enviar el enlace de seguimiento.", vm.Mensaje);
        using var db = p.Db();
        Assert.Null((await db.OrdenesTrabajo.SingleAsync()).TokenSeguimiento);
    }

    [Fact]
    public async Task J35_los_emails_manuales_al_cliente_llegan_hasta_el_servidor_SMTP_y_sin_email_avisan()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        var sinEmail = await Semilla.OTAsync(p, t.Ford, "Aceite");
        var conEmail = await Semilla.OTAsync(p, t.Seat, "Frenos");
        // Starts on the Ford order, whose client was seeded without an email.
        var vm = await Semilla.PantallaAsync(p, sinEmail.Id);
        // Points SMTP at a local port from PuertoLibre, so sends to the client with an email end
        // in the failure message.
        ConfigurarSmtp(p, ProgramaDePrueba.PuertoLibre());

        // The missing email is reported before any send is tried.
        await vm.NotificarVehiculoListoCommand.ExecuteAsync(null);
        Assert.Equal("El cliente no tiene email registrado.", vm.Mensaje);

        vm.OrdenSeleccionada = vm.OrdenesTrabajo.Single(o => o.Id == conEmail.Id);
        await ProgramaDePrueba.Cola();
        await vm.NotificarVehiculoListoCommand.ExecuteAsync(null);
        Assert.StartsWith("No se pudo enviar el email:", vm.Mensaje); // el servidor SMTP no contesta
        // Clearing Mensaje makes the next StartsWith check the second command's own message, not
        // the one left by the previous failure.
        vm.Mensaje = "";
        await vm.NotificarTrabajoIniciadoCommand.ExecuteAsync(null);
        Assert.StartsWith("No se pudo enviar el email:", vm.Mensaje);
    }

    [Fact]
    public async Task J39_el_mecanico_ficha_entrada_y_salida_y_no_abre_dos_fichajes_a_la_vez()
    {
        // The program runs as a mechanic, which makes the clock-in controls visible.
        using var p = new ProgramaDePrueba(RolUsuario.Mecanico);
        var t = await Semilla.SembrarAsync(p);
        var frenos = await Semilla.OTAsync(p, t.Seat, "Frenos");
        var aceite = await Semilla.OTAsync(p, t.Ford, "Aceite");
        // With the user linked to Luis, the clock-ins below are recorded for him.
        p.Usuario.OperarioId = t.Luis.Id;
        var vm = await Semilla.PantallaAsync(p, frenos.Id);
        Assert.True(vm.MuestraFichar);
        // Before any clock-in, clocking out is disabled.
        Assert.False(vm.FicharSalidaCommand.CanExecute(null));

        await vm.FicharEntradaCommand.ExecuteAsync(null);
        await ProgramaDePrueba.Cola();
        Assert.StartsWith("▶ Fichaje iniciado a las", vm.Mensaje);
        Assert.True(vm.FichajeEnCurso);
        Assert.True(vm.FicharSalidaCommand.CanExecute(null));

        // Clocking into a second order while one is open is refused, and the message names the
        // open order.
        vm.OrdenSeleccionada = vm.OrdenesTrabajo.Single(o => o.Id == aceite.Id);
        await ProgramaDePrueba.Cola();
        await vm.FicharEntradaCommand.ExecuteAsync(null);
        Assert.Equal($"⚠ Ya tienes un fichaje abierto en la OT #{frenos.Id}. Ciérralo (⏹ Terminar) antes de empezar otro.", vm.Mensaje);

        // Clocking out is done from the order that holds the open record.
        vm.OrdenSeleccionada = vm.OrdenesTrabajo.Single(o => o.Id == frenos.Id);
        await ProgramaDePrueba.Cola();
        await vm.FicharSalidaCommand.ExecuteAsync(null);
        await ProgramaDePrueba.Cola();
        Assert.Equal("⏹ Fichaje cerrado. Se han registrado tus horas.", vm.Mensaje);
        Assert.False(vm.FichajeEnCurso);
        // One closed time record for Luis on Frenos, now with an end time.
        var registro = Assert.Single(vm.RegistrosTiempoOT);
        Assert.Equal((t.Luis.Id, frenos.Id), (registro.OperarioId, registro.OrdenTrabajoId));
        Assert.NotNull(registro.HoraFin);
    }

    [Fact]
    public async Task J41_avisos_de_llamada_se_apuntan_y_el_que_tiene_vehiculo_se_convierte_en_OT()
    {
        using var p = new ProgramaDePrueba();
        var t = await Semilla.SembrarAsync(p);
        var vm = await Semilla.PantallaAsync(p);

        // An empty description is refused before anything is saved.
        await vm.GuardarAvisoCommand.ExecuteAsync(null);
        Assert.Equal("La descripción del aviso es obligatoria.", vm.Mensaje);
        // The first notice is tied to the Seat; the second below carries only a typed plate and
        // caller text.
        vm.VehiculoAviso = vm.VehiculosDisponibles.Single(v => v.Id == t.Seat.Id);
        vm.DescripcionAviso = "Ruido en la dirección";
        await vm.GuardarAvisoCommand.ExecuteAsync(null);
        vm.MatriculaTextoAviso = "9999XYZ";
        vm.ClienteTextoAviso = "Carlos (llamó)";
        vm.DescripcionAviso = "Pide cita para ITV";
        await vm.GuardarAvisoCommand.ExecuteAsync(null);
        Assert.Equal("Aviso registrado correctamente.", vm.Mensaje);
        Assert.Equal(2, vm.Avisos.Count);

        // A notice with no vehicle cannot be converted.
        await vm.ConvertirAvisoEnOTCommand.ExecuteAsync(vm.Avisos.Single(a => a.VehiculoId is null));
        Assert.Equal("Este aviso no tiene un vehículo asociado; no se puede convertir en OT.", vm.Mensaje);
        // Converting removes the notice from the open list. It then selects a new order that takes
        // the notice's description and vehicle.
        await vm.ConvertirAvisoEnOTCommand.ExecuteAsync(vm.Avisos.Single(a => a.VehiculoId is not null));
        await ProgramaDePrueba.Cola();
        Assert.Equal("Aviso convertido en orden de trabajo.", vm.Mensaje);
        Assert.Equal("Pide cita para ITV", Assert.Single(vm.Avisos).Descripcion);
        Assert.Equal(("Ruido en la dirección", t.Seat.Id), (vm.OrdenSeleccionada?.Descripcion, vm.VehiculoFormulario?.Id));

        // Borrar un aviso pide confirmación (MessageBox): se prueba desde el repositorio.
        await p.Crear<AvisoPreordenRepository>().EliminarAsync(vm.Avisos.Single().Id);
        // Deleting through the repository keeps the row and marks it Atendido instead of removing
        // it.
        using var db = p.Db();
        Assert.True(Assert.Single(db.AvisosPreorden).Atendido);
    }

    internal static void ConfigurarSmtp(ProgramaDePrueba p, int puerto)
    {
        var svc = p.Crear<ConfiguracionTallerService>();
        var cfg = svc.Obtener();
        cfg.NombreTaller = "Talleres Prueba";
        cfg.Email = "taller@example.com";
        cfg.SmtpHost = "127.0.0.1";
        cfg.SmtpPort = puerto;
        cfg.SmtpUsarSsl = false;
        svc.Guardar(cfg);
    }
}
