using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.Sistema;

public class SistemaTests
{
    // Los comandos Guardar de Configuración y de Personal llevan avisos con MessageBox, que no cargan fuera de Windows:
    // esas pruebas siguen desde el servicio al que llaman, con lo que arma la pantalla.

    [Fact]
    public void Configuracion_guardada_se_ve_al_volver_a_abrir_la_ventana()
    {
        using var p = new ProgramaDePrueba();
        var vm = p.Crear<ConfiguracionTallerViewModel>();
        // On a fresh database the screen shows the defaults: hourly rate 45, SMTP port 587,
        // Verifactu mode Local and environment Preproduccion.
        Assert.Equal((45m, 587, "Local", "Preproduccion"), (vm.TarifaManoObra, vm.SmtpPort, vm.VerifactuModo, vm.VerifactuEntorno));

        var servicio = p.Crear<ConfiguracionTallerService>();
        var cfg = servicio.Obtener();
        (cfg.NombreTaller, cfg.NifCif, cfg.TarifaManoObra) = ("Talleres Ana", "B12345674", 52.5m);
        // Normalizar upper-cases the IBAN and drops the spaces, giving the
        // "ES9121000418450200051332" that the reopened screen shows.
        cfg.IBANTaller = ValidadorIban.Normalizar("es91 2100 0418 4502 0005 1332");
        (cfg.CitasOnlineActivas, cfg.CitasDiasLaborables) = (true, "1,2,3,4,6");
        servicio.Guardar(cfg);

        // A second view model reads its fields from the saved configuration, not from the first
        // instance.
        var otra = p.Crear<ConfiguracionTallerViewModel>();
        Assert.Equal(("Talleres Ana", "B12345674", "ES9121000418450200051332", 52.5m),
            (otra.NombreTaller, otra.NifCif, otra.IbanTaller, otra.TarifaManoObra));
        Assert.True(otra.CitasOnlineActivas && otra.CitasLunes && otra.CitasSabado && !otra.CitasViernes && !otra.CitasDomingo);
    }

    [Fact]
    public async Task Citas_online_sin_conexion_no_se_publican_ni_se_despublican()
    {
        // The appointment service's base URL is replaced with a loopback address, so publishing
        // cannot reach a server.
        using var p = new ProgramaDePrueba(ajustes: new() { ["CitasPublicas:UrlBase"] = $"http://127.0.0.1:{ProgramaDePrueba.PuertoLibre()}" });
        // Guardar con las citas activas (o su botón) publica con la clave de la licencia; sin licencia no se llama.
        Assert.Null(p.Crear<LicenciaService>().Info.Clave);
        var citas = p.Crear<CitasPublicasHttpService>();
        // When the service cannot be reached, publishing returns null and unpublishing returns
        // false rather than throwing.
        Assert.Null(await citas.PublicarDisponibilidadAsync("CLAVE-1", "Talleres Ana", "09:00", "19:00", 60, "1,2,3,4,5", 14));
        Assert.False(await citas.DespublicarDisponibilidadAsync("CLAVE-1"));
    }

    [Fact]
    public async Task App_movil_sin_licencia_no_sincroniza_ni_pide_el_secreto()
    {
        using var p = new ProgramaDePrueba();
        var servicio = p.Crear<ConfiguracionTallerService>();
        var cfg = servicio.Obtener();
        cfg.AppMovilActiva = true;
        servicio.Guardar(cfg);
        // Turning the mobile app on without a licence leaves sync off, and the reason given names
        // the missing sync secret.
        Assert.Contains("secreto de sincronización", p.Crear<AppSyncService>().MotivoSyncApagada());
        Assert.False(await p.Crear<LicenciaService>().RevalidarOnlineAsync());
    }

