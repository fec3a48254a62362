/*
 * Checks the home dashboard and the quick entry screen through DashboardViewModel and
 * EntradaRapidaViewModel from ProgramaDePrueba. The dashboard test seeds one client's orders,
 * invoices, time records, maintenance, quotes, an online appointment and stock. It then waits for
 * Cargando and checks the counters, lists, navigation delegates and reload. The quick entry tests
 * capture created OT ids through EntradaCreada. They check that a known plate reuses the vehicle
 * and its owner, and that a missing name or an already registered plate creates nothing.
 */
using Microsoft.EntityFrameworkCore;
using Taller.App.ViewModels;
using Taller.Domain;

namespace Taller.Tests.Clientes;

/// <summary>Panel de inicio (J15) y entrada rápida (J16).</summary>
public class PanelYEntradaRapidaTests
{
    [Fact]
    public async Task J15_panel_cuenta_ordenes_avisa_de_vencimientos_y_guia_los_primeros_pasos()
    {
        using var p = new ProgramaDePrueba();
        // Dates are relative to today, so the overdue and upcoming windows hold on any run day.
        var hoy = DateTime.Today;
        using (var db = p.Db())
        {
            var ana = new Cliente { Nombre = "Ana" };
            // 1111BBB has its ITV three days overdue and 99500 km, 500 short of the 100000 km
            // revision set below.
            var itvPasada = new Vehiculo { Matricula = "1111BBB", Cliente = ana, FechaITV = hoy.AddDays(-3), Km = 99500 };
            // 2222CCC has its ITV in 10 days and its revision in 5, so both count as upcoming.
            var itvProxima = new Vehiculo { Matricula = "2222CCC", Cliente = ana, FechaITV = hoy.AddDays(10), FechaProximaRevision = hoy.AddDays(5) };
            // A (pending, due today) and B (pending) make 2 pending, C is in progress and due in 3
            // days, and D is finished. A and C are the two upcoming deliveries, and only A is due
            // today.
            db.OrdenesTrabajo.AddRange(
                new OrdenTrabajo { Vehiculo = itvPasada, Descripcion = "A", Estado = EstadoOT.Pendiente, FechaEntregaEstimada = hoy.AddHours(18) },
                new OrdenTrabajo { Vehiculo = itvPasada, Descripcion = "B", Estado = EstadoOT.Pendiente },
                new OrdenTrabajo { Vehiculo = itvProxima, Descripcion = "C", Estado = EstadoOT.EnCurso, FechaEntregaEstimada = hoy.AddDays(3) },
                new OrdenTrabajo
                {
                    Vehiculo = itvProxima, Descripcion = "D", Estado = EstadoOT.Finalizado,
                    Lineas =
                    {
                        new LineaOT { Tipo = TipoLineaOT.ManoDeObra, Descripcion = "Mano de obra", Subtotal = 100m },
                        new LineaOT { Tipo = TipoLineaOT.Material, Descripcion = "Pastillas", Cantidad = 2, PrecioCosteMomento = 10m, Subtotal = 40m },
                    },
                });
            // Luis spent 2 hours on D at a cost of 20 and a sale price of 50 per hour: 40 labour
            // cost and 100 labour income.
            db.RegistrosTiempo.Add(new RegistroTiempo
            {
                OrdenTrabajo = db.OrdenesTrabajo.Local.Single(o => o.Descripcion == "D"), HorasCalculadas = 2m,
                Operario = new Operario { Nombre = "Luis", CostoHora = 20m, PrecioHoraVenta = 50m },
            });
            // F-1 and F-2 are unpaid: 121 + (242 − 42) = 321 pending, and only F-1 is past due.
            db.Facturas.AddRange(
                new Factura { Numero = "F-1", Cliente = ana, Total = 121m, Subtotal = 100m, Estado = EstadoFactura.Emitida, FechaVencimiento = hoy.AddDays(-1) },
                new Factura { Numero = "F-2", Cliente = ana, Total = 242m, Subtotal = 200m, Estado = EstadoFactura.Emitida, ImportePagado = 42m, FechaVencimiento = hoy.AddDays(20) },
                new Factura { Numero = "F-3", Cliente = ana, Total = 60.5m, Subtotal = 50m, Estado = EstadoFactura.Pagada });
            // Facturada y luego entregada: no cuenta como «sin facturar».
            db.FacturasOrdenesTrabajo.Add(new FacturaOrdenTrabajo { Factura = db.Facturas.Local.Single(f => f.Numero == "F-3"),
                OrdenTrabajo = new OrdenTrabajo { Vehiculo = itvPasada, Descripcion = "E", Estado = EstadoOT.Entregado, FechaCreacion = hoy.AddMonths(-2) } });
            // A next revision at 100000 km with the vehicle at 99500 puts 1111BBB in
            // VehiculosRevisionPorKm.
            db.RegistrosMantenimiento.Add(new RegistroMantenimiento { Vehiculo = itvPasada, ProximaRevisionKm = 100000 });
            db.Presupuestos.AddRange(
                new Presupuesto { Numero = "P-1", Cliente = ana, Estado = EstadoPresupuesto.Aceptado },
                new Presupuesto { Numero = "P-2", Cliente = ana, Estado = EstadoPresupuesto.Borrador });
            // An online request still pending counts in SolicitudesCitaPendientes.
            db.Citas.Add(new Cita { Descripcion = "Revisión", FechaHoraInicio = hoy.AddDays(2), EsSolicitudOnline = true });
            // Only FIL-1 is below its minimum of 5.
            db.Articulos.AddRange(
                new Articulo { Referencia = "FIL-1", Descripcion = "Filtro", StockActual = 1, StockMinimo = 5 },
                new Articulo { Referencia = "ACE-1", Descripcion = "Aceite", StockActual = 20, StockMinimo = 5 });
            db.SaveChanges();
        }

        var vm = p.Crear<DashboardViewModel>();
        await vm.Cargando;

        Assert.Null(vm.ErrorAlCargar);
        Assert.Equal((2, 1, 1), (vm.OtsPendientes, vm.OtsEnCurso, vm.OtsFinalizadasSinFacturar));
        Assert.Equal((2, 1), (vm.EntregasProximas.Count, vm.EntregasHoy));
        Assert.Equal((2, 321m), (vm.FacturasSinCobrar, vm.ImportePendienteCobro));
        Assert.Equal(["F-1"], vm.FacturasVencidas.Select(f => f.Numero));
        // The subtotals 100 + 200 + 50 add up to 350.
        Assert.Equal(350m, vm.FacturacionMesActual);
        Assert.Equal(["1111BBB"], vm.VehiculosITVCaducada.Select(v => v.Matricula));
        Assert.Equal(["2222CCC"], vm.VehiculosITVProxima.Select(v => v.Matricula));
        Assert.Equal(["2222CCC"], vm.VehiculosRevisionProxima.Select(v => v.Matricula));
        Assert.Equal(["1111BBB"], vm.VehiculosRevisionPorKm.Select(v => v.Matricula));
        Assert.Equal(["P-1"], vm.PresupuestosAceptados.Select(f => f.Numero));
        Assert.Equal(1, vm.SolicitudesCitaPendientes);
        Assert.Equal(["FIL-1"], vm.ArticulosBajoStock.Select(a => a.Referencia));
        var margen = Assert.Single(vm.MargenPorTipo);
        // D's lines give 100 + 40 = 140 income; costs are 2 × 10 material plus Luis's 40, which
        // makes 60.
        Assert.Equal((1, 140m, 60m), (margen.NumOTs, margen.Ingresos, margen.Costes));
        var luis = Assert.Single(vm.RankingOperarios);
        // 250 is labour income over labour cost: 100 / 40 = 2.5, shown as a percentage.
        Assert.Equal(("Luis", 1, 100m, 40m, 250m), (luis.Nombre, luis.OTsCompletadas, luis.IngresoManoObra, luis.CostoLaboral, luis.EficienciaPct));
        Assert.True(vm.ConfiguracionIncompleta);

        // Primeros pasos: hay clientes, artículos y facturas, falta configurar el taller.
        Assert.Equal("3 de 4 completados", vm.ProgresoPrimerosPasos);
        Assert.True(vm.MostrarPrimerosPasos);
        // The one pending step is the workshop setup, which IrAPasoCommand opens under the key
        // "Configuracion".
        var pendiente = Assert.Single(vm.PrimerosPasos, s => s.Pendiente);

        var claves = new List<string>();
        // Navigation delegates are captured, so each command's target is checked without a window.
        vm.NavegarAClave = claves.Add;
        string? filtro = null;
        vm.NavegarAOT = f => filtro = f;
        var facturas = false;
        vm.NavegarAFacturas = () => facturas = true;
        vm.VerFacturasCommand.Execute(null);
        vm.IrAPasoCommand.Execute(pendiente);
        vm.AbrirCopiasCommand.Execute(null);
        vm.VerPresupuestosAceptadosCommand.Execute(null);
        vm.VerSolicitudesDeCitaCommand.Execute(null);
        vm.VerOTsCommand.Execute("EnCurso");
        // The keys appear in command order: pending step, copies, accepted quotes, appointment
        // requests.
        Assert.Equal(["Configuracion", "Copias", "PresupuestosFacturas", "Agenda"], claves);
        Assert.Equal(("EnCurso", true), (filtro, facturas));

        // Refrescar recoge lo nuevo.
        using (var db = p.Db())
        {
            // An in-progress order added after the load must show up only after RefrescarCommand.
            db.OrdenesTrabajo.Add(new OrdenTrabajo { VehiculoId = db.Vehiculos.First().Id, Descripcion = "E", Estado = EstadoOT.EnCurso });
            db.SaveChanges();
        }
        await vm.RefrescarCommand.ExecuteAsync(null);
        Assert.Equal(2, vm.OtsEnCurso);
    }

