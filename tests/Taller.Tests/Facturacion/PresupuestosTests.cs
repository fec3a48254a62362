/*
 * Exercises the budget (presupuesto) screen end to end against a throwaway program instance from
 * ProgramaDePrueba, one per test, disposed at its end. PresupuestoGuardadoAsync is the shared
 * setup: it seeds a client, car and article, then fills and saves a two-line budget through the
 * view model. Each test then edits, converts, templates, duplicates, expires or deletes that
 * budget, or sends it for approval. Steps that open a MessageBox in the app go through the
 * repositories directly. Results are checked by reselecting the budget or reading through a fresh
 * database context.
 */
using System.Net;
using System.Net.Sockets;
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.Facturacion;

public class PresupuestosTests
{
    /// <summary>
    /// Saves a client, a vehicle linked to it and one article priced 50 with stock 5 in a single
    /// SaveChangesAsync. Adding only the vehicle also inserts the client through the navigation
    /// property, and the returned entities carry their generated Ids.
    /// </summary>
    internal static async Task<(Cliente cliente, Vehiculo vehiculo)> ClienteConCocheAsync(ProgramaDePrueba p, string? email = null)
    {
        using var db = p.Db();
        var cliente = new Cliente { Nombre = "Ana Pérez", NifCif = "12345678Z", Email = email };
        var vehiculo = new Vehiculo { Cliente = cliente, Matricula = "1234BCD", Marca = "Seat", Modelo = "León" };
        db.Vehiculos.Add(vehiculo);
        db.Articulos.Add(new Articulo { Referencia = "FIL-01", Descripcion = "Filtro de aceite", PrecioVenta = 50m, StockActual = 5 });
        await db.SaveChangesAsync();
        return (cliente, vehiculo);
    }

    // Presupuesto nuevo para el cliente (desde Clientes) con una línea a mano y otra de artículo.
    private static async Task<PresupuestosViewModel> PresupuestoGuardadoAsync(ProgramaDePrueba p)
    {
        var (cliente, vehiculo) = await ClienteConCocheAsync(p);
        var vm = p.Crear<PresupuestosViewModel>();
        await vm.IniciarNuevoParaAsync(cliente.Id, vehiculo.Id);
        // The first AgregarLinea with no article selected adds a blank line that is filled by
        // hand. The second adds a line from the selected article.
        vm.AgregarLineaCommand.Execute(null);
        vm.Lineas[0].Descripcion = "Mano de obra";
        vm.Lineas[0].Cantidad = 2;
        vm.Lineas[0].PrecioUnitario = 40m;
        // Single() requires exactly one article, which ClienteConCocheAsync guarantees. The
        // resulting line takes the article's description and its price of 50.
        vm.ArticuloLineaSeleccionado = vm.ArticulosDisponibles.Single();
        vm.AgregarLineaCommand.Execute(null);
        await vm.GuardarPresupuestoCommand.ExecuteAsync(null);
        return vm;
    }

