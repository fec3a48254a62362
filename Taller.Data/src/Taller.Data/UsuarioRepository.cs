using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// This class handles user accounts: login with lockout, password and PIN storage, and password
/// resets.
/// </summary>
public class UsuarioRepository
{
    private readonly TallerDbContext _db;
    public UsuarioRepository(TallerDbContext db) => _db = db;

    /// <summary>Fallos de contraseña que empiezan a bloquear la cuenta.</summary>
    public const int MaxIntentosFallidos = 6;

    // PBKDF2 (Rfc2898): salado y de muchas iteraciones, pensado para contraseñas.
    private const int Iteraciones = 100_000;
    /// <summary>
    /// Base64 turns the 16-byte salt into 24 characters and the 32-byte hash into 44, so the stored
    /// value is 69 characters with the dot.
    /// </summary>
    private const int TamanoSal = 16;
    private const int TamanoHash = 32;
    /// <summary>Cuánto queda bloqueada una cuenta (minutos), o 0 si no lo está.</summary>
    public static int MinutosBloqueoRestantes(Usuario u)
        => u.BloqueadoHasta is { } hasta && hasta > DateTime.Now
            ? Math.Max(1, (int)Math.Ceiling((hasta - DateTime.Now).TotalMinutes))
            : 0;

    /// <summary>
    /// MinutosBloqueoRestantes rounds up and shows at least 1, so 4 min 10 s left shows 5 and 20 s
    /// left shows 1. It uses local time, the same clock that stamps the lock.
    /// </summary>
    private static readonly TimeSpan DuracionBloqueo = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Comprueba usuario y contraseña. Lleva el control de fallos: al llegar a
    /// seis se bloquea cinco minutos. Cada acierto, fallo o bloqueo queda
    /// registrado en el log.
    /// </summary>
    public async Task<Usuario?> AutenticarAsync(string nombreUsuario, string password)
    {
        // Matching is done in memory so the case-insensitive comparison doesn't depend on database
        // collation. Inactive accounts are never candidates, and the first match wins.
        var candidatos = await _db.Usuarios.Include(u => u.Operario)
            .Where(u => u.Activo).ToListAsync();
        var usuario = candidatos.FirstOrDefault(u =>
            string.Equals(u.NombreUsuario, nombreUsuario, StringComparison.OrdinalIgnoreCase));
        // An unknown name returns null without counting a failure or writing a log entry.
        if (usuario is null) return null;

        // Aún dentro del bloqueo: no se comprueba ni se reinicia nada.
        if (MinutosBloqueoRestantes(usuario) > 0) return null;

        if (VerificarPassword(password, usuario.PasswordHash))
        {
            await RegistrarAciertoAsync(usuario);
            return usuario;
        }

        // Contraseña guardada con el esquema antiguo pero acertada: se acepta
        // y se convierte al nuevo, sin obligar a nadie a cambiarla.
        if (VerificarPasswordEsquemaAntiguo(password, usuario.PasswordHash))
        {
            // RegistrarAciertoAsync saves this new hash in the same SaveChanges call.
            usuario.PasswordHash = HashPassword(password);
            await RegistrarAciertoAsync(usuario);
            return usuario;
        }

        await RegistrarFalloAsync(usuario, "contraseña");
        return null;
    }