    // Lo que GuardarPersonaAsync manda al servicio. Un PersonalService nuevo en cada llamada: en ProgramaDePrueba
    // el TallerDbContext sale transitorio (cada repositorio el suyo) y uno reutilizado choca con lo que ya sigue.
    private static PersonaEdicion Edicion(PersonalViewModel vm) => new(
        vm.Seleccionada?.UsuarioId, vm.Seleccionada?.OperarioId, vm.Nombre, vm.DarAcceso, vm.NombreUsuario,
        string.IsNullOrWhiteSpace(vm.Password) ? null : vm.Password, vm.Rol,
        vm.DarAcceso ? Permisos.Serializar(vm.PermisosEditables.Where(c => c.Marcado).Select(c => c.Permiso)) : null,
        vm.EsOperario, vm.CostoHora, vm.PrecioHoraVenta, vm.HorasJornada);

    [Fact]
    public async Task Personal_alta_permisos_contrasena_y_baja_de_una_persona()
    {
        using var p = new ProgramaDePrueba();
        var vm = p.Crear<PersonalViewModel>();
        await vm.InicializarAsync();
        vm.NuevaPersonaCommand.Execute(null);
        (vm.Nombre, vm.DarAcceso, vm.NombreUsuario, vm.Password, vm.CostoHora) = ("Luis Gómez", true, "USUARIO", "clave1", 18m);
        vm.Rol = RolUsuario.Recepcionista;
        var nombreOcupado = await Assert.ThrowsAsync<InvalidOperationException>(() => p.Crear<PersonalService>().GuardarAsync(Edicion(vm)));
        Assert.Equal("Ese nombre de usuario ya está en uso.", nombreOcupado.Message);

        // With a free username the same edit is saved.
        vm.NombreUsuario = "luis";
        await p.Crear<PersonalService>().GuardarAsync(Edicion(vm));
        // Reloading and selecting the new person fills the form again: access and operario on, the
        // password box empty and the hourly cost kept.
        await vm.InicializarAsync();
        vm.Seleccionada = vm.Personas.Single(f => f.Nombre == "Luis Gómez");
        Assert.True(vm.DarAcceso && vm.EsOperario && vm.Password == "" && vm.CostoHora == 18m);
        var caja = vm.PermisosEditables.Single(c => c.Permiso == Permiso.Caja);
        // The Caja checkbox starts at the Recepcionista role's default.
        Assert.Equal(Permisos.DelRol(RolUsuario.Recepcionista).Contains(Permiso.Caja), caja.Marcado);

        // Flipping Caja moves the permissions away from the role default, and a new password is
        // set in the same save. Both are checked in the database below, and the reset password
        // also turns on DebeCambiarPassword.
        caja.Marcado = !caja.Marcado;
        vm.Password = "nueva2";
        await p.Crear<PersonalService>().GuardarAsync(Edicion(vm));
        using (var db = p.Db())
        {
            var u = db.Usuarios.Single(x => x.NombreUsuario == "luis");
            Assert.Equal(caja.Marcado, Permisos.Tiene(u, Permiso.Caja));
            Assert.True(UsuarioRepository.CoincideConPassword("nueva2", u.PasswordHash) && u.DebeCambiarPassword);
            // Con horas fichadas no se borra: se desactiva, y su acceso con ella.
            db.RegistrosTiempo.Add(new RegistroTiempo { OperarioId = u.OperarioId!.Value, HorasCalculadas = 2,
                OrdenTrabajo = new OrdenTrabajo { Vehiculo = new Vehiculo { Matricula = "1234BCD", Cliente = new Cliente { Nombre = "Ana" } } } });
            // The time record is built with its order, vehicle and client, so one SaveChanges
            // inserts the whole chain that links hours to this operario.
            db.SaveChanges();
        }

        await vm.InicializarAsync();
        // EliminarAsync returns false when the person is only deactivated. Both the user and the
        // operario row end up inactive.
        Assert.False(await p.Crear<PersonalService>().EliminarAsync(vm.Personas.Single(f => f.Nombre == "Luis Gómez")));
        using (var db = p.Db())
            Assert.False(db.Usuarios.Single(x => x.NombreUsuario == "luis").Activo || db.Operarios.Single(o => o.Nombre == "Luis Gómez").Activo);
    }

