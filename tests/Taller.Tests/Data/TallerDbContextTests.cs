/*
 * Tests of the database context itself: the test database is fully migrated, a client saved with
 * its vehicles can be read back in another context, Version enforces optimistic concurrency, and
 * one work order cannot be linked to two invoices.
 */
using Microsoft.EntityFrameworkCore;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.Data;

public class TallerDbContextTests
{
    [Fact]
    public async Task Base_migrada_guarda_y_lee_un_cliente_con_su_vehiculo()
    {
        using var bd = new BaseDePrueba();
        using (var db = bd.Crear())
        {
            Assert.Empty(db.Database.GetPendingMigrations());
            // Pins the newest applied migration, so adding a migration means updating this name.
            Assert.Equal("20260211044104_AddProductoFields", db.Database.GetAppliedMigrations().Last());
            await new ClienteRepository(db).CrearAsync(new Cliente
            {
                Nombre = "Ana Pérez",
                Vehiculos = { new Vehiculo { Matricula = "1234BCD", Marca = "Seat" } }
            });
        }
        using (var db = bd.Crear())
        {
            // BuscarAsync finds the client from a fragment of the name, and ObtenerAsync loads the
            // vehicles that CrearAsync saved through the navigation.
            var cliente = Assert.Single(await new ClienteRepository(db).BuscarAsync("Ana"));
            var leido = await new ClienteRepository(db).ObtenerAsync(cliente.Id);
            Assert.Equal("1234BCD", Assert.Single(leido!.Vehiculos).Matricula);
        }
    }

    [Fact]
    public async Task Guardar_con_una_version_vieja_choca_por_concurrencia()
    {
        using var bd = new BaseDePrueba();
        int id;
        using (var db = bd.Crear()) id = (await new ClienteRepository(db).CrearAsync(new Cliente { Nombre = "Luis" })).Id;

        using (var db = bd.Crear())
        {
            var c = (await db.Clientes.FindAsync(id))!;
            c.Telefono = "600000001";
            // Passing the version the row was read with lets the update through and raises Version
            // from 0 to 1.
            await new ClienteRepository(db).ActualizarAsync(c, versionOriginal: 0);
            Assert.Equal(1, c.Version);
        }
        using (var db = bd.Crear())
        {
            var c = (await db.Clientes.FindAsync(id))!;
            c.Telefono = "600000002";
            // This context read the row at version 1, but declaring 0 as the original makes the
            // update's version check fail, so EF raises DbUpdateConcurrencyException.
            await Assert.ThrowsAsync<DbUpdateConcurrencyException>(
                () => new ClienteRepository(db).ActualizarAsync(c, versionOriginal: 0));
        }
    }

    [Fact]
    public async Task Una_OT_solo_puede_estar_viva_en_una_factura()
    {
        using var bd = new BaseDePrueba();
        using var db = bd.Crear();
        var vehiculo = new Vehiculo { Matricula = "0000AAA", Cliente = new Cliente { Nombre = "Marta" } };
        var ot = new OrdenTrabajo { Vehiculo = vehiculo, Descripcion = "Revisión" };
        db.OrdenesTrabajo.Add(ot);
        db.Facturas.Add(new Factura { Numero = "F-1", OrdenesTrabajo = { new FacturaOrdenTrabajo { OrdenTrabajo = ot } } });
        await db.SaveChangesAsync();

        db.Facturas.Add(new Factura { Numero = "F-2", OrdenesTrabajo = { new FacturaOrdenTrabajo { OrdenTrabajo = ot } } });
        // The database rejects a second link for the same order. The inner message names the
        // FacturasOrdenesTrabajo table, which places the constraint on that join table.
        var ex = await Assert.ThrowsAsync<DbUpdateException>(() => db.SaveChangesAsync());
        Assert.Contains("FacturasOrdenesTrabajo", ex.InnerException!.Message);
    }
}
