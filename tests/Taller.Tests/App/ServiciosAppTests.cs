/*
 * Exercises app services outside the UI: the JSON workshop settings, the global search, the quote
 * approval link over HTTP and the DGT plate lookup. Each settings test points
 * ConfiguracionTallerService at a unique temp file and deletes it in finally, so no two tests
 * share configuration. The approval test wires AprobacionHttpService to a small ServiceCollection
 * whose scopes get contexts over the same BaseDePrueba database. It starts the service on a free
 * port saved in the settings and stops it in finally. Database checks open a new context each
 * time, so they read committed rows.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.App;

public class ServiciosAppTests
{
    [Fact]
    public void Configuracion_sin_guardar_da_los_valores_por_defecto_y_al_guardar_sobrevive_a_un_reinicio()
    {
        // The Guid in N format gives an unused file name, so a fresh service finds no file and
        // falls back to its defaults.
        var ruta = Path.Combine(Path.GetTempPath(), $"cfg-{Guid.NewGuid():N}.json");
        try
        {
            var svc = new ConfiguracionTallerService(ruta);
            Assert.False(svc.ConfiguracionGuardada);
            var cfg = svc.Obtener();
            // These are the defaults returned while nothing has been saved.
            Assert.Equal(45m, cfg.TarifaManoObra);
            Assert.Equal(8547, cfg.PuertoAprobacion);
            Assert.Equal("Local", cfg.VerifactuModo);

            cfg.NombreTaller = "Talleres Ana";
            cfg.CarpetaCopiasSecundaria = @"D:\Copias";
            // Editing the object returned by Obtener changes nothing stored until Guardar is
            // called.
            Assert.Equal("", svc.Obtener().NombreTaller);   // sin Guardar no cambia nada
            svc.Guardar(cfg);

            // A second instance on the same path acts as a restart and must load what was saved.
            var otra = new ConfiguracionTallerService(ruta);
            Assert.True(otra.ConfiguracionGuardada);
            Assert.Equal("Talleres Ana", otra.Obtener().NombreTaller);
            Assert.Equal(@"D:\Copias", otra.Obtener().CarpetaCopiasSecundaria);
            // No logo was set, so LogoPathODefecto stays null.
            Assert.Null(otra.Obtener().LogoPathODefecto);
        }
        finally { File.Delete(ruta); }
    }

    [Fact]
    public async Task Busqueda_global_reparte_por_seccion_y_avisa_si_recorta()
    {
        using var bd = new BaseDePrueba();
        using (var db = bd.Crear())
        {
            // Ana owns the plate searched later. The nine Anabel clients plus Ana make ten names
            // containing "Ana", two more than the eight the search returns.
            var ana = new Cliente { Nombre = "Ana Pérez", Vehiculos = { new Vehiculo { Matricula = "1234BCD", Marca = "Seat" } } };
            db.Clientes.Add(ana);
            for (int i = 0; i < 9; i++) db.Clientes.Add(new Cliente { Nombre = $"Anabel {i}" });
            await db.SaveChangesAsync();
            // VehiculoId only has a value after the first SaveChangesAsync, so the OT is added in
            // a second save.
            db.OrdenesTrabajo.Add(new OrdenTrabajo { VehiculoId = ana.Vehiculos[0].Id, Descripcion = "Frenos al 100%" });
            db.Facturas.Add(new Factura { Numero = "FAC-2026-0042", ClienteId = ana.Id });
            await db.SaveChangesAsync();
        }
        using (var db = bd.Crear())
        {
            var busqueda = new BusquedaGlobalService(db);
            var porMatricula = await busqueda.BuscarAsync("1234");
            Assert.Contains(porMatricula, r => r.Seccion == "Clientes" && r.Tipo == "Vehículo");
            Assert.Contains(porMatricula, r => r.Seccion == "OT" && r.Tipo == "OT");
            Assert.DoesNotContain(porMatricula, r => r.EsAvisoDeCorte);
            // The plate is typed in the printed form, with a hyphen and in lower case. It must
            // still find the vehicle and then its OT, in that order.
            Assert.Equal(["Vehículo", "OT"], (await busqueda.BuscarAsync("1234-bcd")).Select(r => r.Tipo));   // como se imprime

            var muchos = await busqueda.BuscarAsync("Ana");
            // Ten clients match but eight are listed, and the last entry is the notice that the
            // list was cut.
            Assert.Equal(8, muchos.Count(r => r.Tipo == "Cliente"));
            Assert.True(muchos.Last().EsAvisoDeCorte);

            Assert.Contains(await busqueda.BuscarAsync("0042"), r => r.Tipo == "Factura");
            // As a wildcard, % would also match anything containing a 0, such as FAC-2026-0042 or
            // Anabel 0. A single result shows it is taken as a literal, matching only "Frenos al
            // 100%".
            Assert.Single(await busqueda.BuscarAsync("0%"));   // el % del usuario no es comodín
        }
    }

    [Fact]
    public async Task Enlace_de_aprobacion_solo_responde_al_confirmar_y_una_sola_vez()
    {
        using var bd = new BaseDePrueba();
        string token;
        using (var db = bd.Crear())
        {
            var cliente = new Cliente { Nombre = "Ana" };
            db.Clientes.Add(cliente);
            await db.SaveChangesAsync();
            var p = new Presupuesto { ClienteId = cliente.Id, Numero = "P-1", Estado = EstadoPresupuesto.Borrador };
            db.Presupuestos.Add(p);
            await db.SaveChangesAsync();
            // The token is created for the quote before the HTTP service exists, using the context
            // that saved the quote.
            token = (await new AprobacionTokenRepository(db).CrearAsync(p.Id)).Token;
        }

        var rutaCfg = Path.Combine(Path.GetTempPath(), $"cfg-{Guid.NewGuid():N}.json");
        var cfgSvc = new ConfiguracionTallerService(rutaCfg);
        var cfg = cfgSvc.Obtener();
        // A free port is saved through cfgSvc before Iniciar, so the listener and the URL below
        // use the same number.
        cfg.PuertoAprobacion = ProgramaDePrueba.PuertoLibre();
        cfgSvc.Guardar(cfg);
        // Each scope gets a new context over the test database, and AprobacionTokenRepository is
        // built from it.
        var sp = new ServiceCollection()
            .AddScoped(_ => bd.Crear())
            .AddTransient<AprobacionTokenRepository>()
            .BuildServiceProvider();
        var servicio = new AprobacionHttpService(sp, cfgSvc);
        servicio.Iniciar();
        try
        {
            using var http = new HttpClient();
            var url = $"http://localhost:{cfg.PuertoAprobacion}/aprobacion/{token}/aceptar";
            // GET only shows the quote by its number P-1, and the state stays Borrador. The change
            // happens on POST.
            Assert.Contains("P-1", await http.GetStringAsync(url));
            using (var db = bd.Crear()) Assert.Equal(EstadoPresupuesto.Borrador, db.Presupuestos.Single().Estado);

            // POST to aceptar moves the quote to Aceptado.
            Assert.Contains("aceptar", await (await http.PostAsync(url, null)).Content.ReadAsStringAsync());
            using (var db = bd.Crear()) Assert.Equal(EstadoPresupuesto.Aceptado, db.Presupuestos.Single().Estado);

            // After one answer the token is spent. A second POST, even to rechazar, gets the
            // invalid-link page and the state stays Aceptado.
            Assert.Contains("no es válido", await (await http.PostAsync(url.Replace("aceptar", "rechazar"), null)).Content.ReadAsStringAsync());
            using (var db = bd.Crear()) Assert.Equal(EstadoPresupuesto.Aceptado, db.Presupuestos.Single().Estado);
        }
        finally
        {
            // Stopping the listener in finally frees the port even when an assertion fails.
            servicio.Detener();
            File.Delete(rutaCfg);
        }
    }

    [Fact]
    public async Task Dgt_sin_url_configurada_no_consulta_nada()
    {
        var ruta = Path.Combine(Path.GetTempPath(), $"cfg-{Guid.NewGuid():N}.json");
        // A fresh settings file has no DgtApiUrl, and the lookup returns null without querying
        // anything.
        Assert.Null(await new DgtMatriculaService(new ConfiguracionTallerService(ruta)).ConsultarAsync("1234BCD"));
    }
}