    [Fact]
    public async Task Usuarios_una_cuenta_desactivada_sigue_en_la_lista_y_se_vuelve_a_activar()
    {
        using var p = new ProgramaDePrueba();
        await p.Crear<UsuarioRepository>().CrearAsync(new Usuario { NombreUsuario = "luis", NombreCompleto = "Luis Gómez" }, "clave1");
        var vm = p.Crear<UsuariosViewModel>();
        await vm.InicializarAsync();
        vm.UsuarioSeleccionado = vm.Usuarios.Single(u => u.NombreUsuario == "luis");
        // The first toggle deactivates the account.
        await vm.ToggleActivoCommand.ExecuteAsync(null);

        // The selection is taken again from Usuarios, which still lists the deactivated account,
        // and the second toggle reactivates it.
        vm.UsuarioSeleccionado = vm.Usuarios.Single(u => u.NombreUsuario == "luis");
        await vm.ToggleActivoCommand.ExecuteAsync(null);
        Assert.Equal("Usuario activado.", vm.Mensaje);
        using var db = p.Db();
        Assert.True(db.Usuarios.Single(u => u.NombreUsuario == "luis").Activo);
    }

    [Fact]
    public async Task Migracion_importa_proveedores_y_facturas_historicas_con_sus_plantillas()
    {
        using var p = new ProgramaDePrueba();
        using (var db = p.Db()) { db.Clientes.Add(new Cliente { Nombre = "Ana Pérez" }); db.SaveChanges(); }
        // Los botones piden el fichero con un diálogo; la prueba rellena las plantillas y llama a lo que importan.
        var importacion = p.Crear<ImportacionService>();
        var proveedores = Path.Combine(p.Carpeta, "proveedores.csv");
        // The row follows the template's semicolon columns, and the fifth column ends up as the
        // supplier's Contacto.
        File.WriteAllText(proveedores, ImportacionService.PlantillaProveedoresCsv() + "Recambios Sur;B12345674;600111222;;Pepe;\r\n");
        var facturas = Path.Combine(p.Carpeta, "facturas.csv");
        // The second row has an unreadable date. It is reported as an error and skipped, while the
        // first row is imported.
        File.WriteAllText(facturas, ImportacionService.PlantillaFacturasHistoricasCsv()
            + "2019-001;15/03/2019;Ana Pérez;100,00;21,00;121,00;Pagada;Si\r\n"
            + "2019-002;sin fecha;Ana Pérez;10;2,1;12,1;;\r\n");

        var rp = await importacion.ImportarProveedoresAsync(proveedores);
        var rf = await importacion.ImportarFacturasHistoricasAsync(facturas);

        Assert.Equal((1, 1), (rp.Creados, rf.Creados));
        // The bad row is reported as Fila 3.
        Assert.Contains("Fila 3", Assert.Single(rf.Errores));
        using var db2 = p.Db();
        Assert.Equal("Pepe", db2.Proveedores.Single().Contacto);
        var f = db2.Facturas.Single();
        // The historic invoice is linked to the existing client by name, and its date is read as
        // day/month/year, so 15/03/2019 becomes 15 March 2019.
        Assert.Equal((true, 121m, new DateTime(2019, 3, 15), db2.Clientes.Single().Id), (f.EsHistorica, f.Total, f.FechaEmision, f.ClienteId));
        // Historic invoices get no chain hash.
        Assert.Null(f.HashActual);
    }

