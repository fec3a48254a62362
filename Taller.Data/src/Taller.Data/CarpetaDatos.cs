/*
 * Resolves and creates the per-user data folder under the roaming AppData directory, converts
 * stored paths between absolute and root-relative forms, and copies data once from the older
 * folder into the new one. ARelativa and AAbsoluta undo each other for paths under the root. Every
 * path helper goes through Raiz, which creates the folder on each call.
 */
using System;
using System.IO;
using System.Linq;

namespace Taller.Data;

public static class CarpetaDatos
{
    private const string CarpetaVieja = "TallerApp";

    private static readonly string[] FicherosBase = new[] { "taller.db", "taller.db-wal", "taller.db-shm" };

    private static readonly string[] Subcarpetas = new[] { "imagenes_ot", "facturas", "stock_qr", "informes", "documentos" };

    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// A path inside the root comes back relative, so root\facturas\f1.pdf becomes facturas\f1.pdf.
    /// A path outside the root, or one that fails to resolve, is returned unchanged.
    /// </summary>
    public static string ARelativa(string rutaAbsoluta)
    {
        try
        {
            string raiz = Path.GetFullPath(Raiz());
            string ruta = Path.GetFullPath(rutaAbsoluta);
            return ruta.StartsWith(raiz, StringComparison.OrdinalIgnoreCase) ? Path.GetRelativePath(raiz, ruta) : rutaAbsoluta;
        }
        catch
        {
            return rutaAbsoluta;
        }
    }

    /// <summary>
    /// Null or blank input is returned as given. Rooted paths pass through, so absolute values that
    /// ARelativa kept for paths outside the root still resolve.
    /// </summary>
    public static string? AAbsoluta(string? rutaGuardada)
    {
        if (string.IsNullOrWhiteSpace(rutaGuardada))
        {
            return rutaGuardada;
        }
        try
        {
            return Path.IsPathRooted(rutaGuardada) ? rutaGuardada : Path.Combine(Raiz(), rutaGuardada);
        }
        catch
        {
            return rutaGuardada;
        }
    }

    public static string Raiz()
    {
        string carpeta = Path.Combine(AppData, "OrdenMotor");
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    /// <summary>
    /// Appends the parts under the root and creates the whole chain, so callers can write into the
    /// result directly.
    /// </summary>
    public static string Sub(params string[] partes)
    {
        string carpeta = Path.Combine(new[] { Raiz() }.Concat(partes).ToArray());
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    public static bool MigrarCarpetaViejaSiHace()
    {
        return MigrarEntre(Path.Combine(AppData, CarpetaVieja), Path.Combine(AppData, "OrdenMotor"));
    }

    /// <summary>
    /// The marker file makes this run once: after a successful copy, later calls return false, as
    /// they also do when the old folder has no database. Files already in the new folder are
    /// renamed aside before copying so they are kept. The old folder is only read.
    /// </summary>
    internal static bool MigrarEntre(string vieja, string nueva)
    {
        string marcaMigrado = Path.Combine(nueva, ".migrado-desde-tallerapp");
        if (File.Exists(marcaMigrado))
        {
            return false;
        }
        if (!File.Exists(Path.Combine(vieja, "taller.db")))
        {
            return false;
        }
        Directory.CreateDirectory(nueva);
        foreach (string fichero in FicherosBase)
        {
            ApartarSiExiste(Path.Combine(nueva, fichero));
        }
        foreach (string fichero in FicherosBase)
        {
            string origen = Path.Combine(vieja, fichero);
            if (File.Exists(origen))
            {
                File.Copy(origen, Path.Combine(nueva, fichero), overwrite: true);
            }
        }
        foreach (string subcarpeta in Subcarpetas)
        {
            string origen = Path.Combine(vieja, subcarpeta);
            if (Directory.Exists(origen))
            {
                CopiarDirectorio(origen, Path.Combine(nueva, subcarpeta));
            }
        }
        File.WriteAllText(marcaMigrado, "Datos traídos de TallerApp. La carpeta vieja se deja como respaldo.");
        return true;
    }

    /// <summary>
    /// Picks the first free name. If taller.db.reemplazado already exists, taller.db moves to
    /// taller.db.reemplazado-1, then -2 and so on.
    /// </summary>
    private static void ApartarSiExiste(string ruta)
    {
        if (File.Exists(ruta))
        {
            string apartado = ruta + ".reemplazado";
            int n = 1;
            while (File.Exists(apartado))
            {
                apartado = $"{ruta}.reemplazado-{n++}";
            }
            File.Move(ruta, apartado);
        }
    }

    /// <summary>
    /// Rebuilds the relative layout of every nested file and overwrites same-named files in the
    /// destination. Directories with no files are not created.
    /// </summary>
    private static void CopiarDirectorio(string origen, string destino)
    {
        Directory.CreateDirectory(destino);
        foreach (string item in Directory.EnumerateFiles(origen, "*", SearchOption.AllDirectories))
        {
            string relativa = Path.GetRelativePath(origen, item);
            string copia = Path.Combine(destino, relativa);
            Directory.CreateDirectory(Path.GetDirectoryName(copia));
            File.Copy(item, copia, overwrite: true);
        }
    }
}
