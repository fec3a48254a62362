/*
 * Tests for the time-tracking screens (time records, weekly planning, absences) and the daily cash
 * close, run against the view models and repositories that ProgramaDePrueba creates. Operarios and
 * NuevaOT seed operators with hourly cost and sale prices, and a work order with its client and
 * vehicle. Each test then creates the view model and awaits its Cargando task or
 * ProgramaDePrueba.Cola before reading it. Computed totals are compared with figures worked out by
 * hand. The role and operator of p.Usuario are changed in place to exercise the permission paths.
 */
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.Agenda;

/// <summary>Control de tiempos (J79–J81, pestañas de ControlTiemposView) y cierre de caja (J82).</summary>
public class TiemposYCajaTests
{
    /// <summary>
    /// Hourly cost is 20 for Ana and 18 for Luis, and both sell at 45. Only the cost enters
    /// CosteHoras in the first test.
    /// </summary>
    private static (Operario Ana, Operario Luis) Operarios(ProgramaDePrueba p)
    {
        using var db = p.Db();
        var ana = new Operario { Nombre = "Ana", CostoHora = 20m, PrecioHoraVenta = 45m };
        var luis = new Operario { Nombre = "Luis", CostoHora = 18m, PrecioHoraVenta = 45m };
        db.AddRange(ana, luis);
        db.SaveChanges();
        return (ana, luis);
    }

    [Fact]
    public async Task Horas_de_una_OT_se_registran_y_borran_con_estimado_frente_a_real()
    {
        using var p = new ProgramaDePrueba();
        var (ana, luis) = Operarios(p);
        using (var db = p.Db())
        {
            // Estimated hours per operator (Ana 3, Luis 2), which Comparativa sets against the
            // hours actually recorded.
            var ot = NuevaOT(db);
            db.OrdenesTrabajoOperarios.AddRange(
                new OrdenTrabajoOperario { OrdenTrabajoId = ot, OperarioId = ana.Id, HorasEstimadas = 3m },
                new OrdenTrabajoOperario { OrdenTrabajoId = ot, OperarioId = luis.Id, HorasEstimadas = 2m });
            db.SaveChanges();
        }
        var vm = p.Crear<RegistroTiemposViewModel>();
        // Cargando is the initial load. The order is chosen only after it finishes, and Cola then
        // lets that order's records and comparison load.
        await vm.Cargando;
        vm.OrdenSeleccionada = vm.OrdenesDisponibles.Single();
        await ProgramaDePrueba.Cola();

        vm.OperarioFormulario = vm.OperariosDisponibles.Single(o => o.Nombre == "Ana");
        (vm.HoraInicioFormulario, vm.HoraFinFormulario) = ("08:00", "10.30");
        // The end time is written with a dot, "10.30". It is still read as 10:30 and gives 2.5
        // hours, as the comparison below shows.
        await vm.RegistrarTiempoCommand.ExecuteAsync(null);
        Assert.Equal("Registro de tiempo guardado correctamente.", vm.Mensaje);
        vm.OperarioFormulario = vm.OperariosDisponibles.Single(o => o.Nombre == "Luis");
        // Luis's record uses manual hours instead of a start and end time.
        vm.HorasManualFormulario = 1.5m;
        await vm.RegistrarTiempoCommand.ExecuteAsync(null);

        Assert.Equal(2, vm.Registros.Count);
        Assert.Equal([("Ana", 3m, 2.5m), ("Luis", 2m, 1.5m)],
            vm.Comparativa.OrderBy(c => c.NombreOperario).Select(c => (c.NombreOperario, c.HorasEstimadas, c.HorasReales)));
        // 2.5 h × 20 + 1.5 h × 18 = 50 + 27 = 77.
        Assert.Equal(2.5m * 20m + 1.5m * 18m, vm.CosteHoras);
        // With no invoice yet, TotalFacturado is 0, so the margin is −77.
        Assert.Equal(-vm.CosteHoras, vm.Margen);

        // The record to delete is passed as the command parameter. Luis's row stays in the
        // comparison with 0 real hours.
        await vm.EliminarRegistroCommand.ExecuteAsync(vm.Registros.Single(r => r.OperarioId == luis.Id));
        Assert.Equal(ana.Id, Assert.Single(vm.Registros).OperarioId);
        Assert.Equal(0m, vm.Comparativa.Single(c => c.NombreOperario == "Luis").HorasReales);

        var orden = vm.OrdenSeleccionada!;
        using (var db = p.Db())
        {
            // A 200 invoice linked to the same work order.
            db.Facturas.Add(new Factura { Numero = "F-1", Total = 200m, OrdenesTrabajo = { new FacturaOrdenTrabajo { OrdenTrabajoId = orden.Id } } });
            db.SaveChanges();
        }
        // Setting the selection to null first makes the reselection a real change, so the order's
        // figures are loaded again.
        vm.OrdenSeleccionada = null;
        vm.OrdenSeleccionada = orden;
        await ProgramaDePrueba.Cola();
        // Only Ana's 2.5 h × 20 = 50 remains, so the margin is 200 − 50 = 150.
        Assert.Equal((200m, 150m), (vm.TotalFacturado, vm.Margen));
        // Once the order is invoiced, deletion raises InvalidOperationException from the command
        // instead of setting a message.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => vm.EliminarRegistroCommand.ExecuteAsync(vm.Registros.Single()));
        Assert.StartsWith("Esta OT ya está facturada", ex.Message);

        // Un mecánico (su operario, fijo en la pantalla) ficha dos veces seguidas en otra OT.
        (p.Usuario.Rol, p.Usuario.OperarioId) = (RolUsuario.Mecanico, ana.Id);
        using (var db = p.Db()) NuevaOT(db);
        var suya = p.Crear<RegistroTiemposViewModel>();
        await suya.Cargando;
        // The newly created order, not the invoiced one.
        suya.OrdenSeleccionada = suya.OrdenesDisponibles.Single(o => o.Id != orden.Id);
        await ProgramaDePrueba.Cola();
        for (int i = 0; i < 2; i++) { suya.HorasManualFormulario = 1m; await suya.RegistrarTiempoCommand.ExecuteAsync(null); }
        // The second consecutive entry for the same order is also accepted.
        Assert.Equal("Registro de tiempo guardado correctamente.", suya.Mensaje);
    }

