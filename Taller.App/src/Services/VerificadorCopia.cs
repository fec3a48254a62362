using System.IO;
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Taller.Data;

namespace Taller.App.Services;

/// <summary>Comprobaciones de las copias de seguridad antes de darlas por buenas.</summary>
public static class VerificadorCopia
{
    /// <summary>Genera la copia en un archivo temporal y la comprueba antes de dejarla en su ruta final.
    /// Si la comprobación falla, la copia no llega a sustituir a nada.</summary>
    public static void CrearYVerificar(string rutaFinal, Action<string> generarEn)
    {
        // Generation and the check both run on the temporary file, so a failure in either throws
        // before anything reaches rutaFinal.
        EscrituraAtomica.Generar(rutaFinal, temporal =>
        {
            generarEn(temporal);
            ComprobarQueSirve(temporal);
        });
    }

    /// <summary>Que la copia contiene la base de datos, que no está vacía y que se puede leer entera:
    /// no basta con que el zip se abra.</summary>
    private static void ComprobarQueSirve(string ruta)
    {
        using var archivo = ZipFile.OpenRead(ruta);
        var entrada = archivo.GetEntry("taller.db");
        if (entrada is null)
            throw new IOException("La copia no contiene la base de datos: no serviría para restaurar.");
        if (entrada.Length == 0)
            throw new IOException("La base de datos dentro de la copia está vacía.");
        using var flujo = entrada.Open();
        // Reading every byte forces full decompression, so a truncated or corrupt entry fails now
        // rather than during a restore.
        flujo.CopyTo(Stream.Null);
    }
}