    [Fact]
    public async Task J44_J47_un_presupuesto_con_dos_lineas_suma_el_IVA_se_edita_y_pasa_a_OT()
    {
        using var p = new ProgramaDePrueba();
        var vm = await PresupuestoGuardadoAsync(p);

        var guardado = vm.PresupuestoSeleccionado!;
        Assert.StartsWith("PRE", guardado.Numero);
        // Subtotal 130 = 2 × 40 + 1 × 50, and the total 157.30 is 130 × 1.21.
        Assert.Equal(130m, guardado.Subtotal);
        Assert.Equal(157.30m, guardado.Total);
        Assert.Equal(157.30m, vm.TotalCalculado);
        Assert.Equal("1234BCD", vm.VehiculoFormulario?.Matricula);

        // Raising the hand line to 3 gives 3 × 40 + 50 = 170, and 170 × 1.21 = 205.70.
        vm.Lineas[0].Cantidad = 3;
        vm.FormaPagoFormulario = FormaPago.Transferencia;
        await vm.GuardarPresupuestoCommand.ExecuteAsync(null);
        Assert.Equal("Presupuesto guardado.", vm.Mensaje);
        Assert.Equal(205.70m, vm.PresupuestoSeleccionado!.Total);

        // «Convertir en OT» pregunta antes con un MessageBox: se sigue desde el repositorio que llama.
        using var db = p.Db();
        // The conversion uses its own context. The view model only sees OrdenTrabajoId after
        // reselecting the budget on the next line.
        var ot = await Pantalla.Crear<PresupuestoRepository>(p, db).ConvertirEnOTAsync(guardado.Id, p.Usuario.NombreUsuario);
        await vm.SeleccionarPresupuestoIdAsync(guardado.Id);
        Assert.Equal(ot.Id, vm.PresupuestoSeleccionado!.OrdenTrabajoId);
        Assert.True(vm.TieneOT);
        Assert.False(vm.PuedeEditar);
        // The OT lines copy the budget lines in order: 120 = 3 × 40 after the edit, then the 50
        // filter.
        Assert.Equal(new[] { 120m, 50m }, db.LineasOT.Where(l => l.OrdenTrabajoId == ot.Id).OrderBy(l => l.Orden).Select(l => l.Subtotal));
        // El filtro presupuestado sale del stock con la OT.
        using var otro = p.Db();
        Assert.Equal((4m, TipoMovimiento.SalidaOT), (otro.Articulos.Single().StockActual, otro.MovimientosStock.Single().Tipo));
        // La factura de la OT se cobra como se presupuestó, no con la forma de pago del cliente.
        var factura = await Pantalla.Crear<FacturaRepository>(p, otro).FacturarOrdenAsync(ot.Id, p.Usuario.NombreUsuario, "B12345674");
        Assert.Equal(FormaPago.Transferencia, factura.FormaPago);
    }

    [Fact]
    public async Task J44_las_lineas_se_guardan_como_plantilla_y_se_cargan_en_otro_presupuesto()
    {
        using var p = new ProgramaDePrueba();
        var vm = await PresupuestoGuardadoAsync(p);
        vm.NombrePlantilla = "Revisión básica";
        await vm.GuardarComoPlantillaCommand.ExecuteAsync(null);

        vm.NuevoPresupuestoCommand.Execute(null);
        Assert.Empty(vm.Lineas);
        vm.CargarDesdePlantillaCommand.Execute(vm.Plantillas.Single());
        Assert.Equal(new[] { "Mano de obra", "Filtro de aceite" }, vm.Lineas.Select(l => l.Descripcion));
        Assert.Equal(130m, vm.SubtotalCalculado);
    }

