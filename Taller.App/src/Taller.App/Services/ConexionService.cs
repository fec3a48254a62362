using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using Taller.Data;

namespace Taller.App.Services;

/// <summary>
/// Se encarga de la conexión a la base de datos. Por defecto la base de datos vive en el propio
/// ordenador (modo "un ordenador"), y si el responsable elige "modo red", las estaciones usan un
/// SQL Server del establecimiento. La elección se guarda en un archivo de configuración
/// (conexion.json), y aquí construimos la cadena de conexión correspondiente.
/// </summary>
public class ConexionService
{
    private readonly string _rutaConfig;

    private static string RutaPorDefecto =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                     "OrdenMotor", "conexion.json");

    public ConexionService(string? rutaConfig = null)
    {
        _rutaConfig = rutaConfig ?? RutaPorDefecto;
    }

    private const string PrefijoDpapi = "dpapi:";

    /// <summary>
    /// Si el archivo de configuración no se puede leer (JSON corrupto), cargar la configuración es imposible.
    /// Esto se guarda aquí en lugar de usar MessageBox dentro de ConexionService (Services).
    /// La capa de presentación comprueba <see cref="AvisoConfigIlegible"/> tras llamar a <see cref="Cargar"/>.
    /// </summary>
    public string? AvisoConfigIlegible { get; private set; }

    /// <summary>Lee la configuración guardada; si no existe, devuelve la configuración por defecto (modo un ordenador).</summary>
    public ConexionConfig Cargar()
    {
        // Clear the warning first so a failure from an earlier call is not reported again after a
        // good load.
        AvisoConfigIlegible = null;

        if (!File.Exists(_rutaConfig))
        {
            return new ConexionConfig();
        }

        try
        {
            ConexionConfig? config = JsonSerializer.Deserialize<ConexionConfig>(File.ReadAllText(_rutaConfig));
            // A file that holds only the JSON literal null deserializes to null, so it falls back
            // to the defaults like a missing file.
            config ??= new ConexionConfig();
            // Password del modo red protegido con DPAPI: se desencripta.
            config.Password = Desproteger(config.Password);
            return config;
        }
        catch (Exception ex)
        {
            // Any failure here (bad JSON, read error) still returns the defaults. The message is
            // kept so the presentation layer can warn that the saved settings were ignored.
            AvisoConfigIlegible = ex.Message;
            return new ConexionConfig();
        }
    }

    public void Guardar(ConexionConfig config)
    {
        // The directory is created first because the atomic write expects the folder to exist.
        Directory.CreateDirectory(Path.GetDirectoryName(_rutaConfig)!);
        // Password de SQL Server protegido con DPAPI (solo para este usuario en este equipo).
        var aGuardar = new ConexionConfig
        {
            Modo = config.Modo,
            Servidor = config.Servidor,
            BaseDatos = config.BaseDatos,
            AutenticacionWindows = config.AutenticacionWindows,
            Usuario = config.Usuario,
            Password = Proteger(config.Password),
        };
        // A copy is saved so the caller's object keeps the plain password. Only the file holds the
        // protected form.
        Taller.Data.EscrituraAtomica.EscribirTexto(_rutaConfig,
            JsonSerializer.Serialize(aGuardar, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string? Proteger(string? valor)
    {
        // Null or empty values are stored as they are. A value that already has the prefix is not
        // wrapped a second time, so saving a freshly loaded config does not nest the protection.
        if (string.IsNullOrEmpty(valor) || valor.StartsWith(PrefijoDpapi)) return valor;
        try
        {
            byte[] protegido = ProtectedData.Protect(Encoding.UTF8.GetBytes(valor), null, DataProtectionScope.CurrentUser);
            // The stored form is "dpapi:" followed by Base64 of the protected bytes. Desproteger
            // relies on this prefix to tell it apart from a plain value.
            return PrefijoDpapi + Convert.ToBase64String(protegido);
        }
        catch { return valor; }   // Si protección falla, guardamos en claro (no rompemos la app).
    }

    private static string? Desproteger(string? valor)
    {
        // Values without the prefix are returned unchanged, including passwords that were saved in
        // clear when protection failed.
        if (string.IsNullOrEmpty(valor) || !valor.StartsWith(PrefijoDpapi)) return valor;
        try
        {
            byte[] protegido = Convert.FromBase64String(valor[PrefijoDpapi.Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(protegido, null, DataProtectionScope.CurrentUser));
        }
        catch { return null; }    // Si no se puede desproteger (otro equipo/usuario) devolvemos null, no la cadena rota.
    }

    /// <summary>
    /// La cadena de conexión efectiva para esta configuración. Si es "modo red" y hay servidor,
    /// construye la cadena de SQL Server; si no, usa la base de datos local del propio ordenador.
    /// </summary>
    public static string ConstruirConnectionString(ConexionConfig config)
    {
        // Only the exact, case-sensitive value "Red" with a non-blank server selects SQL Server.
        // Any other mode means the local SQLite file.
        if (config.Modo != "Red" || string.IsNullOrWhiteSpace(config.Servidor))
        {
            // Modo un solo ordenador (o red sin servidor indicado): SQLite local.
            return "Data Source=" + TallerDbContext.DefaultDbPath();
        }

        var builder = new SqlConnectionStringBuilder
        {
            DataSource = config.Servidor,
            InitialCatalog = string.IsNullOrWhiteSpace(config.BaseDatos) ? "OrdenMotor" : config.BaseDatos,
            TrustServerCertificate = true,   // Red local interna del establecimiento; sin certificado CA corporativo.
            ConnectTimeout = 8,
        };

        if (config.AutenticacionWindows)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            // Null user or password become empty strings. A password that could not be unprotected
            // (null) therefore leads to a failed login, not an exception.
            builder.UserID = config.Usuario ?? "";
            builder.Password = config.Password ?? "";
        }

        return builder.ConnectionString;
    }

    /// <summary>Cadena de conexión a usar: si hay configuración de red guardada y válida, la toma; si no, usa la cadena de <paramref name="desdeAppSettings"/> o, en su defecto, la base local.</summary>
    public string ConnectionStringEfectiva(string? desdeAppSettings)
    {
        ConexionConfig config = Cargar();
        if (config.Modo == "Red" && !string.IsNullOrWhiteSpace(config.Servidor))
        {
            return ConstruirConnectionString(config);
        }
        // The appsettings string is used only when there is no valid network config. Blank or null
        // falls through to the local database.
        return !string.IsNullOrWhiteSpace(desdeAppSettings) ? desdeAppSettings! : "Data Source=" + TallerDbContext.DefaultDbPath();
    }

    /// <summary>¿Es SQL Server (conexión "normal", no local SQLite)?</summary>
    public static bool EsSqlServer(string connStr) => !connStr.StartsWith("Data Source=", System.StringComparison.OrdinalIgnoreCase)
        || connStr.Contains("Initial Catalog=", System.StringComparison.OrdinalIgnoreCase);   // la de ConstruirConnectionString también empieza por «Data Source=»

    /// <summary>
    /// Comprueba si la base de datos local tiene datos propios (clientes, vehículos,
    /// órdenes de trabajo, facturas...), por si un usuario viene de "modo un ordenador" con datos.
    /// Aquí solo leemos.
    /// </summary>
    public static async Task<(bool ExisteBaseDatos, string Resumen)> LocalTieneDatosAsync()
    {
        var rutaLocal = TallerDbContext.DefaultDbPath();
        // No local file means no data. The file is never created by this check.
        if (!File.Exists(rutaLocal)) return (false, "");
        try
        {
            // El contexto se libera al terminar la comprobación.
            DbContextOptions<TallerDbContext> opciones = new DbContextOptionsBuilder<TallerDbContext>().UseSqlite("Data Source=" + rutaLocal).Options;
            await using var db = new TallerDbContext(opciones);
            var partes = new List<string>();
            // Only non-zero counts are listed. For example, 1 client and 3 invoices give "1
            // cliente, 3 facturas".
            void Anadir(int n, string singular, string plural) { if (n > 0) partes.Add($"{n} {(n == 1 ? singular : plural)}"); }
            Anadir(await db.Clientes.CountAsync(), "cliente", "clientes");
            Anadir(await db.Vehiculos.CountAsync(), "vehículo", "vehículos");
            Anadir(await db.OrdenesTrabajo.CountAsync(), "orden de trabajo", "órdenes de trabajo");
            Anadir(await db.Facturas.CountAsync(), "factura", "facturas");
            Anadir(await db.Presupuestos.CountAsync(), "presupuesto", "presupuestos");
            Anadir(await db.Articulos.CountAsync(), "artículo", "artículos");
            Anadir(await db.Proveedores.CountAsync(), "proveedor", "proveedores");
            Anadir(await db.Operarios.CountAsync(), "operario", "operarios");
            // A file whose tables are all empty counts the same as no database.
            if (partes.Count == 0) return (false, "");
            return (true, string.Join(", ", partes));
        }
        catch { return (false, ""); }
    }

    /// <summary>Prueba si la configuración recibida conecta. Devuelve un mensaje legible (para mostrárselo al usuario) y el resultado.</summary>
    public async Task<(bool Ok, string Mensaje)> ProbarAsync(ConexionConfig config)
    {
        // Only "Red" attempts a connection. Any other mode is reported as fine.
        if (config.Modo != "Red")
        {
            return (true, "Modo un ordenador (local): no necesita conexión de red.");
        }
        var cadena = ConstruirConnectionString(config);
        try
        {
            await using var conn = new SqlConnection(cadena);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // Running a query, not only opening the connection, confirms the login can actually
            // use the database.
            cmd.CommandText = "SELECT 1";
            await cmd.ExecuteScalarAsync();
            return (true, $"✓ Conexión correcta con {config.Servidor}.");
        }
        catch (Exception ex)
        {
            return (false, $"✗ No se pudo conectar: {ex.Message}");
        }
    }

    /// <summary>Crea/actualiza la base de datos en el servidor que indica la configuración (pensado para el equipo "servidor", una sola vez por establecimiento).</summary>
    public async Task<(bool Ok, string Mensaje)> PrepararBaseDatosAsync(ConexionConfig config)
    {
        if (config.Modo != "Red")
        {
            return (true, "En modo un ordenador la base de datos ya está lista.");
        }
        var cadena = ConstruirConnectionString(config);
        try
        {
            var opciones = new DbContextOptionsBuilder<TallerDbContext>()
                .UseSqlServer(cadena)
                .Options;
            await using var db = new TallerDbContext(opciones);
            // MigrateAsync creates the database if it does not exist and applies only pending
            // migrations, so running it again is harmless.
            await db.Database.MigrateAsync();
            return (true, "✓ Base de datos preparada en el servidor. Ya puedes conectar los demás equipos.");
        }
        catch (Exception ex)
        {
            return (false, $"✗ No se pudo preparar la base de datos: {ex.Message}");
        }
    }
}

/// Copia de seguridad con base de datos activa.
public static class CopiaDeBaseDatos
{
    /// <summary>
    /// Crea un archivo <paramref name="destinoZip"/> que empieza por "taller.db" (instantánea
    /// consistente de la base de SQLite de <paramref name="rutaBaseDatos"/>) y después
    /// el contenido que <paramref name="anadirElResto"/> añade.
    /// </summary>
    public static void CrearZipConLaBase(string rutaBaseDatos, string destinoZip, System.Action<ZipArchive> anadirElResto)
    {
        // The temporary file sits beside the destination, so it is on the same drive. The GUID
        // keeps simultaneous backups from sharing a name.
        string temporal = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(destinoZip))!, $".copiando-{System.Guid.NewGuid():N}.db");

        try
        {
            // The snapshot is taken before the zip is opened. If it throws, no zip file is
            // created.
            CrearInstantanea(rutaBaseDatos, temporal);
            using ZipArchive archivo = ZipFile.Open(destinoZip, ZipArchiveMode.Create);
            // "taller.db" is always the first entry. The caller's content is added after it.
            archivo.CreateEntryFromFile(temporal, "taller.db");
            anadirElResto(archivo);
        }
        finally
        {
            // The temporary file is removed on both success and failure. A failed delete is
            // ignored so it does not hide the original exception.
            try { if (File.Exists(temporal)) File.Delete(temporal); }
            catch { /* si no se puede borrar el temporal, no se puede hacer nada más */ }
        }
    }

    /// <summary>Copia en "<paramref name="destino"/>" el contenido de la base de datos SQLite de "<paramref name="origen"/>". Haciéndolo con el sistema de backups interno de SQLite se consigue una instantánea coherente aunque otro proceso la esté usando.</summary>
    public static void CrearInstantanea(string origen, string destino)
    {
        // "Mode=ReadOnly" del origen para no crear nunca un archivo WAL ni necesitar permisos de escritura en él.
        using var leer = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + origen + ";Mode=ReadOnly;Pooling=False");
        // With Pooling=False, disposing really closes both files, so the temporary copy can be
        // deleted right afterwards.
        using var escribir = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + destino + ";Pooling=False");
        leer.Open();
        escribir.Open();
        // The direction is from leer into escribir. Swapping the two connections would overwrite
        // the live database.
        leer.BackupDatabase(escribir);
    }
}