    private async Task RegistrarAciertoAsync(Usuario u)
    {
        u.IntentosFallidos = 0;
        u.BloqueadoHasta = null;
        _db.RegistrosActividad.Add(new RegistroActividad
        {
            Usuario = u.NombreUsuario, Accion = "Inicio de sesión",
            Detalle = $"Acceso correcto de '{u.NombreUsuario}'."
        });
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Apunta un fallo y, a los intentos que toquen, bloquea la cuenta. El
    /// motivo (contraseña o PIN) se distingue en el mensaje; el contador de
    /// fallos es el mismo para ambos.
    /// </summary>
    private async Task RegistrarFalloAsync(Usuario u, string que)
    {
        // Example: on the sixth failure the account locks for 5 minutes and the counter goes back
        // to 0, so it takes six more failures to lock it again.
        u.IntentosFallidos++;
        var bloqueado = u.IntentosFallidos >= MaxIntentosFallidos;
        if (bloqueado)
        {
            u.BloqueadoHasta = DateTime.Now.Add(DuracionBloqueo);
            u.IntentosFallidos = 0; // tras el desbloqueo empieza de cero
        }
        // No user is signed in yet, so the entry can't carry the account name as its author.
        _db.RegistrosActividad.Add(new RegistroActividad
        {
            Usuario = "(sin sesión)", Accion = "Intento de acceso fallido",
            Detalle = $"Falló la {que} de '{u.NombreUsuario}'." +
                      (bloqueado ? $" Cuenta bloqueada {DuracionBloqueo.TotalMinutes:0} minutos." : "")
        });
        await _db.SaveChangesAsync();
    }

    /// <summary>Obtiene un usuario con su operario asociado.</summary>
    public async Task<Usuario?> ObtenerAsync(int id) =>
        await _db.Usuarios.Include(u => u.Operario).FirstOrDefaultAsync(u => u.Id == id);

    public async Task<Usuario?> ObtenerPorOperarioAsync(int operarioId) =>
        await _db.Usuarios.FirstOrDefaultAsync(u => u.OperarioId == operarioId);

    /// <summary>
    /// Active accounts come first, then each group is sorted by full name.
    /// </summary>
    public async Task<List<Usuario>> ListarAsync(bool incluirInactivos = true) =>
        await _db.Usuarios.Include(u => u.Operario)
            .Where(u => incluirInactivos || u.Activo)
            .OrderBy(u => u.Activo ? 0 : 1).ThenBy(u => u.NombreCompleto)
            .ToListAsync();

    public async Task<Usuario> CrearAsync(Usuario u, string passwordPlano)
    {
        u.PasswordHash = HashPassword(passwordPlano);
        _db.Usuarios.Add(u);
        await _db.SaveChangesAsync();
        return u;
    }

    public async Task ActualizarAsync(Usuario u)
    {
        // Update writes every column of the given instance, not just the changed ones.
        _db.Usuarios.Update(u);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Cambia la contraseña y fija el flag <c>DebeCambiarPassword</c>.
    /// Por defecto se marca como cambiada, salvo que se pase
    /// <paramref name="marcarCambioPendiente"/> = true.
    /// </summary>
    public async Task CambiarPasswordAsync(int id, string nuevaPassword, bool marcarCambioPendiente = false)
    {
        // An unknown id is ignored and nothing is saved.
        var u = await _db.Usuarios.FindAsync(id);
        if (u is null) return;
        u.PasswordHash = HashPassword(nuevaPassword);
        // With the default false, any pending-change flag is cleared.
        u.DebeCambiarPassword = marcarCambioPendiente;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Restablece la contraseña de una cuenta sin sesión abierta. El PIN solo
    /// se exige a las cuentas con mando.
    /// </summary>
    public async Task<ResultadoReset> ResetearPasswordAsync(
        string nombreUsuario, string nuevaPassword, string? pin)
    {
        // This uses the same in-memory case-insensitive match as login.
        var candidatos = await _db.Usuarios.Where(x => x.Activo).ToListAsync();
        var u = candidatos.FirstOrDefault(x => string.Equals(
            x.NombreUsuario, nombreUsuario, StringComparison.OrdinalIgnoreCase));
        if (u is null) return ResultadoReset.UsuarioNoEncontrado;

        // Aún bloqueada: no se comprueba nada ni se reinicia el contador.
        if (MinutosBloqueoRestantes(u) > 0) return ResultadoReset.Bloqueado;

        // Las de mando exigen el PIN; las demás se restablecen sin él.
        if (Permisos.EsCuentaConMando(u))
        {
            // A command account that never set a PIN can't be reset from here.
            if (string.IsNullOrEmpty(u.PinRecuperacionHash)) return ResultadoReset.NecesitaPin;
            if (string.IsNullOrWhiteSpace(pin)) return ResultadoReset.NecesitaPin;
            if (!VerificarPassword(pin, u.PinRecuperacionHash))
            {
                // A wrong PIN counts toward the same counter as a wrong password, so it can also
                // lock the account.
                await RegistrarFalloAsync(u, "PIN de recuperación");
                // Puede haberse quedado bloqueada con el ultimo intento.
                return MinutosBloqueoRestantes(u) > 0
                    ? ResultadoReset.Bloqueado
                    : ResultadoReset.PinIncorrecto;
            }
        }

        // A successful reset lifts any lock and clears the counter.
        u.IntentosFallidos = 0;
        u.BloqueadoHasta = null;
        u.PasswordHash = HashPassword(nuevaPassword);
        // Se entra con ella y se elige otra al primer uso.
        u.DebeCambiarPassword = true;
        _db.RegistrosActividad.Add(new RegistroActividad
        {
            Usuario = "(sin sesión)", Accion = "Restablecer contraseña",
            Detalle = $"Se restableció la contraseña de '{u.NombreUsuario}' desde la pantalla de entrada."
        });
        await _db.SaveChangesAsync();
        return ResultadoReset.Ok;
    }

    /// <summary>Fija o cambia el PIN de recuperación de una cuenta con mando.</summary>
    public async Task FijarPinRecuperacionAsync(int usuarioId, string pin)
    {
        var u = await _db.Usuarios.FindAsync(usuarioId);
        if (u is null) return;
        // The PIN uses the same salt.hash format, so VerificarPassword checks it too.
        u.PinRecuperacionHash = HashPassword(pin);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Cuentas activas con mando que siguen sin PIN de recuperación.
    /// </summary>
    public async Task<List<Usuario>> ConMandoSinPinAsync()
    {
        // The null check runs in the database and the role check runs in memory through Permisos.
        // Only a null hash counts as having no PIN.
        var usuarios = await _db.Usuarios
            .Where(u => u.Activo && u.PinRecuperacionHash == null).ToListAsync();
        return usuarios.Where(Permisos.EsCuentaConMando).ToList();
    }

    /// <summary>
    /// Devuelve false si no se pudo eliminar (p. ej. el usuario tiene registros
    /// de actividad asociados, así que se desactiva en lugar de borrar y se
    /// conserva la traza de auditoría).
    /// </summary>
    public async Task<bool> EliminarAsync(int id)
    {
        var u = await _db.Usuarios.FindAsync(id);
        if (u is null) return false;
        try
        {
            _db.Usuarios.Remove(u);
            await _db.SaveChangesAsync();
            return true;
        }
        catch (DbUpdateException)
        {
            // This drops the failed Remove. Without it, FindAsync would return the entity still
            // marked Deleted, and the next save would try to delete it again.
            _db.ChangeTracker.Clear();
            var usuario = await _db.Usuarios.FindAsync(id);
            if (usuario is not null)
            {
                usuario.Activo = false;
                await _db.SaveChangesAsync();
            }
            return false;
        }
    }

    /// <summary>
    /// Migración puntual: a cada mecánico que aún no tenga ficha de operario se
    /// le crea una y se le enlaza.
    /// </summary>
    public async Task MigrarMecanicosSinOperarioAsync()
    {
        // Running this a second time finds nobody, because everyone handled already has OperarioId
        // set.
        var sinFicha = await _db.Usuarios
            .Where(u => u.Rol == RolUsuario.Mecanico && u.OperarioId == null)
            .ToListAsync();
        foreach (var u in sinFicha)
        {
            var operario = new Operario
            {
                Nombre = string.IsNullOrWhiteSpace(u.NombreCompleto)
                    ? u.NombreUsuario : u.NombreCompleto,
                Activo = u.Activo
            };
            _db.Operarios.Add(operario);
            // This save is needed to get operario.Id. Each save also writes the link from the
            // previous pass, and the final save writes the last one.
            await _db.SaveChangesAsync();
            u.OperarioId = operario.Id;
        }
        if (sinFicha.Count > 0) await _db.SaveChangesAsync();
    }

    /// <summary>Crea el usuario admin inicial (se obliga a cambiar la clave al entrar).</summary>
    public async Task SeedAdminSiVacioAsync()
    {
        // Any existing row, even an inactive one, prevents the seed.
        if (!await _db.Usuarios.AnyAsync())
        {
            _db.Usuarios.Add(new Usuario
            {
                NombreUsuario = "admin", PasswordHash = HashPassword("admin"),
                NombreCompleto = "Administrador", Rol = RolUsuario.Jefe,
                Activo = true, DebeCambiarPassword = true
            });
            await _db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Guarda la contraseña como <c>sal ('.') hash</c> en Base64 (PBKDF2). Antes
    /// se guardaba un SHA-256 de la contraseña en hex, sin sal y de una sola
    /// pasada, recuperable con una tabla precalculada en cuanto saliera el dato.
    /// </summary>
    public static string HashPassword(string plain)
    {
        // Each call uses a fresh random salt, so the same password gives different strings. Check
        // passwords with VerificarPassword, never by comparing strings.
        var sal = RandomNumberGenerator.GetBytes(TamanoSal);
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(plain), sal, Iteraciones,
            HashAlgorithmName.SHA256, TamanoHash);
        return $"{Convert.ToBase64String(sal)}.{Convert.ToBase64String(hash)}";
    }

    /// <summary>True si <paramref name="plain"/> coincide con cualquiera de los
    /// dos esquemas en que se guardó.</summary>
    public static bool CoincideConPassword(string plain, string? hashAlmacenado)
        => VerificarPassword(plain, hashAlmacenado) || VerificarPasswordEsquemaAntiguo(plain, hashAlmacenado);

    private static bool VerificarPassword(string plain, string? almacenado)
    {
        // Base64 never contains '.', so the split is unambiguous. A value without exactly one dot,
        // such as hex, returns false so the other format can be tried.
        var partes = almacenado!.Split('.');
        if (partes.Length != 2) return false;
        byte[] sal, esperado;
        try
        {
            sal = Convert.FromBase64String(partes[0]);
            esperado = Convert.FromBase64String(partes[1]);
        }
        catch (FormatException) { return false; }
        var actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(plain), sal, Iteraciones,
            HashAlgorithmName.SHA256, TamanoHash);
        // The comparison takes the same time wherever the bytes differ, and different lengths
        // return false.
        return CryptographicOperations.FixedTimeEquals(actual, esperado);
    }

    /// <summary>El esquema con que se guardaban antes las contraseñas, por si
    /// queda alguna sin refrescar.</summary>
    private static bool VerificarPasswordEsquemaAntiguo(string plain, string? almacenado)
    {
        // ToHexString gives 64 uppercase characters, compared byte by byte with the stored text.
        var actual = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plain)));
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(actual), Encoding.UTF8.GetBytes(almacenado!));
    }
}