    [Fact]
    public async Task J16_entrada_rapida_da_de_alta_cliente_vehiculo_y_orden_y_reconoce_la_matricula_despues()
    {
        using var p = new ProgramaDePrueba();
        await using var dgt = await ClientesTests.DgtDePruebaAsync(p);
        var vm = p.Crear<EntradaRapidaViewModel>();
        var creadas = new List<int>();
        vm.EntradaCreada = creadas.Add;

        // The plate is typed with a space and in lower case. The search normalizes it to 5678FGH
        // and fills the year 2018 from the local host.
        vm.Matricula = "5678 fgh";
        await vm.BuscarMatriculaCommand.ExecuteAsync(null);
        Assert.Equal("Datos DGT: Renault Clio. Completa cliente y avería.", vm.Mensaje);
        Assert.Equal(("5678FGH", 2018), (vm.Matricula, vm.Anio!.Value));
        vm.Km = 90000;
        vm.ClienteNombre = "Ana Pérez"; vm.ClienteTelefono = "600 111 222";
        vm.Descripcion = "Ruido al frenar";
        await vm.CrearEntradaCommand.ExecuteAsync(null);
        // Mensaje is the failure message, so a refused creation shows its reason.
        Assert.True(creadas.Count == 1, vm.Mensaje);

        // Otra entrada con la misma matrícula reutiliza vehículo y titular.
        var otra = p.Crear<EntradaRapidaViewModel>();
        otra.EntradaCreada = creadas.Add;
        otra.Matricula = "5678FGH";
        await otra.BuscarMatriculaCommand.ExecuteAsync(null);
        Assert.True(otra.VehiculoExistente);
        Assert.Equal(("Renault", "Ana Pérez"), (otra.Marca, otra.ClienteNombre));
        otra.Descripcion = "Cambio de aceite";
        await otra.CrearEntradaCommand.ExecuteAsync(null);
        Assert.Equal(2, creadas.Count);

        using var db = p.Db();
        var ots = db.OrdenesTrabajo.Include(o => o.Vehiculo!).ThenInclude(v => v.Cliente).OrderBy(o => o.Id).ToList();
        // The ids passed to EntradaCreada are those of the two orders, in creation order.
        Assert.Equal(creadas, ots.Select(o => o.Id));
        Assert.All(ots, o => Assert.Equal(("5678FGH", "Clio", "Ana Pérez", EstadoOT.Pendiente), (o.Vehiculo!.Matricula, o.Vehiculo.Modelo, o.Vehiculo.Cliente!.Nombre, o.Estado)));
        Assert.Equal(("Ruido al frenar", 90000), (ots[0].Descripcion, ots[0].KmEntrada!.Value));
        // There is one client, so the second entry reused Ana.
        Assert.Equal(1, db.Clientes.Count());
    }

