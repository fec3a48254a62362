/*
 * Tests for the agenda and replacement-car screens, run against the view models and repositories
 * that a ProgramaDePrueba fixture creates. Each test saves seed data through a short-lived
 * context, then creates the view model and waits on ProgramaDePrueba.Cola so that its first load
 * has filled SemanaActual and the lists. It then runs commands and checks Mensaje and the bound
 * collections. Where a command would stop for a confirmation dialog, the test calls the repository
 * that the command uses and then reloads the view model. The seeding helpers return the saved
 * entities, so tests can use the Ids that SaveChanges assigned.
 */
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.Agenda;

/// <summary>Agenda (J73–J76) y coches de sustitución (J77–J78), por sus pantallas como las crea MainWindow.</summary>
public class AgendaYSustitucionTests
{
    /// <summary>
    /// Saves one client with exactly one vehicle and two operators, then disposes the context. The
    /// returned entities keep the Ids that SaveChanges gave them. NuevaCita depends on there being
    /// exactly one client and one vehicle.
    /// </summary>
    private static (Cliente Cliente, Vehiculo Vehiculo, Operario Ana, Operario Luis) Sembrar(ProgramaDePrueba p)
    {
        using var db = p.Db();
        var cliente = new Cliente { Nombre = "Marta Gil", Vehiculos = { new Vehiculo { Matricula = "1234BCD", Marca = "Seat", Modelo = "Ibiza" } } };
        var ana = new Operario { Nombre = "Ana" };
        var luis = new Operario { Nombre = "Luis" };
        db.AddRange(cliente, ana, luis);
        db.SaveChanges();
        return (cliente, cliente.Vehiculos[0], ana, luis);
    }

