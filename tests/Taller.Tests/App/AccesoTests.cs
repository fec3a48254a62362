/*
 * Checks login, password change and first-run setup through a ProgramaDePrueba instance. Each test
 * opens its own ProgramaDePrueba inside a using, and gets the repository or view model from
 * p.Crear. The lockout test empties Usuarios so the admin seed runs. It then fails login
 * MaxIntentosFallidos times and reads the account back through a fresh repository to check the
 * lock.
 */
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.Data;

namespace Taller.Tests.App;

/// <summary>
/// Arranque y acceso. El inicio de sesión y el cambio de contraseña reciben PasswordBox (WPF, que no
/// carga aquí): se prueban desde el repositorio al que llaman, como lo llama su view model.
/// </summary>
public class AccesoTests
{
    [Fact]
    public async Task El_admin_sembrado_entra_y_seis_fallos_bloquean_la_cuenta()
    {
        using var p = new ProgramaDePrueba();
        var repo = p.Crear<UsuarioRepository>();
        // Clearing every user first is what lets SeedAdminSiVacioAsync create the admin, since the
        // fixture already holds p.Usuario.
        using (var db = p.Db()) { db.Usuarios.RemoveRange(db.Usuarios); db.SaveChanges(); }
        await repo.SeedAdminSiVacioAsync();

        var admin = await repo.AutenticarAsync("admin", "admin");
        Assert.True(admin!.DebeCambiarPassword);

        // Each wrong password returns null, and enough of them in a row must leave the account
        // locked.
        for (var i = 0; i < UsuarioRepository.MaxIntentosFallidos; i++)
            Assert.Null(await repo.AutenticarAsync("admin", "mala"));
        // A new repository reads the stored account, so the lock is checked as saved. Single holds
        // because the table was emptied before seeding.
        var cuenta = (await p.Crear<UsuarioRepository>().ListarAsync(incluirInactivos: false)).Single();
        Assert.True(UsuarioRepository.MinutosBloqueoRestantes(cuenta) > 0);
        // The correct password is refused while the lock lasts.
        Assert.Null(await repo.AutenticarAsync("admin", "admin")); // bloqueada aunque acierte
    }

    [Fact]
    public async Task La_contrasena_cambiada_es_la_que_vale_al_entrar()
    {
        using var p = new ProgramaDePrueba();
        var repo = p.Crear<UsuarioRepository>();
        await repo.CambiarPasswordAsync(p.Usuario.Id, "nueva-clave-1");

        Assert.NotNull(await repo.AutenticarAsync("usuario", "nueva-clave-1"));
        Assert.Null(await repo.AutenticarAsync("usuario", "otra"));
    }

    [Fact]
    public void La_bienvenida_guarda_el_nombre_del_taller_y_no_vuelve_a_salir()
    {
        using var p = new ProgramaDePrueba();
        var vm = p.Crear<BienvenidaViewModel>();
        // An empty name must leave Completado false and put an explanation in Mensaje.
        vm.NombreTaller = "";
        vm.GuardarCommand.Execute(null);
        Assert.False(vm.Completado);
        Assert.NotEmpty(vm.Mensaje);

        vm.NombreTaller = "Talleres Ana";
        vm.GuardarCommand.Execute(null);

        // A separate settings service from the fixture confirms that the name was persisted, not
        // just held by the view model.
        var config = p.Crear<ConfiguracionTallerService>();
        Assert.True(vm.Completado);
        Assert.True(config.ConfiguracionGuardada);
        Assert.Equal("Talleres Ana", config.Obtener().NombreTaller);
    }
}