    [Fact]
    public async Task Planning_semanal_por_operario_con_ausencias_y_cambio_de_semana()
    {
        using var p = new ProgramaDePrueba();
        var (ana, luis) = Operarios(p);
        // Goes back to Monday: Sunday (0) gives (0+6)%7 = 6 days back, Wednesday (3) gives 9%7 =
        // 2.
        var lunes = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
        using (var db = p.Db())
        {
            var ot = NuevaOT(db);
            // Ana logs 4 + 3.5 on Monday and Luis 6 on Tuesday. Luis is on approved holiday
            // Wednesday and Thursday, and both ends of that range are shown as holiday.
            db.RegistrosTiempo.AddRange(
                new RegistroTiempo { OrdenTrabajoId = ot, OperarioId = ana.Id, Fecha = lunes, HorasCalculadas = 4m },
                new RegistroTiempo { OrdenTrabajoId = ot, OperarioId = ana.Id, Fecha = lunes, HorasCalculadas = 3.5m },
                new RegistroTiempo { OrdenTrabajoId = ot, OperarioId = luis.Id, Fecha = lunes.AddDays(1), HorasCalculadas = 6m });
            db.Ausencias.Add(new Ausencia { OperarioId = luis.Id, FechaInicio = lunes.AddDays(2), FechaFin = lunes.AddDays(3), Tipo = TipoAusencia.Vacaciones, Aprobada = true });
            db.SaveChanges();
        }
        var vm = p.Crear<PlanningSemanalViewModel>();
        await ProgramaDePrueba.Cola();

        // One row per operator, ordered by name.
        Assert.Equal(["Ana", "Luis"], vm.Filas.Select(f => f.NombreConEstado));
        // Ana's two Monday records are summed to 7.5. Days without hours show "—".
        Assert.Equal(["7.5", "—", "—"], vm.Filas[0].Dias[..3].Select(d => d.Texto));
        // Whole hours show without decimals ("6"), and absence days show the absence type.
        Assert.Equal(["—", "6", "Vacaciones", "Vacaciones"], vm.Filas[1].Dias[..4].Select(d => d.Texto));
        // 7.5 + 6 = 13.5.
        Assert.Equal(13.5m, vm.TotalSemana);
        // The Wednesday total is 0 because absence days add no hours.
        Assert.Equal([7.5m, 6m, 0m], vm.TotalesPorDia.Take(3));

        // The previous week has no records, so its total is 0.
        await vm.SemanaAnteriorCommand.ExecuteAsync(null);
        Assert.Equal(lunes.AddDays(-7), vm.InicioSemana);
        Assert.Equal(0m, vm.TotalSemana);
        await vm.SemanaSiguienteCommand.ExecuteAsync(null);
        await vm.SemanaSiguienteCommand.ExecuteAsync(null);
        // Two steps forward from the previous week lands on the week after the current one, where
        // AvisoSemana is set.
        Assert.NotNull(vm.AvisoSemana);
        await vm.IrAHoyCommand.ExecuteAsync(null);
        Assert.Equal(13.5m, vm.TotalSemana);
    }