    [Fact]
    public async Task J16_entrada_rapida_sin_cliente_o_con_matricula_ya_registrada_no_crea_nada()
    {
        using var p = new ProgramaDePrueba();
        using (var db = p.Db())
        {
            db.Vehiculos.Add(new Vehiculo { Matricula = "1234BCD", Cliente = new Cliente { Nombre = "Ana" } });
            db.SaveChanges();
        }
        var vm = p.Crear<EntradaRapidaViewModel>();
        // Any call to EntradaCreada fails the test.
        vm.EntradaCreada = _ => Assert.Fail("no debía crearse la entrada");
        vm.Matricula = "5678CDF";
        await vm.BuscarMatriculaCommand.ExecuteAsync(null);
        // This test sets no DGT URL, so only the local lookup runs.
        Assert.Equal("Matrícula nueva. Rellena marca/modelo, cliente y avería.", vm.Mensaje); // sin consulta DGT configurada
        vm.Descripcion = "Revisión";
        await vm.CrearEntradaCommand.ExecuteAsync(null);
        Assert.Equal("Falta el nombre del cliente.", vm.Mensaje);

        // Sin pulsar Buscar, una matrícula que ya existe no se duplica.
        vm.Matricula = "1234-BCD";
        vm.ClienteNombre = "Luis";
        // Creating without searching still checks the plate, normalized from 1234-BCD to 1234BCD,
        // and refuses it.
        await vm.CrearEntradaCommand.ExecuteAsync(null);
        Assert.Equal("Ya existe un vehículo con la matrícula 1234BCD. Búscala arriba.", vm.Mensaje);

        // Tras buscar una matrícula registrada, otra nueva no se queda con el titular de la anterior.
        vm.Matricula = "1234BCD";
        // Searching 1234BCD fills in Ana as owner. Searching 9999XYZ next must clear her, so
        // creation fails on the missing name.
        await vm.BuscarMatriculaCommand.ExecuteAsync(null);
        vm.Matricula = "9999XYZ";
        await vm.BuscarMatriculaCommand.ExecuteAsync(null);
        await vm.CrearEntradaCommand.ExecuteAsync(null);
        Assert.Equal("Falta el nombre del cliente.", vm.Mensaje);

        using var db2 = p.Db();
        // No order was created, and the seeded Ana is still the only client.
        Assert.Empty(db2.OrdenesTrabajo);
        Assert.Equal(1, db2.Clientes.Count());
    }
}
