/*
 * Exercises AppSyncService against the substitute sync server. EnviarAsync publishes the workshop
 * mirror (users, catalogue, clients and dashboard) under a key. The phone is simulated by posting
 * actions and photos to /app-sync/{clave}, and RecogerAsync pulls them back and applies them to
 * the database. Each call gets its own service scope and therefore one context. Calling
 * RecogerAsync a second time checks that nothing is applied twice.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.Hosts;

public class AppSyncTests
{
    [Fact]
    public async Task B1_el_movil_recibe_el_espejo_y_sus_acciones_fotos_y_firmas_se_aplican_en_el_taller()
    {
        await using var host = await Anfitrion.ArrancarAsync();
        using var bd = new BaseDePrueba();
        // DgtApiUrl points at the host's /dgt route, which answers from the vehiculos.json file
        // written on the next line.
        using var sp = host.Servicios(bd, c => { c.NombreTaller = "Talleres Prueba"; c.AppMovilActiva = true; c.DgtApiUrl = $"{host.Url}/dgt"; });
        File.WriteAllText(Path.Combine(host.Datos, "vehiculos.json"), """[{"matricula":"5678 FGH","marca":"Renault","modelo":"Clio","anio":2018,"bastidor":"VF1RJA00000000001"}]""");
        const string clave = "CLAVE-DE-PRUEBA";
        int otId;
        using (var db = bd.Crear())
        {
            db.Usuarios.Add(new Usuario { NombreUsuario = "pepe", NombreCompleto = "Pepe Mecánico", PasswordHash = UsuarioRepository.HashPassword("pepe-1234") });
            db.Articulos.Add(new Articulo { Referencia = "FIL-01", Descripcion = "Filtro de aceite", PrecioVenta = 12m });
            var vehiculo = new Vehiculo { Matricula = "1234BCD", Marca = "Seat", Modelo = "Ibiza", Cliente = new Cliente { Nombre = "Ana Pérez" } };
            db.Vehiculos.Add(vehiculo);
            // Para el panel: la pagada ya no se debe; la vencida sin pagar, sí.
            db.Facturas.AddRange(new Factura { Numero = "F-1", Cliente = vehiculo.Cliente, Estado = EstadoFactura.Pagada, Total = 100m, FechaVencimiento = DateTime.Today.AddDays(-5) },
                new Factura { Numero = "F-2", Cliente = vehiculo.Cliente, Estado = EstadoFactura.VencidaSinPagar, Total = 50m, FechaVencimiento = DateTime.Today.AddDays(-5) });
            await db.SaveChangesAsync();
            // The work order is created through OrdenTrabajoRepository, and its id is the target
            // of every action posted below.
            otId = (await new OrdenTrabajoRepository(db, new MovimientoStockRepository(db)).CrearAsync(
                new OrdenTrabajo { VehiculoId = vehiculo.Id, Descripcion = "Revisión" }, "jefe")).Id;
        }
        var sync = new AppSyncService(sp, sp.GetRequiredService<IConfiguration>());

        // Envío (ya pasada la puerta de la licencia): el servidor guarda el espejo y se lo sirve al móvil.
        using (var scope = sp.CreateScope())
            await sync.EnviarAsync(scope.ServiceProvider, scope.ServiceProvider.GetRequiredService<TallerDbContext>(), clave);
        Assert.Contains("pepe", await host.Http.GetStringAsync($"/app-sync/{clave}/usuarios"));
        Assert.Contains("FIL-01", await host.Http.GetStringAsync($"/app-sync/{clave}/catalogo"));
        Assert.Contains("1234BCD", await host.Http.GetStringAsync($"/app-sync/{clave}/clientes"));
        Assert.True((await host.Http.GetAsync($"/app-sync/{clave}/panel")).IsSuccessStatusCode);
        var panel = JsonNode.Parse(await host.Http.GetStringAsync($"/app-sync/{clave}/panel"))!;
        // Only the overdue unpaid invoice counts, so the dashboard shows one invoice for 50; the
        // paid invoice for 100 is left out.
        Assert.Equal((1, 50m), ((int)panel["pendientesCobro"]!, (decimal)panel["importePendiente"]!));

        // Lo que el mecánico hace en el móvil. Fallo sin importancia: una cantidad que no es un número.
        async Task<int> AccionAsync(string tipo, object datos) => (await (await host.Http.PostAsJsonAsync($"/app-sync/{clave}/acciones",
            new { tipo, ordenTrabajoId = otId, datosJson = JsonSerializer.Serialize(datos), nombreUsuario = "pepe" }))
            .Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<int>();
        var cabecera = await AccionAsync("EditarCabecera", new { descripcion = "Revisión y frenos", kmEntrada = 120500 });
        var nota = await AccionAsync("AnadirNota", new { texto = "Pastillas al límite" });
        // The ART:FIL-01 reference ties this line to the catalogue article, which is why the saved
        // line has an ArticuloId.
        var linea = await AccionAsync("AnadirLinea", new { descripcion = "Filtro de aceite", tipo = "Material", cantidad = "1", referencia = "ART:FIL-01" });
        // The quantity "dos" cannot be parsed, so this action ends with an error and adds nothing.
        // That is why the work order ends with a single line.
        var malaCantidad = await AccionAsync("AnadirLinea", new { descripcion = "Aceite 5W30", tipo = "Material", cantidad = "dos" });
        // The plate arrives with a dash and in lower case and is stored as 5678FGH. Make, model
        // and year are filled in from the DGT lookup of the same plate.
        var entrada = await AccionAsync("EntradaRapida", new { matricula = "5678-fgh", km = 90000, clienteNombre = "Luis Gómez", clienteTelefono = "600111222", descripcion = "No arranca" });
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        var contenido = new ByteArrayContent(png) { Headers = { ContentType = new("image/png") } };
        // The photo is posted as raw image/png with tipo=firma and becomes the work order's
        // delivery signature. The signer name travels URL-encoded in the query string.
        Assert.True((await host.Http.PostAsync($"/app-sync/{clave}/fotos?ordenTrabajoId={otId}&tipo=firma&nombreUsuario=pepe&nombreFirmante=Ana%20P%C3%A9rez", contenido)).IsSuccessStatusCode);

        using (var scope = sp.CreateScope())
            await sync.RecogerAsync(scope.ServiceProvider, scope.ServiceProvider.GetRequiredService<TallerDbContext>(), clave);
        using (var scope = sp.CreateScope()) // una segunda vuelta no repite nada
            await sync.RecogerAsync(scope.ServiceProvider, scope.ServiceProvider.GetRequiredService<TallerDbContext>(), clave);

        // After collection both server queues are empty, yet each action can still be fetched by
        // id with its final state.
        Assert.Equal("[]", await host.Http.GetStringAsync($"/app-sync/{clave}/acciones"));
        Assert.Equal("[]", await host.Http.GetStringAsync($"/app-sync/{clave}/fotos"));
        foreach (var id in new[] { cabecera, nota, linea, entrada })
            Assert.Equal("aplicada", (string?)JsonNode.Parse(await host.Http.GetStringAsync($"/app-sync/{clave}/acciones/{id}"))!["estado"]);
        var fallida = JsonNode.Parse(await host.Http.GetStringAsync($"/app-sync/{clave}/acciones/{malaCantidad}"))!;
        Assert.Contains("cantidad de la línea no es un número válido", (string?)fallida["error"]);
        Assert.Contains("Revisión y frenos", System.Text.RegularExpressions.Regex.Unescape(await host.Http.GetStringAsync($"/app-sync/{clave}/ordenes")));

        using var db2 = bd.Crear();
        var desdeDgt = await db2.Vehiculos.SingleAsync(v => v.Matricula == "5678FGH"); // marca y modelo de la consulta DGT
        Assert.Equal(("Renault", "Clio", 2018), (desdeDgt.Marca, desdeDgt.Modelo, desdeDgt.Anio));
        var ot = await db2.OrdenesTrabajo.Include(o => o.Lineas).SingleAsync(o => o.Id == otId);
        Assert.Equal("Revisión y frenos", ot.Descripcion);
        Assert.Equal(120500, ot.KmEntrada);
        Assert.Contains("Pastillas al límite", ot.NotasInternas);
        var l = Assert.Single(ot.Lineas);
        Assert.Equal("Filtro de aceite", l.Descripcion);
        Assert.NotNull(l.ArticuloId);
        Assert.Equal("Ana Pérez", ot.NombreFirmante);
        // The stored signature file must hold exactly the uploaded bytes.
        Assert.Equal(png, File.ReadAllBytes(ot.FirmaEntregaRuta!));
        File.Delete(ot.FirmaEntregaRuta!);
    }

    [Fact]
    public async Task La_cola_del_movil_crea_la_OT_y_apunta_el_tiempo_una_vez_y_salta_lo_ya_aplicado()
    {
        await using var host = await Anfitrion.ArrancarAsync();
        using var bd = new BaseDePrueba();
        using var sp = host.Servicios(bd, c => c.AppMovilActiva = true);
        const string clave = "CLAVE-COLA";
        int vehiculoId, otId, operarioId;
        using (var db = bd.Crear())
        {
            var operario = new Operario { Nombre = "Pepe" };
            var vehiculo = new Vehiculo { Matricula = "1234BCD", Cliente = new Cliente { Nombre = "Ana" } };
            db.AddRange(operario, vehiculo);
            await db.SaveChangesAsync();
            (vehiculoId, operarioId) = (vehiculo.Id, operario.Id);
            otId = (await new OrdenTrabajoRepository(db, new MovimientoStockRepository(db)).CrearAsync(
                new OrdenTrabajo { VehiculoId = vehiculoId, Descripcion = "Revisión" }, "jefe")).Id;
        }
        // Unlike the first test, each action here also carries operarioId, and the time entry is
        // recorded against that operator.
        async Task<int> AccionAsync(string tipo, object datos) => (await (await host.Http.PostAsJsonAsync($"/app-sync/{clave}/acciones",
            new { tipo, ordenTrabajoId = otId, operarioId, datosJson = JsonSerializer.Serialize(datos), nombreUsuario = "pepe" }))
            .Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<int>();
        await AccionAsync("CrearOt", new { vehiculoId, descripcion = "Ruido en la dirección" });
        await AccionAsync("RegistrarTiempo", new { horasManual = 1.5m, descripcion = "Diagnóstico" });
        // This action's id is written into AplicadasStore before any collection runs. RecogerAsync
        // therefore skips it, so the Repetida order is never created, but the action still leaves
        // the server queue.
        var yaAplicada = await AccionAsync("CrearOt", new { vehiculoId, descripcion = "Repetida" });
        using (var db = bd.Crear()) // aplicada en una vuelta anterior cuyo acuse no llegó al servidor
            AppSyncService.AplicadasStore.Cargar(db).Anadir(yaAplicada.ToString());

        var sync = new AppSyncService(sp, sp.GetRequiredService<IConfiguration>());
        // In the second round nothing new is found, so the new order and the 1.5-hour entry each
        // exist only once.
        for (var vuelta = 0; vuelta < 2; vuelta++)
            using (var scope = sp.CreateScope())
                await sync.RecogerAsync(scope.ServiceProvider, scope.ServiceProvider.GetRequiredService<TallerDbContext>(), clave);

        Assert.Equal("[]", await host.Http.GetStringAsync($"/app-sync/{clave}/acciones"));
        using var db2 = bd.Crear();
        // Only the seeded order and the order from the first CrearOt exist.
        Assert.Equal(["Revisión", "Ruido en la dirección"], db2.OrdenesTrabajo.OrderBy(o => o.Id).Select(o => o.Descripcion).ToArray());
        var tiempo = Assert.Single(db2.RegistrosTiempo);
        // The time entry stays on the seeded order sent as ordenTrabajoId, not on the newly
        // created one, and its 1.5 manual hours appear as calculated hours.
        Assert.Equal((otId, operarioId, 1.5m), (tiempo.OrdenTrabajoId, tiempo.OperarioId, tiempo.HorasCalculadas));
    }
}
