using System;
using System.IO;
using System.Linq;

namespace Taller.Data;

public static class CarpetaDatos
{
    private const string CarpetaVieja = "TallerApp";

    private static readonly string[] FicherosBase = new string[3] { "taller.db", "taller.db-wal", "taller.db-shm" };

    private static readonly string[] Subcarpetas = new string[5] { "imagenes_ot", "facturas", "stock_qr", "informes", "documentos" };

    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public static string ARelativa(string rutaAbsoluta)
    {
        try
        {
            string fullPath = Path.GetFullPath(Raiz());
            string fullPath2 = Path.GetFullPath(rutaAbsoluta);
            return fullPath2.StartsWith(fullPath, StringComparison.OrdinalIgnoreCase) ? Path.GetRelativePath(fullPath, fullPath2) : rutaAbsoluta;
        }
        catch
        {
            return rutaAbsoluta;
        }
    }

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
        string text = Path.Combine(AppData, "OrdenMotor");
        Directory.CreateDirectory(text);
        return text;
    }

    public static string Sub(params string[] partes)
    {
        string text = Path.Combine(new string[1] { Raiz() }.Concat(partes).ToArray());
        Directory.CreateDirectory(text);
        return text;
    }

    public static bool MigrarCarpetaViejaSiHace()
    {
        return MigrarEntre(Path.Combine(AppData, CarpetaVieja), Path.Combine(AppData, "OrdenMotor"));
    }

    internal static bool MigrarEntre(string vieja, string nueva)
    {
        string text = Path.Combine(nueva, ".migrado-desde-tallerapp");
        if (File.Exists(text))
        {
            return false;
        }
        if (!File.Exists(Path.Combine(vieja, "taller.db")))
        {
            return false;
        }
        Directory.CreateDirectory(nueva);
        string[] ficherosBase = FicherosBase;
        foreach (string ruta in ficherosBase)
        {
            ApartarSiExiste(Path.Combine(nueva, ruta));
        }
        string[] ficherosBase2 = FicherosBase;
        foreach (string text2 in ficherosBase2)
        {
            string text3 = Path.Combine(vieja, text2);
            if (File.Exists(text3))
            {
                File.Copy(text3, Path.Combine(nueva, text2), overwrite: true);
            }
        }
        string[] subcarpetas = Subcarpetas;
        foreach (string text4 in subcarpetas)
        {
            string text5 = Path.Combine(vieja, text4);
            if (Directory.Exists(text5))
            {
                CopiarDirectorio(text5, Path.Combine(nueva, text4));
            }
        }
        File.WriteAllText(text, "Datos traídos de TallerApp. La carpeta vieja se deja como respaldo.");
        return true;
    }

    private static void ApartarSiExiste(string ruta)
    {
        if (File.Exists(ruta))
        {
            string text = ruta + ".reemplazado";
            int num = 1;
            while (File.Exists(text))
            {
                text = $"{ruta}.reemplazado-{num++}";
            }
            File.Move(ruta, text);
        }
    }

    private static void CopiarDirectorio(string origen, string destino)
    {
        Directory.CreateDirectory(destino);
        foreach (string item in Directory.EnumerateFiles(origen, "*", SearchOption.AllDirectories))
        {
            string relativePath = Path.GetRelativePath(origen, item);
            string text = Path.Combine(destino, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(text));
            File.Copy(item, text, overwrite: true);
        }
    }
}