    /// <summary>
    /// Runs NuevaCitaCommand first so that the form is reset and the save creates a new appointment
    /// instead of editing the selected one. Client and vehicle are picked with Single, so this
    /// throws if more than one of either has been seeded. The hour goes in as "HH:mm" text.
    /// </summary>
    private static async Task NuevaCita(AgendaViewModel vm, DateTime dia, string hora, int operarioId, string descripcion)
    {
        vm.NuevaCitaCommand.Execute(null);
        vm.ClienteFormulario = vm.Clientes.Single();
        vm.VehiculoFormulario = vm.Vehiculos.Single();
        vm.OperarioFormulario = vm.Operarios.Single(o => o.Id == operarioId);
        vm.FechaFormulario = dia;
        vm.HoraFormulario = hora;
        vm.DescripcionFormulario = descripcion;
        await vm.GuardarCitaCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Citas_de_la_semana_se_crean_se_editan_y_se_mueven_a_otra_semana()
    {
        using var p = new ProgramaDePrueba();
        var (_, _, ana, luis) = Sembrar(p);
        var vm = p.Crear<AgendaViewModel>();
        await ProgramaDePrueba.Cola();
        // SemanaActual is the first day of the week on screen. Both appointments made on it
        // therefore land in DiasSemana.First().
        var lunes = vm.SemanaActual;

        await NuevaCita(vm, lunes, "09:00", ana.Id, "Revisión");
        Assert.Equal("Cita creada correctamente.", vm.Mensaje);
        await NuevaCita(vm, lunes, "09:00", luis.Id, "Frenos");   // otro operario a la misma hora: sin aviso
        Assert.Equal("Cita creada correctamente.", vm.Mensaje);
        Assert.Equal(2, vm.CitasSemana.Count);
        Assert.Equal(2, vm.DiasSemana.First().Citas.Count);

        // Selecting an appointment copies it into the form fields, which the hour check confirms.
        // The save that follows updates this appointment instead of creating one.
        vm.CitaSeleccionada = vm.CitasSemana.Single(c => c.Descripcion == "Frenos");
        Assert.Equal("09:00", vm.HoraFormulario);
        vm.DescripcionFormulario = "Frenos y pastillas";
        // Eight days after the first day of the week falls in the following week. The edited
        // appointment leaves CitasSemana and only "Revisión" stays.
        vm.FechaFormulario = lunes.AddDays(8);
        vm.HoraFormulario = "11:30";
        await vm.GuardarCitaCommand.ExecuteAsync(null);
        Assert.Equal("Cita actualizada.", vm.Mensaje);
        Assert.Equal("Revisión", Assert.Single(vm.CitasSemana).Descripcion);

        await vm.SemanaSiguienteCommand.ExecuteAsync(null);
        var movida = Assert.Single(vm.CitasSemana);
        // The "11:30" text becomes 11.5 hours added to the date, and the operator stays Luis.
        Assert.Equal(("Frenos y pastillas", lunes.AddDays(8).AddHours(11.5), "Luis"), (movida.Descripcion, movida.FechaHoraInicio, movida.Operario!.Nombre));
        // HoyCommand goes back to the current week, where only "Revisión" is left.
        await vm.HoyCommand.ExecuteAsync(null);
        Assert.Single(vm.CitasSemana);
    }

    [Fact]
    public async Task Cita_solapada_o_con_el_operario_ausente_se_guarda_con_aviso()
    {
        using var p = new ProgramaDePrueba();
        var (_, _, ana, luis) = Sembrar(p);
        var vm = p.Crear<AgendaViewModel>();
        await ProgramaDePrueba.Cola();
        // Luis's approved sick leave covers this day and the next one.
        var martes = vm.SemanaActual.AddDays(1);
        using (var db = p.Db())
        {
            db.Ausencias.Add(new Ausencia { OperarioId = luis.Id, FechaInicio = martes, FechaFin = martes.AddDays(1), Tipo = TipoAusencia.Baja, Aprobada = true });
            db.SaveChanges();
        }

        await NuevaCita(vm, vm.SemanaActual, "10:00", ana.Id, "Aceite");
        // Ana already has an appointment at 10:00, so the 10:30 one overlaps it. It is still
        // saved, and the warning names the earlier time and its client. The first test shows that
        // two operators at the same hour raise no such warning.
        await NuevaCita(vm, vm.SemanaActual, "10:30", ana.Id, "Ruedas");
        Assert.Equal("Cita creada correctamente. ⚠ Ojo: se solapa con la cita de las 10:00 (Marta Gil).", vm.Mensaje);

        await NuevaCita(vm, martes, "10:00", luis.Id, "Luces");
        // The absence warning gives the absence type and its end date formatted as dd/MM.
        Assert.Equal($"Cita creada correctamente. ⚠ Luis está ausente ese día (Baja, hasta el {martes.AddDays(1):dd/MM}).", vm.Mensaje);
        // Neither warning blocks the save, so all three appointments are in the week.
        Assert.Equal(3, vm.CitasSemana.Count);
    }

    [Fact]
    public async Task Confirmar_una_solicitud_online_da_de_alta_cliente_y_vehiculo()
    {
        using var p = new ProgramaDePrueba();
        using (var db = p.Db())
        {
            // Two online requests with no matching client or vehicle yet. The phone differs only
            // by spaces, and the plate differs by case, space and hyphen.
            db.Citas.AddRange(
                new Cita { EsSolicitudOnline = true, FechaHoraInicio = DateTime.Today.AddDays(2).AddHours(9), Descripcion = "ITV",
                           SolicitanteNombre = "Pedro Ruiz", SolicitanteTelefono = "600 111 222", SolicitanteMatricula = "5678 cdf", SolicitanteMarcaModelo = "Renault Clio" },
                new Cita { EsSolicitudOnline = true, FechaHoraInicio = DateTime.Today.AddDays(3).AddHours(9), Descripcion = "Ruido", SolicitanteNombre = "Eva",
                           SolicitanteTelefono = "600111222", SolicitanteMatricula = "5678-CDF" });
            db.SaveChanges();
        }
        var vm = p.Crear<AgendaViewModel>();
        await ProgramaDePrueba.Cola();
        // Both unconfirmed online requests are listed as pending.
        Assert.Equal(2, vm.SolicitudesPendientes.Count);

        vm.CitaSeleccionada = vm.SolicitudesPendientes.Single(c => c.SolicitanteNombre == "Pedro Ruiz");
        Assert.True(vm.EsSolicitudOnlinePendiente);
        // Confirming Pedro's request creates both a client and a vehicle. The checks at the end
        // show the plate stored as "5678CDF" and "Renault Clio" split into make "Renault" and
        // model "Clio".
        await vm.ConfirmarSolicitudCommand.ExecuteAsync(null);

        Assert.Equal("Cita confirmada para Pedro Ruiz (dado de alta: cliente nuevo y vehículo nuevo).", vm.Mensaje);
        Assert.Equal("Eva", Assert.Single(vm.SolicitudesPendientes).SolicitanteNombre);
        // Mismo teléfono y la matrícula escrita con guion: el mismo cliente y el mismo coche.
        vm.CitaSeleccionada = vm.SolicitudesPendientes[0];
        await vm.ConfirmarSolicitudCommand.ExecuteAsync(null);
        using var comprobar = p.Db();
        // Only one vehicle exists, so Eva's plate "5678-CDF" was matched to the one already
        // created instead of adding a second car.
        Assert.Single(comprobar.Vehiculos);
        var cita = comprobar.Citas.Single(c => c.Descripcion == "ITV");
        var vehiculo = comprobar.Vehiculos.Single(v => v.Id == cita.VehiculoId);
        Assert.Equal((EstadoCita.Confirmada, "5678CDF", "Renault", "Clio"), (cita.Estado, vehiculo.Matricula, vehiculo.Marca, vehiculo.Modelo));
        Assert.Equal("Pedro Ruiz", comprobar.Clientes.Single(c => c.Id == cita.ClienteId).Nombre);
    }

    [Fact]
    public async Task Una_cita_se_convierte_en_OT_una_sola_vez()
    {
        using var p = new ProgramaDePrueba();
        var (_, _, ana, _) = Sembrar(p);
        var vm = p.Crear<AgendaViewModel>();
        await ProgramaDePrueba.Cola();
        await NuevaCita(vm, vm.SemanaActual, "12:00", ana.Id, "Embrague");

        vm.CitaSeleccionada = vm.CitasSemana.Single();
        // Conversion creates a pending work order with the appointment's description. It records
        // the planned operator in NotasInternas and marks the appointment Completada.
        await vm.ConvertirEnOTCommand.ExecuteAsync(null);
        Assert.StartsWith("OT #", vm.Mensaje);

        using (var db = p.Db())
        {
            var ot = db.OrdenesTrabajo.Single();
            Assert.Equal(("Embrague", EstadoOT.Pendiente), (ot.Descripcion, ot.Estado));
            Assert.Contains("Operario previsto en la cita: Ana", ot.NotasInternas);
            Assert.Equal(EstadoCita.Completada, db.Citas.Single().Estado);
        }
        // The appointment is now Completada, so a second conversion only sets the message; the
        // earlier check found a single work order.
        await vm.ConvertirEnOTCommand.ExecuteAsync(null);
        Assert.Equal("Esta cita ya está completada (probablemente ya tiene su OT creada).", vm.Mensaje);
    }

    [Fact]
    public async Task Eliminar_una_cita_la_quita_de_la_semana()
    {
        using var p = new ProgramaDePrueba();
        var (_, _, ana, luis) = Sembrar(p);
        var vm = p.Crear<AgendaViewModel>();
        await ProgramaDePrueba.Cola();
        await NuevaCita(vm, vm.SemanaActual, "09:00", ana.Id, "Aceite");
        await NuevaCita(vm, vm.SemanaActual, "09:00", luis.Id, "Luces");

        // EliminarCitaCommand pide confirmación con MessageBox (WPF): se sigue desde el repositorio que llama.
        vm.CitaSeleccionada = vm.CitasSemana.Single(c => c.Descripcion == "Luces");
        // CitaIdEdicion holds the Id of the selected appointment. The view model is not told about
        // the deletion, so CargarSemanaCommand is run to reload the week.
        await p.Crear<CitaRepository>().EliminarAsync(vm.CitaIdEdicion);
        await vm.CargarSemanaCommand.ExecuteAsync(null);

        Assert.Equal("Aceite", Assert.Single(vm.CitasSemana).Descripcion);
    }

    [Fact]
    public async Task Parque_de_sustitucion_alta_edicion_y_matricula_repetida()
    {
        using var p = new ProgramaDePrueba();
        var vm = p.Crear<VehiculosSustitutoViewModel>();
        await ProgramaDePrueba.Cola();

        // The plates are typed with a space, a hyphen and lower case; the assertion after the loop
        // shows them stored upper case without separators.
        foreach (var (matricula, marca) in new[] { ("1111 bbb", "Fiat"), ("2222-CCC", "Opel") })
        {
            // Clearing the form on each pass makes every save a creation.
            vm.NuevoVehiculoCommand.Execute(null);
            (vm.MatriculaForm, vm.MarcaForm, vm.ModeloForm, vm.KmForm) = (matricula, marca, "Base", 1000);
            await vm.GuardarVehiculoCommand.ExecuteAsync(null);
            Assert.Equal("Vehículo creado.", vm.Mensaje);
        }
        Assert.Equal(["1111BBB", "2222CCC"], vm.Vehiculos.Select(v => v.Matricula));
        // Neither car is on loan, so both count as available.
        Assert.Equal(2, vm.VehiculosDisponibles.Count);

        // Selecting a car loads it into the form, so the next save updates it.
        vm.VehiculoSeleccionado = vm.Vehiculos[1];
        vm.ModeloForm = "Corsa";
        await vm.GuardarVehiculoCommand.ExecuteAsync(null);
        Assert.Equal("Vehículo actualizado.", vm.Mensaje);
        Assert.Equal("Corsa", vm.Vehiculos[1].Modelo);

        // "2222 ccc" normalises to the existing 2222CCC, so the save is refused and the list keeps
        // two cars.
        vm.NuevoVehiculoCommand.Execute(null);
        vm.MatriculaForm = "2222 ccc";
        await vm.GuardarVehiculoCommand.ExecuteAsync(null);
        Assert.Equal("Ya hay un vehículo de sustitución con la matrícula 2222CCC.", vm.Mensaje);
        Assert.Equal(2, vm.Vehiculos.Count);
    }

    /// <summary>
    /// Seeds Marta with a vehicle that has one work order, Pedro with nothing, and two replacement
    /// cars at 1000 and 5000 km. The view model is created only after saving, and callers still
    /// await Cola before using it.
    /// </summary>
    private static VehiculosSustitutoViewModel ConParque(ProgramaDePrueba p)
    {
        using (var db = p.Db())
        {
            db.AddRange(new Cliente { Nombre = "Marta Gil", Vehiculos = { new Vehiculo { Matricula = "1234BCD", OrdenesTrabajo = { new OrdenTrabajo { Descripcion = "Embrague" } } } } },
                new Cliente { Nombre = "Pedro Ruiz" },
                new VehiculoSustituto { Matricula = "1111BBB", Marca = "Fiat", Km = 1000 },
                new VehiculoSustituto { Matricula = "2222CCC", Marca = "Opel", Km = 5000 });
            db.SaveChanges();
        }
        return p.Crear<VehiculosSustitutoViewModel>();
    }

    /// <summary>RegistrarPrestamoCommand lleva un MessageBox (seguro caducado) que no carga fuera de Windows:
    /// se sigue desde el repositorio al que llama, con el préstamo que arma con el formulario. Como el comando,
    /// va por la cola: tras la carga de las OT del cliente elegido, que usa el mismo contexto.</summary>
    private static async Task<ResultadoPrestamo> Prestar(ProgramaDePrueba p, VehiculosSustitutoViewModel vm)
    {
        await ProgramaDePrueba.Cola();
        // VehiculoPrestar and ClientePrestar must already be set, or the null-forgiving accesses
        // throw. The work order is optional.
        return await p.Crear<VehiculoSustitutoRepository>().PrestarAsync(new PrestamoVehiculo
        {
            VehiculoSustitutoId = vm.VehiculoPrestar!.Id, ClienteId = vm.ClientePrestar!.Id, FechaSalida = vm.FechaSalidaForm,
            FechaRetornoPrevista = vm.FechaRetornoPrevistaForm, KmSalida = vm.KmSalidaForm, PrestadoPor = p.Usuario.NombreUsuario,
            EstadoSalida = vm.EstadoSalidaForm, OrdenTrabajoId = vm.OrdenPrestamoForm?.Id
        });
    }

    [Fact]
    public async Task Prestar_y_devolver_un_coche_de_sustitucion()
    {
        using var p = new ProgramaDePrueba();
        var vm = ConParque(p);
        await ProgramaDePrueba.Cola();

        vm.VehiculoPrestar = vm.VehiculosDisponibles.Single(v => v.Matricula == "1111BBB");
        vm.ClientePrestar = vm.Clientes.Single(c => c.Nombre == "Marta Gil");
        // Choosing a client starts loading that client's work orders. Waiting here lets
        // OrdenesDelCliente hold "Embrague" before it is read.
        await ProgramaDePrueba.Cola();
        vm.OrdenPrestamoForm = Assert.Single(vm.OrdenesDelCliente);
        (vm.KmSalidaForm, vm.EstadoSalidaForm) = (1000, "Sin golpes");
        Assert.Equal(ResultadoPrestamo.Registrado, await Prestar(p, vm));
        // ActualizarCommand reloads the lists, so the lent car drops out of the available ones.
        await vm.ActualizarCommand.ExecuteAsync(null);
        Assert.Equal("2222CCC", Assert.Single(vm.VehiculosDisponibles).Matricula);
        var prestamo = Assert.Single(vm.PrestamosActivos);
        Assert.Equal(("Marta Gil", "1111BBB", "Embrague"), (prestamo.Cliente!.Nombre, prestamo.VehiculoSustituto!.Matricula, prestamo.OrdenTrabajo!.Descripcion));

        vm.PrestamoDevolver = prestamo;
        // Picking a loan pre-fills the return km with the exit km, here 1000.
        Assert.Equal(1000, vm.KmRetornoForm);
        vm.KmRetornoForm = 1180;
        // Returning at 1180 km closes the loan, records the current user as DevueltoPor, sets the
        // car's Km to 1180 and makes it available again.
        await vm.DevolverCommand.ExecuteAsync(null);
        Assert.Equal("Devolución registrada.", vm.Mensaje);
        Assert.Empty(vm.PrestamosActivos);
        Assert.Equal((1180, "usuario"), (Assert.Single(vm.PrestamosCerrados).KmRetorno, vm.PrestamosCerrados[0].DevueltoPor));
        Assert.Equal(2, vm.VehiculosDisponibles.Count);
        Assert.Equal(1180, vm.Vehiculos.Single(v => v.Matricula == "1111BBB").Km);

        // EliminarVehiculoCommand confirma con MessageBox: desde el repositorio. Con préstamos la base lo impide.
        var repo = p.Crear<VehiculoSustitutoRepository>();
        await Assert.ThrowsAsync<Microsoft.EntityFrameworkCore.DbUpdateException>(() => repo.EliminarAsync(vm.Vehiculos[0].Id));
        // The second car was never lent, so it can be deleted. The first car and its closed loan
        // stay.
        await repo.EliminarAsync(vm.Vehiculos[1].Id);
        await vm.ActualizarCommand.ExecuteAsync(null);
        Assert.Equal("1111BBB", Assert.Single(vm.Vehiculos).Matricula);
        Assert.Single(vm.PrestamosCerrados);
    }

    [Fact]
    public async Task Prestar_un_coche_ya_prestado_o_devolverlo_con_menos_km_se_avisa()
    {
        using var p = new ProgramaDePrueba();
        var vm = ConParque(p);
        await ProgramaDePrueba.Cola();
        vm.VehiculoPrestar = vm.VehiculosDisponibles.Single(v => v.Matricula == "2222CCC");
        vm.ClientePrestar = vm.Clientes.Single(c => c.Nombre == "Marta Gil");
        // Prestar waits on the queue itself, so no separate wait is needed before the first loan.
        Assert.Equal(ResultadoPrestamo.Registrado, await Prestar(p, vm));

        vm.ClientePrestar = vm.Clientes.Single(c => c.Nombre == "Pedro Ruiz");   // el mismo coche, aún en la lista sin refrescar
        // The repository checks the database, not the stale list, and returns YaEstaPrestado
        // without saving a second loan. Only Marta's loan is active afterwards.
        Assert.Equal(ResultadoPrestamo.YaEstaPrestado, await Prestar(p, vm));
        await vm.ActualizarCommand.ExecuteAsync(null);
        Assert.Equal("Marta Gil", Assert.Single(vm.PrestamosActivos).Cliente!.Nombre);

        vm.PrestamoDevolver = vm.PrestamosActivos.Single();
        vm.KmRetornoForm = 4900;
        // 4900 is below the exit km of 5000, so the return is rejected and the loan stays active.
        await vm.DevolverCommand.ExecuteAsync(null);
        Assert.Equal("Los kilómetros de vuelta (4900) no pueden ser menores que los de salida (5000). Revísalos en el cuadro del coche.", vm.Mensaje);
        Assert.Single(vm.PrestamosActivos);
    }
}