    [Fact]
    public async Task Puestos_con_servidor_inalcanzable_avisan_y_el_modo_red_va_a_SQL_Server()
    {
        using var p = new ProgramaDePrueba();
        var conexion = p.Crear<ConexionService>();
        var vm = p.Crear<ConfiguracionPuestosViewModel>();
        Assert.False(vm.EsModoRed);
        (vm.EsModoRed, vm.Servidor, vm.AutenticacionWindows, vm.Usuario, vm.Password) = (true, $"127.0.0.1,{ProgramaDePrueba.PuertoLibre()}", false, "sa", "clave");
        await vm.ProbarCommand.ExecuteAsync(null);
        Assert.StartsWith("✗ No se pudo conectar", vm.Mensaje);

        // «Guardar y preparar» avisa con un MessageBox si la base local tiene datos: tras probar y preparar el servidor, guarda esto.
        conexion.Guardar(new ConexionConfig { Modo = "Red", Servidor = vm.Servidor, BaseDatos = vm.BaseDatos,
            AutenticacionWindows = false, Usuario = vm.Usuario, Password = vm.Password });
        // Passing null builds the connection string from the configuration just saved, here in
        // network mode.
        var cadena = conexion.ConnectionStringEfectiva(null);
        Assert.True(ConexionService.EsSqlServer(cadena));
        Assert.Contains($"Initial Catalog={vm.BaseDatos};", cadena);
        Assert.Contains("Password=clave", cadena);
        // Preparar el servidor aplica las migraciones de SQL Server (MigracionesPorProveedor), no las de SQLite.
        using (var servidor = new TallerDbContext(new DbContextOptionsBuilder<TallerDbContext>().UseSqlServer(cadena).Options))
        {
            // Getting the migrations assembly only reads the context's model setup and opens no
            // connection to the unreachable server.
            var migraciones = servidor.GetService<IMigrationsAssembly>().Migrations.Values;
            Assert.Contains(migraciones, t => t.Namespace == "Taller.Data.Migrations.SqlServer");
            Assert.DoesNotContain(migraciones, t => t.Namespace == "Taller.Data.Migrations.Sqlite");
        }
        // En red, las copias son cosa del servidor.
        var copias = p.Crear<BackupService>();
        Assert.True(copias.EsModoSqlServer);
        // With SQL Server the local backup refuses to run and returns ok = false.
        Assert.False(copias.HacerCopiaAhora().ok);
    }

    [Fact]
    public async Task Diagnostico_comprueba_la_base_y_el_informe_lleva_los_registros_de_error()
    {
        using var p = new ProgramaDePrueba(ajustes: new() { ["Aprobaciones:UrlBase"] = $"http://127.0.0.1:{ProgramaDePrueba.PuertoLibre()}" });
        // The log lives in the shared data folder and is deleted in finally, so the marker line
        // does not reach other runs.
        var log = Path.Combine(CarpetaDatos.Raiz(), "task_errors.log");
        var vm = p.Crear<DiagnosticoSistemaViewModel>();
        // Waiting for the check started on open keeps it from running at the same time as the
        // explicit check below.
        await ProgramaDePrueba.Cola();   // la comprobación que lanza al abrirse
        try
        {
            File.AppendAllText(log, "fallo-de-prueba-diagnostico\n");
            await vm.ComprobarCommand.ExecuteAsync(null);
            Assert.Equal(("ok", "Conecta correctamente."), vm.Chequeos.Where(c => c.Nombre == "Base de datos").Select(c => (c.Estado, c.Detalle)).Single());
            Assert.Equal("aviso", vm.Chequeos.Single(c => c.Nombre == "Reloj del equipo").Estado);
            Assert.DoesNotContain(vm.Chequeos, c => c.Estado == "error");
            Assert.StartsWith("Todo funciona", vm.Resumen);
            // Exportar el informe pide antes dónde guardarlo: lo que escribe es GenerarInforme.
            Assert.Contains("fallo-de-prueba-diagnostico", p.Crear<DiagnosticoSistemaService>().GenerarInforme());
        }
        finally { File.Delete(log); }
    }

    [Fact]
    public async Task Empezar_de_cero_pide_escribir_BORRAR_y_no_borra_facturas_emitidas()
    {
        using var p = new ProgramaDePrueba();
        var vm = p.Crear<CopiasSeguridadViewModel>();
        // With no confirmation text the command cannot run.
        Assert.False(vm.EmpezarDeCeroCommand.CanExecute(null));
        // Surrounding spaces and lower case are accepted: " borrar " enables the command.
        vm.TextoConfirmacion = " borrar ";
        Assert.True(vm.EmpezarDeCeroCommand.CanExecute(null));

        // An invoice with a hash counts as issued.
        using (var db = p.Db()) { db.Facturas.Add(new Factura { Numero = "F-1", HashActual = "ABC" }); db.SaveChanges(); }
        // Tras la confirmación (MessageBox) y la copia previa, el comando llama a este borrado.
        await Assert.ThrowsAsync<InvalidOperationException>(() => p.Crear<ResetDatosService>().BorrarDatosDeTrabajoAsync());
        using (var db = p.Db()) Assert.Single(db.Facturas);
    }
}
