using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.Hosts;

/// <summary>Avisos al cliente y al jefe: WhatsApp (sustituto de Twilio), correo (sumidero SMTP), relay de PDF y portal de seguimiento.</summary>
[Collection("Facturas en PDF")]
public class MensajesTests
{
    /// <summary>
    /// The fake Twilio account is registered with this Sid and token, and its message list is read
    /// back under the Sid. The settings and CuentaTwilio must therefore use the same pair.
    /// </summary>
    private const string Sid = "AC0123456789abcdef0123456789abcdef", Token = "secreto-twilio";

    private static void AjustesTaller(ConfiguracionTaller c, int? puertoSmtp = null)
    {
        c.NombreTaller = "Talleres Prueba";
        c.Email = "taller@example.com";
        c.TwilioAccountSid = Sid;
        c.TwilioAuthToken = Token;
        c.TwilioWhatsAppFrom = "whatsapp:+14155238886";
        // SMTP is configured only when a port is given. The connection is plain, on loopback,
        // because the sink is started without TLS.
        if (puertoSmtp is { } p) { c.SmtpHost = "127.0.0.1"; c.SmtpPort = p; c.SmtpUsarSsl = false; c.SmtpUsuario = "taller"; }
    }

    /// <summary>
    /// Every message the fake Twilio account accepted. Tests call Assert.Single on it to prove
    /// exactly one send.
    /// </summary>
    private static async Task<JsonArray> MensajesTwilioAsync(Anfitrion host) =>
        JsonNode.Parse(await host.Http.GetStringAsync($"/2010-04-01/Accounts/{Sid}/Messages.json"))!["messages"]!.AsArray();

    /// <summary>
    /// The client is saved first because the invoice needs its Id. The invoice then has no work
    /// orders and a single line with a base of 60.
    /// </summary>
    private static async Task<Factura> FacturaAsync(TallerDbContext db, Cliente cliente)
    {
        db.Clientes.Add(cliente);
        await db.SaveChangesAsync();
        var movimientos = new MovimientoStockRepository(db);
        return await new FacturaRepository(db, new OrdenTrabajoRepository(db, movimientos), movimientos).CrearDesdeOrdenesAsync([], cliente.Id, null,
            [new LineaFactura { Descripcion = "Cambio de aceite", Cantidad = 1, PrecioUnitario = 60m }], FormaPago.Tarjeta, null, 0m, "prueba", "B12345674");
    }

    [Fact]
    public async Task B9_los_informes_de_error_se_guardan_en_el_servidor_de_soporte()
    {
        await using var host = await Anfitrion.ArrancarAsync();
        using var bd = new BaseDePrueba();
        using var sp = host.Servicios(bd, c => AjustesTaller(c));

        // Fallo sin importancia: un informe hacia un servidor que no responde se pierde sin molestar.
        new ReporteErroresService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Errores:Url"] = "http://127.0.0.1:9/errores" }).Build(),
            sp.GetRequiredService<LicenciaService>(), sp.GetRequiredService<ConfiguracionTallerService>()).Reportar("Perdido", "sin red");
        sp.GetRequiredService<ReporteErroresService>().Reportar("Fallo al migrar la base", "SqliteException: disk I/O error");