    /// <summary>
    /// Saves the client first so the vehicle has an Id, then the order, and returns the order's Id.
    /// Each call adds another client with the same name and plate.
    /// </summary>
    private static int NuevaOT(Taller.Data.TallerDbContext db)
    {
        var cliente = new Cliente { Nombre = "Marta Gil", Vehiculos = { new Vehiculo { Matricula = "1234BCD" } } };
        db.Clientes.Add(cliente);
        db.SaveChanges();
        var ot = new OrdenTrabajo { VehiculoId = cliente.Vehiculos[0].Id, Descripcion = "Embrague" };
        db.OrdenesTrabajo.Add(ot);
        db.SaveChanges();
        return ot.Id;
    }

    /// <summary>
    /// Seeds the operators, waits for the operator list, selects Ana and waits again so her
    /// absences are loaded.
    /// </summary>
    private static async Task<AusenciasViewModel> AusenciasDeAna(ProgramaDePrueba p)
    {
        Operarios(p);
        var vm = p.Crear<AusenciasViewModel>();
        await ProgramaDePrueba.Cola();
        vm.OperarioSeleccionado = vm.Operarios.Single(o => o.Nombre == "Ana");
        await ProgramaDePrueba.Cola();
        return vm;
    }

    /// <summary>
    /// Only these four form fields are set; the others keep whatever they held before.
    /// </summary>
    private static async Task Guardar(AusenciasViewModel vm, DateTime desde, DateTime hasta, TipoAusencia tipo, bool aprobada)
    {
        (vm.FechaInicioFormulario, vm.FechaFinFormulario, vm.TipoFormulario, vm.AprobadaFormulario) = (desde, hasta, tipo, aprobada);
        await vm.GuardarAusenciaCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Ausencias_de_un_operario_alta_aprobada_edicion_y_baja()
    {
        using var p = new ProgramaDePrueba();
        var vm = await AusenciasDeAna(p);
        var hoy = DateTime.Today;

        // The approval is saved with the current user "usuario" as AprobadaPor.
        await Guardar(vm, hoy.AddDays(10), hoy.AddDays(14), TipoAusencia.Vacaciones, true);
        Assert.Equal("Ausencia registrada correctamente.", vm.Mensaje);
        // NuevaAusenciaCommand clears the form, so the next save creates a second absence.
        vm.NuevaAusenciaCommand.Execute(null);
        await Guardar(vm, hoy.AddDays(20), hoy.AddDays(20), TipoAusencia.Permiso, false);
        Assert.Equal(2, vm.Ausencias.Count);
        Assert.Equal("usuario", vm.Ausencias.Single(a => a.Tipo == TipoAusencia.Vacaciones).AprobadaPor);

        // Selecting an absence loads it into the form, so the changed fields are saved over it.
        vm.AusenciaSeleccionada = vm.Ausencias.Single(a => a.Tipo == TipoAusencia.Permiso);
        vm.ObservacionesFormulario = "Médico";
        vm.FechaFinFormulario = hoy.AddDays(21);
        vm.AprobadaFormulario = true; // aprobarla al editar también anota quién la aprueba
        await vm.GuardarAusenciaCommand.ExecuteAsync(null);
        Assert.Equal("Ausencia actualizada correctamente.", vm.Mensaje);
        var permiso = vm.Ausencias.Single(a => a.Tipo == TipoAusencia.Permiso);
        Assert.Equal(("Médico", "usuario"), (permiso.Observaciones, permiso.AprobadaPor));

        vm.AusenciaSeleccionada = vm.Ausencias.Single(a => a.Tipo == TipoAusencia.Vacaciones);
        // Deleting the holiday leaves only the permission, with its new end date (day 21).
        await vm.EliminarAusenciaCommand.ExecuteAsync(null);
        Assert.Equal("Ausencia eliminada.", vm.Mensaje);
        Assert.Equal(hoy.AddDays(21), Assert.Single(vm.Ausencias).FechaFin);
    }

    [Fact]
    public async Task Una_ausencia_que_pisa_otra_del_mismo_operario_no_se_guarda()
    {
        using var p = new ProgramaDePrueba();
        var vm = await AusenciasDeAna(p);
        var hoy = DateTime.Today;
        await Guardar(vm, hoy.AddDays(10), hoy.AddDays(14), TipoAusencia.Vacaciones, true);

        // The new leave starts on day 14, the last day of the existing holiday. The shared day
        // counts as an overlap, so nothing is saved.
        await Guardar(vm, hoy.AddDays(14), hoy.AddDays(16), TipoAusencia.Baja, false);

        Assert.Equal($"Ese operario ya tiene una ausencia del {hoy.AddDays(10):dd/MM} al {hoy.AddDays(14):dd/MM} (Vacaciones). Corrige las fechas o edita la existente.", vm.Mensaje);
        Assert.Single(vm.Ausencias);
    }

    [Fact]
    public async Task Sin_permiso_de_aprobar_la_ausencia_solo_se_guarda_sin_aprobar()
    {
        // Created with the mechanic role, which cannot approve.
        using var p = new ProgramaDePrueba(RolUsuario.Mecanico);
        var vm = await AusenciasDeAna(p);
        Assert.False(vm.PuedeAprobar);

        // Asking for approval without the permission rejects the whole save; it is not stored as
        // unapproved.
        await Guardar(vm, DateTime.Today.AddDays(3), DateTime.Today.AddDays(4), TipoAusencia.Vacaciones, true);
        Assert.StartsWith("No tienes permiso para APROBAR ausencias", vm.Mensaje);
        Assert.Empty(vm.Ausencias);

        // The same dates without approval are accepted.
        await Guardar(vm, DateTime.Today.AddDays(3), DateTime.Today.AddDays(4), TipoAusencia.Vacaciones, false);
        Assert.False(Assert.Single(vm.Ausencias).Aprobada);
    }

    [Fact]
    public async Task Cierre_de_caja_suma_los_cobros_del_dia_por_medio_de_pago()
    {
        using var p = new ProgramaDePrueba();
        using (var db = p.Db())
        {
            var tarjeta = new Factura { Numero = "F-1", FormaPago = FormaPago.Tarjeta, Total = 90m, Destinatario = "Marta" };
            var contado = new Factura { Numero = "F-2", FormaPago = FormaPago.Contado, Total = 150m, Destinatario = "Pedro" };
            db.Facturas.AddRange(tarjeta, contado);
            db.SaveChanges();
            // Today there are 100 in cash, 30 by transfer, 50 by card and 40 with no payment
            // method, which uses the invoice's card. The 20 from yesterday is outside the day.
            db.CobrosFactura.AddRange(
                new CobroFactura { FacturaId = contado.Id, Fecha = DateTime.Today.AddHours(9), Importe = 100m, FormaPago = FormaPago.Contado },
                new CobroFactura { FacturaId = contado.Id, Fecha = DateTime.Today.AddHours(10), Importe = 30m, FormaPago = FormaPago.Transferencia },
                new CobroFactura { FacturaId = tarjeta.Id, Fecha = DateTime.Today.AddHours(11), Importe = 50m, FormaPago = FormaPago.Tarjeta },
                new CobroFactura { FacturaId = tarjeta.Id, Fecha = DateTime.Today.AddHours(12), Importe = 40m },  // sin medio: el de la factura
                new CobroFactura { FacturaId = contado.Id, Fecha = DateTime.Today.AddDays(-1), Importe = 20m, FormaPago = FormaPago.Contado });
            db.SaveChanges();
        }
        var vm = p.Crear<ControlCajaViewModel>();
        await vm.Cargando;
        // Cash 100, card 50 + 40 = 90, transfer 30, total 220. Yesterday's 20 is left out.
        Assert.Equal((100m, 90m, 30m, 220m), (vm.SistemaEfectivo, vm.SistemaTarjeta, vm.SistemaTransferencia, vm.TotalSistema));

        (vm.EfectivoContado, vm.TarjetasCobradas, vm.TransferenciasCobradas) = (95m, 90m, 30m);
        // Counted 95 + 90 + 30 = 215, and 215 − 220 = −5, all of it in cash.
        Assert.Equal((215m, -5m, -5m, 0m, 0m), (vm.TotalContado, vm.Diferencia, vm.DiferenciaEfectivo, vm.DiferenciaTarjeta, vm.DiferenciaTransferencia));
        // The cash difference alone is enough to fail the per-method check.
        Assert.False(vm.CuadraPorMedio);

        // CerrarCajaCommand lleva un MessageBox (reescribir un día pasado) que no carga fuera de Windows:
        // se sigue desde CajaRepository.GuardarAsync con el cierre que arma con la pantalla.
        CierreCaja Cierre() => new()
        {
            Fecha = vm.FechaSeleccionada.Date, EfectivoContado = vm.EfectivoContado, TransferenciasCobradas = vm.TransferenciasCobradas,
            TarjetasCobradas = vm.TarjetasCobradas, TotalSistema = vm.TotalSistema, Diferencia = vm.Diferencia,
            DiferenciaEfectivo = vm.DiferenciaEfectivo, DiferenciaTarjeta = vm.DiferenciaTarjeta,
            DiferenciaTransferencia = vm.DiferenciaTransferencia, CerradoPor = p.Usuario.NombreUsuario, FechaCierre = DateTime.Now
        };
        var caja = p.Crear<CajaRepository>();
        // First close for the day, with a difference of −5.
        await caja.GuardarAsync(Cierre());
        vm.EfectivoContado = 100m;
        // Saving the same date again overwrites the close. It counts one rewrite, keeps the first
        // difference (−5) in DiferenciaOriginal and stores the new one (0).
        var reescrito = await caja.GuardarAsync(Cierre());
        Assert.Equal((1, -5m, 0m), (reescrito.Reescrituras, reescrito.DiferenciaOriginal, reescrito.Diferencia));

        var otra = p.Crear<ControlCajaViewModel>();
        await otra.Cargando;
        // A new view model for the same day loads the saved close instead of starting empty. The
        // history shows a single row, so the rewrite did not add another.
        Assert.StartsWith("Día ya cerrado por usuario", otra.Mensaje);
        Assert.Equal((100m, 0m), (otra.EfectivoContado, otra.DiferenciaEfectivo));
        Assert.Equal(220m, Assert.Single(otra.Historial).TotalSistema);
    }
}
