/*
 * Checks that names set in one place match the names read in another: role permissions against the
 * menu sections, and OT states against the dashboard counters. Each Theory row joins, with spaces,
 * the Menu permissions that SessionService.Puede grants after IniciarSesion with that role. The
 * dashboard test builds DashboardViewModel by hand on a single context, with real repositories. It
 * uses a temp folder for the settings and workstation files and an empty IConfiguration.
 */
using Microsoft.Extensions.Configuration;
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.App;

/// <summary>Los nombres de permisos, roles y estados que una parte pone son los que otra lee.</summary>
public class VocabularioEnumsTests
{
    // Los permisos con los que MainWindow.AplicarRol enseña cada sección del menú.
    private static readonly Permiso[] Menu =
    [
        Permiso.Dashboard, Permiso.EntradaRapida, Permiso.Clientes, Permiso.Facturacion, Permiso.Tpv, Permiso.Stock,
        Permiso.Compras, Permiso.Agenda, Permiso.VehiculosSustitucion, Permiso.ControlTiempos, Permiso.Caja,
        Permiso.Informes, Permiso.HerramientasSistema, Permiso.Configuracion, Permiso.Operarios,
    ];

    [Theory]
    [InlineData(RolUsuario.Jefe, "Dashboard EntradaRapida Clientes Facturacion Tpv Stock Compras Agenda VehiculosSustitucion ControlTiempos Caja Informes HerramientasSistema Configuracion Operarios")]
    [InlineData(RolUsuario.Recepcionista, "Dashboard EntradaRapida Clientes Facturacion Tpv Agenda VehiculosSustitucion ControlTiempos Caja Operarios")]
    [InlineData(RolUsuario.Mecanico, "Tpv ControlTiempos")]
    public void Cada_rol_abre_las_secciones_del_menu_de_su_juego_de_permisos(RolUsuario rol, string secciones)
    {
        var sesion = new SessionService();
        sesion.IniciarSesion(new Usuario { NombreUsuario = "u", Rol = rol });
        // Where keeps Menu's order, so the expected string must list sections in that order. A
        // Mecanico, for example, yields only "Tpv ControlTiempos".
        Assert.Equal(secciones, string.Join(' ', Menu.Where(sesion.Puede)));
    }

    [Fact]
    public async Task Una_OT_pasada_a_finalizada_cuenta_como_finalizada_en_el_panel()
    {
        using var bd = new BaseDePrueba();
        using var db = bd.Crear();
        var movimientos = new MovimientoStockRepository(db);
        var otRepo = new OrdenTrabajoRepository(db, movimientos);
        var ot = await otRepo.CrearAsync(new OrdenTrabajo
        {
            Vehiculo = new Vehiculo { Matricula = "1234BCD", Cliente = new Cliente { Nombre = "Ana" } }, Descripcion = "Frenos"
        }, "jefe");
        // The OT goes straight to Finalizado, and the panel must count it as finished and not yet
        // billed, not as in progress.
        Assert.True(await otRepo.CambiarEstadoAsync(ot.Id, EstadoOT.Finalizado, "jefe"));

        // CreateTempSubdirectory keeps cfg.json, puestos.json and the licence folder apart from
        // other tests.
        var carpeta = Directory.CreateTempSubdirectory().FullName;
        var config = new ConfigurationBuilder().Build();
        var cfgTaller = new ConfiguracionTallerService(Path.Combine(carpeta, "cfg.json"));
        var panel = new DashboardViewModel(db, otRepo, new FacturaRepository(db, otRepo, movimientos), new VehiculoRepository(db),
            new ArticuloRepository(db, movimientos), cfgTaller,
            new BackupService(new ConexionService(Path.Combine(carpeta, "puestos.json")), cfgTaller, new LicenciaService(config, carpeta), config));
        // The counters are read only after the panel's load has finished.
        await panel.Cargando;

        Assert.Equal(1, panel.OtsFinalizadasSinFacturar);
        Assert.Equal(0, panel.OtsEnCurso);
    }
}
