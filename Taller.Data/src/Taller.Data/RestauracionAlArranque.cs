using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Taller.Data;

/// <summary>
/// Restauración de la copia de seguridad "a prueba de bloqueos".
/// </summary>
/// <remarks>
/// El problema: la base de datos es un fichero en uso. Si a mitad de
/// restaurar falla el proceso (un cierre brusco, sin memoria...), puede
/// quedar una combinación mezclada de los datos viejos y los nuevos —
/// irrecuperable sin una tercera copia.
///
/// La solución: NO se toca la base en uso. La copia elegida se deja apartada
/// como "pendiente", y se aplica al ARRANCAR, antes de abrir ninguna conexión
/// — el único momento en que nadie tiene el fichero abierto:
///
///   1. se copia a un fichero temporal;
///   2. se COMPRUEBA que ese temporal es una base de datos sana
///      (quick_check). Si no lo es, el soporte está defectuoso: se descarta
///      y no se pierde nada — la base en uso sigue intacta;
///   3. solo entonces se sustituye la base y se arranca. Y se deja una copia
///      de la que había, por si la restauración fue un error.
/// </remarks>
public static class RestauracionAlArranque
{
    /// <summary>
    /// The pending copy sits next to the database, so the next start can find it from dbPath alone.
    /// For example, "taller.db" gives "taller.db.restaurar-pendiente".
    /// </summary>
    private static string PendientePath(string dbPath) => dbPath + ".restaurar-pendiente";

    /// <summary>
    /// Deja la copia seleccionada como pendiente de restaurar, en vez de
    /// escribirla sobre la base de datos en uso (que puede colgarse a mitad).
    /// </summary>
    public static string DejarPendiente(string rutaCopia, string dbPath)
    {
        // A backup that fails validation never becomes pending, so the next start has nothing
        // broken to apply.
        ValidarCandidata(rutaCopia);
        var pendiente = PendientePath(dbPath);
        // Choosing another backup before restarting replaces the earlier choice, and only the last
        // one is applied.
        File.Copy(rutaCopia, pendiente, overwrite: true);
        return pendiente;
    }

