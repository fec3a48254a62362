/*
 * Runs LicenciaService and ActualizacionService against the substitute servers. One test covers a
 * refused activation that leaves the trial running. The other covers an update check and an
 * installer download over https that is checked by hash. For the duration of the download test a
 * self-signed certificate sits in the current user's root store, and a lock file makes concurrent
 * runs take turns.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Taller.App.Services;

namespace Taller.Tests.Hosts;

public class LicenciaYActualizacionTests
{
    [Fact]
    public async Task J08_la_activacion_se_rechaza_con_el_mensaje_del_servidor_y_sigue_la_prueba_de_14_dias()
    {
        await using var host = await Anfitrion.ArrancarAsync();
        // A new, empty folder holds no stored licence, so the trial starts with all 14 days left.
        var licencia = new LicenciaService(host.Configuracion(), Directory.CreateTempSubdirectory("licencia-").FullName);
        Assert.True(licencia.EnPeriodoDePrueba);
        Assert.Equal(14, licencia.DiasPruebaRestantes);

        // Fallo sin importancia: falta el email; ni se llega a preguntar al servidor.
        Assert.Equal((false, "Introduce la clave de licencia y el email."), await licencia.ActivarAsync("abcd-1234", " "));

        // The server message shows ABCD-1234, so the key was sent trimmed and upper-cased. After
        // the rejection no key is stored, the trial banner shows, and WhatsApp stays locked.
        var (ok, mensaje) = await licencia.ActivarAsync(" abcd-1234 ", "taller@example.com");

        Assert.False(ok);
        Assert.Contains("ABCD-1234 no corresponde a ninguna licencia", mensaje);
        Assert.Equal(EstadoLicencia.NoActivada, licencia.Info.Estado);
        Assert.Null(licencia.Info.Clave);
        Assert.True(licencia.MostrarBanner);
        Assert.Contains("quedan 14 día(s)", licencia.MensajeBanner);
        Assert.False(licencia.TieneFuncion(Funcionalidad.WhatsApp));
        Assert.Equal(EstadoLicencia.NoActivada, await licencia.ComprobarAlIniciarAsync());
    }

    [Fact]
    public async Task J11_comprueba_la_version_mas_nueva_y_la_descarga_comprobando_su_hash()
    {
        // El almacén raíz del usuario (en su carpeta personal) es el mismo para dos ejecuciones de la suite a la vez:
        // si la otra añade o quita su certificado mientras tanto, la conexión TLS de esta falla. Se usa por turnos.
        FileStream? turno = null;
        // While another run holds the file, FileShare.None makes the open fail with IOException,
        // and the loop retries every 100 ms. The handle is kept until the test ends.
        while (turno is null)
            try { turno = new FileStream(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ordenmotor-pruebas-raiz.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { await Task.Delay(100); }
        using var _ = turno;
        using var cert = Anfitrion.CertificadoLocal();
        using var raiz = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        raiz.Open(OpenFlags.ReadWrite);
        // The certificate is added so the https download from the self-signed host validates, and
        // finally removes it even when an assertion fails.
        raiz.Add(cert);
        try
        {
            await using var host = await Anfitrion.ArrancarAsync(cert);
            var carpeta = Directory.CreateDirectory(Path.Combine(host.Datos, "instaladores")).FullName;
            // With installers 9.1.0 and 9.10.0 present, the check must announce 9.10.0, with the
            // notes taken from the .txt file beside it.
            File.WriteAllBytes(Path.Combine(carpeta, "AlneNix-Setup-9.1.0.exe"), [1, 2, 3]);
            File.WriteAllBytes(Path.Combine(carpeta, "AlneNix-Setup-9.10.0.exe"), [4, 5, 6]);
            File.WriteAllText(Path.Combine(carpeta, "AlneNix-Setup-9.10.0.txt"), "Mejoras en la agenda");
            var svc = new ActualizacionService(host.Configuracion());

            var info = await svc.ComprobarAsync();
            Assert.NotNull(info);
            Assert.Equal("9.10.0", info.Version);
            Assert.Equal("Mejoras en la agenda", info.Notas);
            Assert.StartsWith(host.UrlHttps!, info.UrlDescarga);

            // Fallo sin importancia: el instalador publicado cambia después de anunciarlo; el hash ya no cuadra.
            File.WriteAllBytes(Path.Combine(carpeta, "AlneNix-Setup-9.10.0.exe"), [4, 5, 6, 7]);
            var (ok, error) = await svc.DescargarInstaladorAsync(info);
            Assert.False(ok);
            Assert.Contains("no coincide con la publicada", error);

            // Checking again picks up the hash of the changed file, so the same download now
            // matches.
            info = await svc.ComprobarAsync();
            var (ok2, ruta) = await svc.DescargarInstaladorAsync(info!);
            Assert.True(ok2, ruta);
            Assert.Equal([4, 5, 6, 7], File.ReadAllBytes(ruta));
            File.Delete(ruta);
        }
        finally { raiz.Remove(cert); }
    }
}