    [Fact]
    public async Task J45_estado_duplicar_caducar_borrar_y_PDF()
    {
        using var p = new ProgramaDePrueba();
        var vm = await PresupuestoGuardadoAsync(p);
        var original = vm.PresupuestoSeleccionado!;

        await vm.GenerarPdfCommand.ExecuteAsync(null);
        // The PDF is written to the shared documents folder under the budget number. It is deleted
        // once its existence is checked.
        var pdf = Path.Combine(TallerDbContext.DocumentosFolder(), $"Presupuesto_{original.Numero}.pdf");
        Assert.True(File.Exists(pdf));
        File.Delete(pdf);

        // A validity date of yesterday, once saved, makes this budget the one expired by
        // CaducarVencidos.
        vm.FechaValidezFormulario = DateTime.Today.AddDays(-1);
        await vm.GuardarPresupuestoCommand.ExecuteAsync(null);
        await vm.CaducarVencidosCommand.ExecuteAsync(null);
        Assert.Equal("1 presupuesto(s) vencido(s) marcados como caducados.", vm.Mensaje);

        await vm.SeleccionarPresupuestoIdAsync(original.Id);
        Assert.Equal(EstadoPresupuesto.Caducado, vm.PresupuestoSeleccionado!.Estado);
        // Duplicating an expired budget yields a new number in Borrador with the same total. The
        // copy becomes the selected budget.
        await vm.DuplicarCommand.ExecuteAsync(null);
        var copia = vm.PresupuestoSeleccionado!;
        Assert.NotEqual(original.Numero, copia.Numero);
        Assert.Equal(EstadoPresupuesto.Borrador, copia.Estado);
        Assert.Equal(original.Total, copia.Total);

        await vm.CambiarEstadoCommand.ExecuteAsync(EstadoPresupuesto.Aceptado);
        Assert.Equal(EstadoPresupuesto.Aceptado, vm.PresupuestoSeleccionado!.Estado);
        Assert.False(vm.PuedeEditar);

        // «Eliminar» confirma con un MessageBox: se sigue desde el repositorio; solo se borra un borrador.
        var repo = p.Crear<PresupuestoRepository>();
        // The copy was just set to Aceptado, so EliminarAsync refuses it and returns false. A
        // fresh duplicate in Borrador is deleted on the next lines.
        Assert.False(await repo.EliminarAsync(copia.Id));
        await vm.DuplicarCommand.ExecuteAsync(null);
        Assert.True(await repo.EliminarAsync(vm.PresupuestoSeleccionado!.Id));
        await vm.BuscarCommand.ExecuteAsync(null);
        // The two remaining budgets are the expired original and the accepted copy.
        Assert.Equal(2, vm.Presupuestos.Count);
    }

    [Fact]
    public async Task J46_el_enlace_de_aprobacion_lo_atiende_AprobacionHttpService_y_acepta_el_presupuesto()
    {
        using var p = new ProgramaDePrueba();
        var config = p.Crear<ConfiguracionTallerService>();
        var cfg = config.Obtener();
        // El correo sale hacia un puerto cerrado de este equipo (los sustitutos de servidores externos son de la rama hosts).
        (cfg.IpPublicaAprobacion, cfg.PuertoAprobacion, cfg.SmtpHost, cfg.SmtpPort, cfg.Email) = ("127.0.0.1", ProgramaDePrueba.PuertoLibre(), "127.0.0.1", ProgramaDePrueba.PuertoLibre(), "taller@ejemplo.es");
        config.Guardar(cfg);
        var vm = await PresupuestoGuardadoAsync(p);
        using (var db = p.Db())
        {
            db.Clientes.Single().Email = "ana@ejemplo.es";
            db.SaveChanges();
        }
        // The email was changed through another context, so the budget is reselected before
        // sending.
        await vm.SeleccionarPresupuestoIdAsync(vm.PresupuestoSeleccionado!.Id);

        await vm.EnviarParaAprobacionCommand.ExecuteAsync(null);
        Assert.StartsWith("No se pudo enviar el email", vm.Mensaje);
        string token;
        using (var db = p.Db()) token = db.AprobacionTokens.Single().Token;

        var servicio = p.Crear<AprobacionHttpService>();
        servicio.Iniciar();
        // GET on the link returns a page showing the budget number, and POST records the
        // acceptance. The service is stopped in finally even if an assertion fails.
        try
        {
            using var http = new HttpClient();
            var url = $"http://127.0.0.1:{cfg.PuertoAprobacion}/aprobacion/{token}/aceptar";
            Assert.Contains(vm.PresupuestoSeleccionado!.Numero, await http.GetStringAsync(url));
            Assert.Contains("Respuesta registrada", await (await http.PostAsync(url, null)).Content.ReadAsStringAsync());
        }
        finally { servicio.Detener(); }
        await vm.SeleccionarPresupuestoIdAsync(vm.PresupuestoSeleccionado!.Id);
        Assert.Equal(EstadoPresupuesto.Aceptado, vm.PresupuestoSeleccionado!.Estado);
    }
}