    /// <summary>
    /// Lo mismo desde los bytes de la copia en vez de desde una ruta — para
    /// restaurar sin tener un fichero local. Escribe la pendiente y la
    /// comprueba igual que la candidata de una ruta; si no vale, se borra.
    /// </summary>
    public static async Task DejarPendienteDesdeBytesAsync(byte[] bytes, string dbPath)
    {
        var pendiente = PendientePath(dbPath);
        await EscrituraAtomica.EscribirBytesAsync(pendiente, bytes);
        try
        {
            ValidarCandidata(pendiente);
        }
        catch
        {
            // The rejected file is removed so the next start does not try it. A failed delete is
            // swallowed so the caller sees the validation error rather than the cleanup error.
            try { File.Delete(pendiente); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Aplica la restauración pendiente, si la hay. Se llama ANTES de abrir
    /// ninguna conexión a la base de datos. Devuelve true si restauró.
    /// </summary>
    public static bool AplicarSiHay(string dbPath)
    {
        var pendiente = PendientePath(dbPath);
        if (!File.Exists(pendiente))
            return false;

        // The temp file has a fixed name in the same folder as the database, so the final
        // File.Move stays on one volume.
        var tmp = dbPath + ".restaurar-tmp";
        try
        {
            // This clears a temp file left by an interrupted earlier attempt.
            Borrar(tmp);

            // 1) Extraer o copiar la base a un temporal — la viva no se toca.
            if (EsZip(pendiente))
            {
                using var zip = ZipFile.OpenRead(pendiente);
                // Only an entry named exactly "taller.db" counts. Without it this throws, and the
                // catch below sets the pending file aside.
                var dbEntry = zip.GetEntry("taller.db")
                    ?? throw new InvalidOperationException("La copia no contiene la base de datos.");
                dbEntry.ExtractToFile(tmp, overwrite: true);
            }
            else
            {
                File.Copy(pendiente, tmp, overwrite: true);
            }

            // 2) Comprobarla ANTES de sustituir nada. Si está dañada, aquí se
            //    descarta y la base en uso sigue intacta.
            ValidarSqlite(tmp);

            // 3) Dejar una copia de la base que hay ahora, por si esto fue un
            //    error. Solo si existe — la primera vez no hay nada que salvar.
            if (File.Exists(dbPath))
            {
                // The stamp has one-second resolution, so two restores within the same second
                // write the same copy because of overwrite: true.
                var marca = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                var copia = Path.Combine(Path.GetDirectoryName(dbPath)!, $"taller.antes-restaurar-{marca}.db");
                File.Copy(dbPath, copia, overwrite: true);
                // La base está en modo WAL: junto a .db hay -wal y -shm, con
                // los cambios que aún no se han volcado. Copiar solo el .db
                // dejaría una "copia de seguridad" SIN esos datos. Se copian
                // también, si existen.
                if (File.Exists(dbPath + "-wal"))
                    File.Copy(dbPath + "-wal", copia + "-wal", overwrite: true);
                if (File.Exists(dbPath + "-shm"))
                    File.Copy(dbPath + "-shm", copia + "-shm", overwrite: true);

                // Solo las últimas. Sin esto se acumulan una por cada
                // restauración y, a la larga, llenan el disco.
                try
                {
                    // Copies are sorted newest first by last-write time and the first three are
                    // kept. With five copies, the two oldest go, along with their -wal and -shm
                    // files.
                    foreach (var viejo in Directory
                        .GetFiles(Path.GetDirectoryName(dbPath)!, "taller.antes-restaurar-*.db")
                        .OrderByDescending(File.GetLastWriteTime)
                        .Skip(CopiasAnterioresAConservar))
                    {
                        Borrar(viejo);
                        Borrar(viejo + "-wal");
                        Borrar(viejo + "-shm");
                    }
                }
                catch { /* limpieza de más: que no falle la restauración por esto */ }
            }

            // Sin conexiones abiertas (estamos en el arranque): borrar los
            // ficheros WAL viejos de la base ANTIGUA para que no se mezclen
            // con la nueva.
            Borrar(dbPath + "-wal");
            Borrar(dbPath + "-shm");
            File.Move(tmp, dbPath, overwrite: true);

            // 4) Las imágenes de OT y la configuración, junto con la base — de
            //    lo contrario la base restaurada apuntaría a imágenes que ya no
            //    están. Solo si la copia es un ZIP.
            if (EsZip(pendiente))
            {
                // The earlier archive handle was disposed when its block ended, so the archive is
                // opened again.
                using var zip = ZipFile.OpenRead(pendiente);
                ExtraerCarpeta(zip, "imagenes_ot/", TallerDbContext.ImagenesOTBaseFolder());
                ExtraerCarpeta(zip, "config/", CarpetaDatos.Sub("config"));
            }

            // The pending file is deleted last, so any failure above leaves it in place for the
            // catch to rename.
            Borrar(pendiente);
            return true;
        }
        catch
        {
            // Si esto falla, la copia pendiente se aparta en vez de
            // intentarse de nuevo en el siguiente arranque.
            Borrar(tmp);
            try
            {
                // Any previous rejected file is removed first because File.Move without overwrite
                // throws when the target exists.
                var rechazado = pendiente + ".rechazado";
                Borrar(rechazado);
                File.Move(pendiente, rechazado);
            }
            catch { }
            // The error is rethrown so the caller learns the restore did not happen.
            throw;
        }
    }

    /// <summary>
    /// Comprueba que el fichero (base de datos o ZIP de copia) contiene una
    /// base de datos sana, sin tocar la base en uso.
    /// </summary>
    public static void ValidarCandidata(string ruta)
    {
        if (EsZip(ruta))
        {
            using var zip = ZipFile.OpenRead(ruta);
            var dbEntry = zip.GetEntry("taller.db")
                ?? throw new InvalidOperationException("El ZIP no es una copia de OrdenMotor (no contiene taller.db).");
            // The entry is extracted to a unique file in the system temp folder, never next to the
            // live database. The finally block removes it even when the check throws.
            var tmp = Path.Combine(Path.GetTempPath(), $"om-validar-{Guid.NewGuid():N}.db");
            try
            {
                dbEntry.ExtractToFile(tmp, overwrite: true);
                ValidarSqlite(tmp);
            }
            finally
            {
                Borrar(tmp);
            }
            return;
        }
        ValidarSqlite(ruta);
    }

    private static void ValidarSqlite(string ruta)
    {
        // The first 16 bytes must equal the SQLite header text, including its trailing NUL. A
        // shorter file or any other content is rejected before a connection is opened.
        Span<byte> cabecera = stackalloc byte[16];
        using (var fs = File.OpenRead(ruta))
        {
            if (fs.Read(cabecera) < 16 ||
                !Encoding.ASCII.GetBytes("SQLite format 3\0").AsSpan().SequenceEqual(cabecera))
                throw new InvalidOperationException("El fichero no es una base de datos de OrdenMotor.");
        }

        // The connection is read-only and unpooled, so nothing keeps the file open once validation
        // ends. The file can then be deleted or moved.
        var cadena = new SqliteConnectionStringBuilder
        {
            DataSource = ruta,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString();

        using var conexion = new SqliteConnection(cadena);
        conexion.Open();
        using var cmd = conexion.CreateCommand();
        cmd.CommandText = "PRAGMA quick_check;";
        // quick_check returns the single row "ok" when it finds no problems. Otherwise
        // ExecuteScalar returns only the first reported problem.
        var resultado = cmd.ExecuteScalar()?.ToString();
        if (!string.Equals(resultado, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"La copia está dañada (quick_check: {resultado ?? "sin respuesta"}).");
    }

    private static bool EsZip(string ruta)
    {
        try
        {
            using var fs = File.OpenRead(ruta);
            // A ZIP starts with "PK". Anything else, including a file that cannot be read, is
            // treated as a plain database.
            return fs.ReadByte() == 'P' && fs.ReadByte() == 'K';
        }
        catch
        {
            return false;
        }
    }

    private static void Borrar(string ruta)
    {
        if (File.Exists(ruta))
            File.Delete(ruta);
    }

    private static void ExtraerCarpeta(ZipArchive zip, string prefijo, string carpetaDestino)
    {
        var baseCompleta = Path.GetFullPath(carpetaDestino);
        // Length > 0 skips directory entries, which carry no data, and also skips empty files.
        foreach (var entrada in zip.Entries.Where(e => e.FullName.StartsWith(prefijo) && e.Length > 0))
        {
            var relativa = entrada.FullName.Substring(prefijo.Length).Replace('/', Path.DirectorySeparatorChar);
            // With prefix "imagenes_ot/", the entry "imagenes_ot/12/a.jpg" lands in base/12/a.jpg.
            // The entry "imagenes_ot/../x" resolves outside the base and is skipped below.
            var destino = Path.GetFullPath(Path.Combine(baseCompleta, relativa));

            // Nada fuera de la carpeta de destino.
            if (!destino.StartsWith(baseCompleta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(destino, baseCompleta, StringComparison.OrdinalIgnoreCase))
                continue;

            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            entrada.ExtractToFile(destino, overwrite: true);
        }
    }

    // Cuántas copias de la base anterior a cada restauración se conservan.
    private const int CopiasAnterioresAConservar = 3;
}
