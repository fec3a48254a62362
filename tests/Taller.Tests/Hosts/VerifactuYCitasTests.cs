/*
 * Checks two polling flows against the substitute servers. The first is VerifactuService retrying
 * invoices the AEAT endpoint has not accepted. The second is CitasPublicasHttpService together
 * with SolicitudesCitaPollingService turning online booking requests into appointments. Each
 * polling round is run by hand in a fresh service scope, and results are read through new contexts
 * from BaseDePrueba.
 */
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.Hosts;

public class VerifactuYCitasTests
{
    [Fact]
    public async Task B6_los_reintentos_registran_en_la_AEAT_las_facturas_pendientes()
    {
        await using var host = await Anfitrion.ArrancarAsync();
        using var bd = new BaseDePrueba();
        var pfx = Path.Combine(host.Datos, "certificado.pfx");
        // The AEAT mode signs with a certificate read from a PFX file, so a self-signed
        // certificate is exported there with a password.
        using (var cert = Anfitrion.CertificadoLocal()) File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, "clave"));
        // Fallo sin importancia: el NIF del taller está mal tecleado en Ajustes; la AEAT rechaza el registro.
        using var sp = host.Servicios(bd, c =>
        {
            c.NombreTaller = "Talleres Prueba"; c.NifCif = "12345678A";
            c.VerifactuModo = "AEAT"; c.VerifactuCertificadoPath = pfx; c.VerifactuCertificadoPassword = "clave";
        });
        using (var db = bd.Crear())
        {
            var cliente = await new ClienteRepository(db).CrearAsync(new Cliente { Nombre = "Ana Pérez", NifCif = "00000000T" });
            var movimientos = new MovimientoStockRepository(db);
            var repo = new FacturaRepository(db, new OrdenTrabajoRepository(db, movimientos), movimientos);
            // Creates two invoices, for 40 and 75, without work orders; these are what every retry
            // round works on.
            foreach (var precio in new[] { 40m, 75m })
                await repo.CrearDesdeOrdenesAsync([], cliente.Id, null, [new LineaFactura { Descripcion = "Mano de obra", Cantidad = 1, PrecioUnitario = precio }],
                    FormaPago.Tarjeta, null, 0m, "prueba", "12345678Z");
        }

        // With the wrong workshop tax ID both attempts fail, so none counts as sent and both end
        // in Error.
        Assert.Equal(0, await ReintentarAsync(sp));
        Assert.All(await EstadosAsync(bd), e => Assert.Equal(EstadoEnvioAEAT.Error, e));

        var cfgTaller = sp.GetRequiredService<ConfiguracionTallerService>();
        var cfg = cfgTaller.Obtener();
        cfg.NifCif = "12345678Z";
        cfgTaller.Guardar(cfg);
        // After the ID is corrected in the settings, the same two invoices are sent. A third round
        // finds nothing left to send.
        Assert.Equal(2, await ReintentarAsync(sp));
        Assert.All(await EstadosAsync(bd), e => Assert.Equal(EstadoEnvioAEAT.Enviado, e));
        Assert.Equal(0, await ReintentarAsync(sp)); // nada pendiente

        // La respuesta de un envío se perdió: al reenviarlo, la AEAT dice que ya lo tiene y se da por bueno.
        using (var db = bd.Crear())
            await db.Facturas.Take(1).ExecuteUpdateAsync(s => s.SetProperty(f => f.EstadoEnvioAEAT, EstadoEnvioAEAT.Error));
        Assert.Equal(1, await ReintentarAsync(sp));
        using (var db = bd.Crear())
            Assert.Contains("duplicado", (await db.VerifacturaIntentos.OrderBy(i => i.Id).LastAsync()).Detalle);
        Assert.All(await EstadosAsync(bd), e => Assert.Equal(EstadoEnvioAEAT.Enviado, e));
    }

    /// <summary>
    /// Each call uses its own scope, so the service works with a fresh context and sees invoice
    /// states saved in between.
    /// </summary>
    private static async Task<int> ReintentarAsync(IServiceProvider sp)
    {
        using var scope = sp.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<VerifactuService>().ReintentarPendientesAsync();
    }

    /// <summary>
    /// A new context on each call reads the states from the database rather than from entities
    /// already tracked.
    /// </summary>
    private static async Task<List<EstadoEnvioAEAT>> EstadosAsync(BaseDePrueba bd)
    {
        using var db = bd.Crear();
        return await db.Facturas.Select(f => f.EstadoEnvioAEAT).ToListAsync();
    }

    [Fact]
    public async Task B4_las_solicitudes_de_cita_online_entran_en_la_agenda()
    {
        await using var host = await Anfitrion.ArrancarAsync();
        using var bd = new BaseDePrueba();
        using var sp = host.Servicios(bd, c => { c.NombreTaller = "Talleres Prueba"; c.CitasOnlineActivas = true; });
        var citas = sp.GetRequiredService<CitasPublicasHttpService>();
        const string clave = "CLAVE-DE-PRUEBA";
        var portal = await citas.PublicarDisponibilidadAsync(clave, "Talleres Prueba", "09:00", "18:00", 60, "0,1,2,3,4,5,6", 30);
        Assert.NotNull(portal);
        // Adding 7 minus the weekday number always lands on the next Sunday, 1 to 7 days ahead. On
        // a Wednesday (3) that is today plus 4; on a Sunday it is today plus 7.
        var domingo = DateTime.Today.AddDays(7 - (int)DateTime.Today.DayOfWeek);   // el día 0, como lo publica el programa

        // El público pide cita en el portal. Fallo sin importancia: una a las 20:00, con el taller cerrado.
        var cerrada = await host.Http.PostAsJsonAsync($"{portal}/solicitudes", new { nombre = "Luis", telefono = "600111222", fechaHoraLocal = $"{domingo:yyyy-MM-dd}T20:00" });
        // 20:00 falls after the published 18:00 closing time, so the portal answers 400.
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, cerrada.StatusCode);
        var pedida = await host.Http.PostAsJsonAsync($"{portal}/solicitudes", new
        {
            nombre = "Ana Pérez", telefono = "612345678", email = "ana@example.com", matricula = "1234BCD",
            marcaModelo = "Seat Ibiza", motivo = "Ruido al frenar", fechaHoraLocal = $"{domingo:yyyy-MM-dd}T10:30",
        });
        Assert.True(pedida.IsSuccessStatusCode);

        // Lo que hace cada vuelta del servicio de sondeo, ya pasada la puerta de la licencia.
        for (var vuelta = 0; vuelta < 2; vuelta++)
        {
            // The first round turns the one pending request into an appointment. Once its ids are
            // marked as processed, the second round gets none.
            var pendientes = await citas.ObtenerPendientesAsync(clave);
            Assert.NotNull(pendientes);
            using var scope = sp.CreateScope();
            var (nuevas, ids) = await SolicitudesCitaPollingService.ProcesarAsync(pendientes, scope.ServiceProvider.GetRequiredService<CitaRepository>(), 60);
            Assert.Equal(vuelta == 0 ? 1 : 0, nuevas);
            Assert.True(await citas.MarcarProcesadasAsync(clave, ids));
        }

        using var db = bd.Crear();
        var cita = Assert.Single(await db.Citas.ToListAsync());
        // 10:30 on that Sunday is stored as 10.5 hours after midnight.
        Assert.Equal(domingo.AddHours(10.5), cita.FechaHoraInicio);
        Assert.True(cita.EsSolicitudOnline);
        Assert.Equal("Ana Pérez", cita.SolicitanteNombre);
        Assert.Equal("1234BCD", cita.SolicitanteMatricula);
        Assert.Equal("Ruido al frenar", cita.Descripcion);
    }
}
