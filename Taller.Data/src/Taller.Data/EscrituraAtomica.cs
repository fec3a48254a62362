namespace Taller.Data;

/// <summary>Escritura atómica de ficheros: el documento se escribe en un
/// temporal de la MISMA carpeta y solo al completarse se sustituye el fichero
/// final. Un fallo a mitad deja intacto lo que había: nunca un fichero final
/// vacío o a medias.</summary>
public static class EscrituraAtomica
{
    // HResult de ERROR_SHARING_VIOLATION: el fichero destino está abierto en
    // otro programa.
    private const int FicheroEnUso = unchecked((int)0x80070020);

    /// <summary>Mueve el temporal sobre el definitivo. Si el movimiento falla
    /// por acceso denegado y el destino está abierto en otro programa, se da
    /// un error comprensible en lugar del de permisos.</summary>
    private static void Sustituir(string temporal, string rutaFinal)
    {
        try
        {
            File.Move(temporal, rutaFinal, overwrite: true);
        }
        catch (UnauthorizedAccessException ex) when (DestinoEnUso(rutaFinal))
        {
            // The sharing-violation HResult goes on the new exception so callers can recognise the
            // in-use case by its code.
            throw new IOException(
                $"«{Path.GetFileName(rutaFinal)}» está abierto en otro programa.",
                FicheroEnUso) { Source = ex.Source };
        }
    }

    /// <summary>Intenta abrir el fichero en exclusiva: un IOException indica
    /// que está en uso; un acceso denegado se sigue tratando como permiso.</summary>
    private static bool DestinoEnUso(string ruta)
    {
        if (!File.Exists(ruta)) return false;
        try
        {
            // Opening with FileShare.None throws IOException while another process holds the file.
            // That is what separates "in use" from a genuine permission denial.
            File.Open(ruta, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
    public static async Task EscribirBytesAsync(string rutaFinal, byte[] datos)
    {
        var temporal = Temporal(rutaFinal);
        try
        {
            await File.WriteAllBytesAsync(temporal, datos);
            // The written size must match the array length. For example, 1000 bytes found where
            // 1024 were expected throws before the final file is replaced.
            Verificar(temporal, datos.LongLength);
            Sustituir(temporal, rutaFinal);
        }
        catch
        {
            // Any failure, including one from Sustituir, deletes the temporary before rethrowing
            // the original exception. A .escribiendo-*.tmp file only stays behind if that delete
            // also fails.
            Limpiar(temporal);
            throw;
        }
    }

    public static void EscribirTexto(string rutaFinal, string contenido)
    {
        var temporal = Temporal(rutaFinal);
        try
        {
            File.WriteAllText(temporal, contenido, System.Text.Encoding.UTF8);
            Sustituir(temporal, rutaFinal);
        }
        catch
        {
            Limpiar(temporal);
            throw;
        }
    }

    /// <summary>Como EscribirBytesAsync pero copiando de un stream. Exige que
    /// la copia no quede vacía.</summary>
    public static async Task EscribirDesdeStreamAsync(string rutaFinal, Stream origen)
    {
        var temporal = Temporal(rutaFinal);
        try
        {
            // The destination stream is disposed before the size check, so the length read
            // includes everything copied.
            await using (var destino = File.Create(temporal))
                await origen.CopyToAsync(destino);
            if (new FileInfo(temporal).Length == 0)
                throw new IOException("La copia restaurada está vacía.");
            Sustituir(temporal, rutaFinal);
        }
        catch
        {
            Limpiar(temporal);
            throw;
        }
    }

    /// <summary>Para generadores de documentos que escriben ellos mismos por
    /// ruta: reciben el temporal y un fallo deja el final intacto. Exige que
    /// algo se haya escrito.</summary>
    public static void Generar(string rutaFinal, Action<string> generarEn)
    {
        var temporal = Temporal(rutaFinal);
        try
        {
            generarEn(temporal);
            VerificarNoVacio(temporal);
            Sustituir(temporal, rutaFinal);
        }
        catch
        {
            Limpiar(temporal);
            throw;
        }
    }

    public static async Task GenerarAsync(string rutaFinal, Func<string, Task> generarEn)
    {
        var temporal = Temporal(rutaFinal);
        try
        {
            await generarEn(temporal);
            VerificarNoVacio(temporal);
            Sustituir(temporal, rutaFinal);
        }
        catch
        {
            Limpiar(temporal);
            throw;
        }
    }

    private static void VerificarNoVacio(string temporal)
    {
        if (!File.Exists(temporal) || new FileInfo(temporal).Length == 0)
            throw new IOException("El documento se generó vacío.");
    }

    /// <summary>
    /// The temporary sits in the destination's own folder, so the final File.Move is a rename
    /// within one volume rather than a copy. The random name keeps concurrent writes to the same
    /// target apart.
    /// </summary>
    private static string Temporal(string rutaFinal) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(rutaFinal))!,
                     $".escribiendo-{Guid.NewGuid():N}.tmp");

    private static void Verificar(string temporal, long esperado)
    {
        var real = new FileInfo(temporal).Length;
        if (real != esperado)
            throw new IOException($"Escritura incompleta: {real} de {esperado} bytes.");
    }

    private static void Limpiar(string temporal)
    {
        try { if (File.Exists(temporal)) File.Delete(temporal); } catch { /* huérfano en .escribiendo-*.tmp */ }
    }
}