        // Reporting does not wait for delivery, so the report endpoint is polled until the message
        // shows up.
        string informes = "";
        Assert.True(await Anfitrion.EsperarAsync(async () => (informes = await host.Http.GetStringAsync("/errores")).Contains("Fallo al migrar")));
        // The whole body is parsed as one JSON value. That holds only while the report aimed at
        // port 9 never arrived.
        var informe = JsonNode.Parse(informes.Trim())!;
        Assert.Equal("Talleres Prueba", (string?)informe["taller"]);
        Assert.Equal("SqliteException: disk I/O error", (string?)informe["detalle"]);
        Assert.Equal(LicenciaService.Version, (string?)informe["version"]);
    }

    [Fact]
    public async Task J56_la_factura_se_sube_al_relay_y_sale_por_WhatsApp_con_su_enlace()
    {
        await using var host = await Anfitrion.ArrancarAsync();
        host.CuentaTwilio(Sid, Token);
        using var bd = new BaseDePrueba();
        using var sp = host.Servicios(bd, c => AjustesTaller(c));
        using var db = bd.Crear();
        var factura = await FacturaAsync(db, new Cliente { Nombre = "Ana Pérez", Telefono = "+0612345678" });
        var pdf = await sp.GetRequiredService<FacturaRepository>().GenerarPdfAsync(factura.Id);
        try
        {
            // The relay must return a URL that serves the PDF byte for byte. That URL is what
            // Twilio receives as media_url.
            var url = await sp.GetRequiredService<MediaRelayService>().SubirAsync(pdf, "CLAVE-DE-PRUEBA");
            Assert.NotNull(url);
            Assert.Equal(File.ReadAllBytes(pdf), await host.Http.GetByteArrayAsync(url));
            var wa = sp.GetRequiredService<WhatsAppService>();

            // Fallo sin importancia: el teléfono de la ficha no es un número E.164 válido; WhatsApp lo rechaza.
            Assert.False(await wa.EnviarFacturaAsync("+0612345678", "Ana Pérez", factura.Numero, factura.Total, url));
            Assert.Contains("no es válido para WhatsApp", wa.UltimoMotivoDeFallo);

            // A local number with spaces is accepted and sent with the +34 prefix. The rejected
            // attempt before it produced no message, hence Assert.Single.
            Assert.True(await wa.EnviarFacturaAsync("612 345 678", "Ana Pérez", factura.Numero, factura.Total, url));
            var m = Assert.Single(await MensajesTwilioAsync(host));
            Assert.Equal("whatsapp:+34612345678", (string?)m!["to"]);
            Assert.Equal(url, (string?)m["media_url"]);
            Assert.Contains(factura.Numero, (string?)m["body"]);
        }
        finally { File.Delete(pdf); if (factura.CodigoQR != null) File.Delete(factura.CodigoQR); }
    }

    [Fact]
    public async Task J55_la_factura_sale_por_email_con_el_PDF_adjunto()
    {
        await using var host = await Anfitrion.ArrancarAsync();
        using var smtp = new SumideroSmtp();
        using var bd = new BaseDePrueba();
        using var sp = host.Servicios(bd, c => AjustesTaller(c, smtp.Puerto));
        using var db = bd.Crear();
        var factura = await FacturaAsync(db, new Cliente { Nombre = "Ana Pérez", Email = "ana@" });
        var vm = ActivatorUtilities.CreateInstance<FacturasViewModel>(sp);
        // The view model loads its invoices asynchronously after construction, so the test waits
        // for the list before selecting.
        Assert.True(await Anfitrion.EsperarAsync(() => Task.FromResult(vm.Facturas.Count == 1)));
        vm.FacturaSeleccionada = vm.Facturas[0];
        try
        {
            // Fallo sin importancia: el email de la ficha está a medias.
            await vm.EnviarEmailCommand.ExecuteAsync(null);
            Assert.StartsWith("Error al enviar email", vm.Mensaje);
            Assert.Empty(smtp.Mensajes());

            // The address is fixed both in the database and on the selected invoice's loaded
            // client, so the next send sees it whichever of the two the command reads.
            await db.Clientes.Where(c => c.Id == factura.ClienteId).ExecuteUpdateAsync(s => s.SetProperty(c => c.Email, "ana@example.com"));
            vm.FacturaSeleccionada!.Cliente!.Email = "ana@example.com";
            await vm.EnviarEmailCommand.ExecuteAsync(null);

            Assert.Equal("Factura enviada a ana@example.com.", vm.Mensaje);
            var correo = Assert.Single(smtp.Mensajes());
            Assert.Equal("ana@example.com", correo.To.Mailboxes.Single().Address);
            Assert.Contains(factura.Numero, correo.Subject);
            var adjunto = Assert.Single(correo.Attachments.OfType<MimeKit.MimePart>());
            Assert.EndsWith(".pdf", adjunto.FileName);
        }
        finally { foreach (var f in Directory.GetFiles(TallerDbContext.FacturasFolder(), $"*{factura.Numero}*")) File.Delete(f); }
    }

    [Fact]
    public async Task J34_el_enlace_de_seguimiento_se_publica_y_llega_por_WhatsApp()
    {
        await using var host = await Anfitrion.ArrancarAsync();
        host.CuentaTwilio(Sid, Token);
        using var bd = new BaseDePrueba();
        // Fallo sin importancia: el token de Twilio está mal copiado en Ajustes.
        using var sp = host.Servicios(bd, c => { AjustesTaller(c); c.TwilioAuthToken = "token-mal-copiado"; });
        using var db = bd.Crear();
        var vehiculo = new Vehiculo { Matricula = "1234BCD", Marca = "Seat", Modelo = "Ibiza", Cliente = new Cliente { Nombre = "Ana Pérez", Telefono = "612345678" } };
        db.Vehiculos.Add(vehiculo);
        await db.SaveChangesAsync();
        var ot = await sp.GetRequiredService<OrdenTrabajoRepository>().CrearAsync(new OrdenTrabajo { VehiculoId = vehiculo.Id, Descripcion = "Revisión" }, "jefe");
        var token = await sp.GetRequiredService<OrdenTrabajoRepository>().ObtenerOAsignarTokenSeguimientoAsync(ot.Id);
        var seguimiento = sp.GetRequiredService<SeguimientoHttpService>();

        // Publishes the tracking page under the key. The page must show the work order state.
        var url = await seguimiento.ActualizarAsync("CLAVE-DE-PRUEBA", token, $"OT #{ot.Id}", "Ana Pérez", "Seat Ibiza · 1234BCD", ot.Estado.ToString(), "Talleres Prueba");
        Assert.NotNull(url);
        Assert.Contains(ot.Estado.ToString(), await host.Http.GetStringAsync(url));

        var wa = sp.GetRequiredService<WhatsAppService>();
        Assert.False(await wa.EnviarSeguimientoAsync("612345678", "Ana Pérez", "1234BCD", url));
        Assert.Contains("rechazado las credenciales", wa.UltimoMotivoDeFallo);
        var cfgTaller = sp.GetRequiredService<ConfiguracionTallerService>();
        var cfg = cfgTaller.Obtener();
        // The corrected token is saved through the settings service, and the same WhatsAppService
        // instance then succeeds. It therefore reads the credentials at send time.
        cfg.TwilioAuthToken = Token;
        cfgTaller.Guardar(cfg);
        Assert.True(await wa.EnviarSeguimientoAsync("612345678", "Ana Pérez", "1234BCD", url));
        Assert.Contains(url, (string?)Assert.Single(await MensajesTwilioAsync(host))!["body"]);

        // Deleting with a different key fails; only the key that published the page removes it.
        // After that the URL returns 404.
        Assert.False(await seguimiento.BorrarAsync("OTRA-CLAVE", token));
        Assert.True(await seguimiento.BorrarAsync("CLAVE-DE-PRUEBA", token));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await host.Http.GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task B3_recordatorios_de_ITV_y_revision_por_WhatsApp_o_por_email_si_se_dio_de_baja()
    {
        await using var host = await Anfitrion.ArrancarAsync();
        // The third argument is the number the fake account treats as unsubscribed from WhatsApp.
        // Luis and Pepe both use it.
        host.CuentaTwilio(Sid, Token, "+34600000002");
        using var smtp = new SumideroSmtp();
        using var bd = new BaseDePrueba();
        using var sp = host.Servicios(bd, c => AjustesTaller(c, smtp.Puerto));
        using var db = bd.Crear();
        var hoy = DateTime.Today;
        // Ana's ITV falls inside the reminder window. Eva's is 60 days away, outside the window,
        // and Rosa refused communications, so neither of them gets a reminder or a date stamp.
        var ana = new Vehiculo { Matricula = "1234BCD", FechaITV = hoy.AddDays(10), Cliente = new Cliente { Nombre = "Ana", Telefono = "612345678" } };
        // Fallo sin importancia: Luis se dio de baja de los WhatsApp; se le avisa por email.
        var luis = new Vehiculo { Matricula = "5678FGH", FechaProximaRevision = hoy.AddDays(5), Cliente = new Cliente { Nombre = "Luis", Telefono = "600000002", Email = "luis@example.com" } };
        var lejos = new Vehiculo { Matricula = "9999KLM", FechaITV = hoy.AddDays(60), Cliente = new Cliente { Nombre = "Eva", Telefono = "611111111" } };
        var sinPermiso = new Vehiculo { Matricula = "4321JKL", FechaITV = hoy.AddDays(3), Cliente = new Cliente { Nombre = "Rosa", Telefono = "622222222", AceptaComunicaciones = false } };
        // Pepe también se dio de baja y no tiene email: no se le envía nada, pero su baja queda anotada.
        var pepe = new Vehiculo { Matricula = "1111BBB", FechaITV = hoy.AddDays(7), Cliente = new Cliente { Nombre = "Pepe", Telefono = "600000002" } };
        db.Vehiculos.AddRange(ana, luis, lejos, sinPermiso, pepe);
        await db.SaveChangesAsync();
        var servicio = new RecordatorioRevisionService(sp);

        await servicio.EjecutarAsync();
        await servicio.EjecutarAsync(); // la segunda pasada no repite avisos

        // Only Ana's WhatsApp and Luis's email go out. Pepe's unsubscribe leaves him no channel,
        // and the second run sends nothing again.
        var m = Assert.Single(await MensajesTwilioAsync(host));
        Assert.Equal("whatsapp:+34612345678", (string?)m!["to"]);
        Assert.Contains("ITV", (string?)m["body"]);
        var correo = Assert.Single(smtp.Mensajes());
        Assert.Equal("luis@example.com", correo.To.Mailboxes.Single().Address);
        using var db2 = bd.Crear();
        Assert.False((await db2.Clientes.SingleAsync(c => c.Nombre == "Luis")).AceptaComunicaciones);
        Assert.False((await db2.Clientes.SingleAsync(c => c.Nombre == "Pepe")).AceptaComunicaciones);
        // The reminder date stamped on the vehicle is what stops the second run from repeating the
        // reminder.
        Assert.Equal(hoy, (await db2.Vehiculos.SingleAsync(v => v.Id == ana.Id)).UltimoRecordatorioITV);
        Assert.Null((await db2.Vehiculos.SingleAsync(v => v.Id == lejos.Id)).UltimoRecordatorioITV);
        Assert.Null((await db2.Vehiculos.SingleAsync(v => v.Id == sinPermiso.Id)).UltimoRecordatorioITV);
    }

    [Fact]
    public async Task B5_el_resumen_del_jefe_llega_por_email_una_vez()
    {
        await using var host = await Anfitrion.ArrancarAsync();
        using var smtp = new SumideroSmtp();
        using var bd = new BaseDePrueba();
        // Fallo sin importancia: el puerto SMTP está mal; no sale nada y el envío queda pendiente.
        using var sp = host.Servicios(bd, c =>
        {
            // Nothing listens on port 9 on loopback, so the first send fails. Hour 0 makes the
            // summary due at any time of day.
            AjustesTaller(c, 9);
            c.ResumenJefeActivo = true; c.ResumenJefeHora = 0; c.ResumenJefeCanal = "Email"; c.ResumenJefeEmail = "jefe@example.com";
        });
        var servicio = new ResumenJefeService(sp);
        await servicio.EjecutarSiTocaAsync();
        Assert.Empty(smtp.Mensajes());

        var cfgTaller = sp.GetRequiredService<ConfiguracionTallerService>();
        var cfg = cfgTaller.Obtener();
        cfg.SmtpPort = smtp.Puerto;
        cfgTaller.Guardar(cfg);
        // With the port fixed, the pending summary goes out on the next run and the run after it
        // sends nothing more.
        await servicio.EjecutarSiTocaAsync();
        await servicio.EjecutarSiTocaAsync();

        var correo = Assert.Single(smtp.Mensajes());
        Assert.Equal("jefe@example.com", correo.To.Mailboxes.Single().Address);
        Assert.Equal("taller@example.com", correo.From.Mailboxes.Single().Address);
        Assert.False(string.IsNullOrWhiteSpace(correo.HtmlBody));
    }
}
