using Microsoft.EntityFrameworkCore;
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.Data;
using Taller.Domain;

namespace Taller.Tests.Sistema;

/// <summary>
/// Las copias trabajan sobre la base de la carpeta de datos del programa (en .ci/run, un XDG_CONFIG_HOME propio
/// de la ejecución). Van juntas en una clase para no pisarse entre ellas, y dejan la carpeta como la encontraron.
/// Restaurar devuelve a la carpeta las fotos de OT de la copia: no corren a la vez que las de OT, que las borran (J36).
/// </summary>
[Collection("Carpeta de datos")]
public class CopiasTests : IDisposable
{
    /// <summary>
    /// This is the program's real data path, not a test base, which is why these tests run in their
    /// own collection.
    /// </summary>
    private static readonly string Base = TallerDbContext.DefaultDbPath();

    private static TallerDbContext Abrir()
        => new(new DbContextOptionsBuilder<TallerDbContext>().UseSqlite($"Data Source={Base};Pooling=False").Options);

    private static void BaseConCliente(string nombre)
    {
        using var db = Abrir();
        // Migrate creates the schema when the file is new.
        db.Database.Migrate();
        db.Clientes.Add(new Cliente { Nombre = nombre });
        db.SaveChanges();
    }

    private static void AnadirCliente(string nombre)
    {
        using var db = Abrir();
        db.Clientes.Add(new Cliente { Nombre = nombre });
        db.SaveChanges();
    }

    private static string[] Clientes()
    {
        using var db = Abrir();
        return db.Clientes.Select(c => c.Nombre).ToArray();
    }

    public void Dispose()
    {
        // Removes every taller* file in the data root and every backup, so the next test starts
        // with no base and no copies.
        var carpeta = CarpetaDatos.Raiz();
        foreach (var f in Directory.GetFiles(carpeta, "taller*").Concat(Directory.GetFiles(CarpetaDatos.Sub("backups"))))
            File.Delete(f);
    }

    [Fact]
    public async Task Copia_hecha_ahora_sale_en_la_lista_y_se_restaura_al_arrancar()
    {
        using var p = new ProgramaDePrueba();
        BaseConCliente("Antes de la copia");
        var vm = p.Crear<CopiasSeguridadViewModel>();
        // Existing copies are noted so the new one can be found by difference.
        var antes = vm.Copias.Select(c => c.Ruta).ToList();

        await vm.HacerCopiaAhoraCommand.ExecuteAsync(null);
        Assert.StartsWith("✓ Copia de seguridad hecha", vm.Mensaje);
        var copia = Assert.Single(vm.Copias, c => !antes.Contains(c.Ruta));
        Assert.True(copia.EsUtilizable && vm.CopiaReciente);

        // Added after the copy, so it must be gone once the copy is restored.
        AnadirCliente("Después de la copia");
        // «Restaurar» confirma antes con un MessageBox; luego llama a esto, y la copia se aplica al volver a arrancar.
        var (ok, _) = await p.Crear<BackupService>().RestaurarDesdeArchivoAsync(copia.Ruta);
        Assert.True(ok);
        // Applies the pending restore as startup would. Afterwards only the client from before the
        // copy remains.
        Assert.True(RestauracionAlArranque.AplicarSiHay(Base));
        Assert.Equal(["Antes de la copia"], Clientes());
    }

    [Fact]
    public async Task La_copia_se_replica_en_la_carpeta_secundaria()
    {
        using var p = new ProgramaDePrueba();
        BaseConCliente("Ana");
        // Lo que guarda «Elegir carpeta» tras su diálogo.
        var secundaria = Path.Combine(p.Carpeta, "nas");
        var config = p.Crear<ConfiguracionTallerService>();
        var cfg = config.Obtener();
        cfg.CarpetaCopiasSecundaria = secundaria;
        config.Guardar(cfg);

        var vm = p.Crear<CopiasSeguridadViewModel>();
        Assert.Equal(secundaria, vm.CarpetaSecundaria);
        await vm.HacerCopiaAhoraCommand.ExecuteAsync(null);
        // The secondary folder holds exactly the newest copy, under the same name.
        Assert.Equal(vm.Copias.First().Nombre, Path.GetFileName(Assert.Single(Directory.GetFiles(secundaria))));
    }

    [Fact]
    public void Copia_en_un_archivo_elegido_y_restaurar_desde_un_archivo()
    {
        using var p = new ProgramaDePrueba();
        BaseConCliente("En el USB");
        // Los botones de Configuración piden la ruta con un diálogo y llaman a esto con ella.
        var zip = Path.Combine(p.Carpeta, "usb.zip");
        Assert.True(p.Crear<BackupService>().GuardarCopiaEn(zip).ok);

        var otro = Path.Combine(p.Carpeta, "notas.zip");
        // A file that is not a copy makes ValidarCandidata throw InvalidOperationException.
        File.WriteAllText(otro, "no es una copia");
        Assert.Throws<InvalidOperationException>(() => RestauracionAlArranque.ValidarCandidata(otro));

        AnadirCliente("Nuevo");
        // A real copy passes validation, is left pending and is applied as on startup.
        RestauracionAlArranque.ValidarCandidata(zip);
        RestauracionAlArranque.DejarPendiente(zip, Base);
        Assert.True(RestauracionAlArranque.AplicarSiHay(Base));
        Assert.Equal(["En el USB"], Clientes());
    }
}
