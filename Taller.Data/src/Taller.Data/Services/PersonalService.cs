using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Personal unificado: junta dos conceptos que la app tenía separados y acaba pidiéndole dos veces
/// lo mismo al jefe —el USUARIO (login, roles, permisos) y el OPERARIO (fichaje de horas)— en una
/// sola «persona». Una fila del módulo es siempre exactamente una de estas tres cosas:
/// <list type="bullet">
/// <item><description>un USUARIO con su fila de operario enlazada;</description></item>
/// <item><description>un OPERARIO puro, sin cuenta para entrar en la app;</description></item>
/// <item><description>un USUARIO sólo de acceso, sin horas.</description></item>
/// </list>
/// Los permisos concretos, si los tiene, van en <see cref="Usuario.Permisos"/>.
/// </summary>
public class PersonalService
{
    private readonly TallerDbContext _db;
    private readonly UsuarioRepository _usuarios;
    private readonly OperarioRepository _operarios;

    public PersonalService(TallerDbContext db, UsuarioRepository usuarios, OperarioRepository operarios)
    {
        _db = db;
        _usuarios = usuarios;
        _operarios = operarios;
    }

    /// <summary>
    /// Lista todo el personal en dos pasadas —primero los que tienen cuenta, con las horas de su
    /// operario si lo tienen; luego, los operarios activos que no están en ninguna cuenta— y después
    /// los ordena por nombre.
    /// </summary>
    public async Task<List<PersonaFila>> ListarAsync()
    {
        // Inactive accounts are listed, but only active operarios are. An inactive operario
        // without an account therefore does not appear.
        List<Usuario> usuarios = await _usuarios.ListarAsync(incluirInactivos: true);
        List<Operario> operarios = await _operarios.ListarAsync(soloActivos: true);
        // These are the operario ids already shown through an account, so no operario appears
        // twice.
        HashSet<int> operariosConLogin = usuarios
            .Where(u => u.OperarioId.HasValue)
            .Select(u => u.OperarioId!.Value)
            .ToHashSet();

        List<PersonaFila> filas = new();
        foreach (Usuario u in usuarios)
        {
            filas.Add(new PersonaFila(
                u.Id,
                u.OperarioId,
                u.NombreCompleto,
                u.NombreUsuario,
                u.Rol,
                TieneAcceso: true,
                EsOperario: u.OperarioId.HasValue,
                Activo: u.Activo,
                CostoHora: u.Operario?.CostoHora ?? 0,
                PrecioHoraVenta: u.Operario?.PrecioHoraVenta ?? 0,
                HorasJornada: u.Operario?.HorasJornada ?? 8,
                PermisosCsv: u.Permisos));
        }

        foreach (Operario o in operarios.Where(o => !operariosConLogin.Contains(o.Id)))
        {
            filas.Add(new PersonaFila(
                UsuarioId: null,
                OperarioId: o.Id,
                Nombre: o.Nombre,
                NombreUsuario: null,
                Rol: null,
                TieneAcceso: false,
                EsOperario: true,
                Activo: o.Activo,
                CostoHora: o.CostoHora,
                PrecioHoraVenta: o.PrecioHoraVenta,
                HorasJornada: o.HorasJornada,
                PermisosCsv: null));
        }

        return filas.OrderBy(f => f.Nombre).ToList();
    }

    /// <summary>
    /// No te puedes quedar sin ninguna cuenta activa del taller que pueda abrir «Gestión de usuarios»:
    /// si tras el cambio no quedara ninguna, y antes sí la había, se rechaza el cambio.
    /// </summary>
    /// <param name="usuarioId">La cuenta que se está editando o borrando, o <c>null</c> si se va a
    /// crear una cuenta nueva (en cuyo caso no se comprueba nada).</param>
    /// <param name="permisosNuevos">Si se está cambiando el acceso, el conjunto de permisos que va a
    /// quedarse esa cuenta; <c>null</c> para usar los del rol.</param>
    /// <param name="rolNuevo">Si se está cambiando el acceso, el rol que va a quedarse esa cuenta;
    /// <c>null</c> para usar el rol que ya tiene.</param>
    /// <param name="tendraAcceso">Si, tras el cambio, la cuenta seguiría pudiendo entrar en la app
    /// —false si se borra la cuenta o se le quita el acceso del todo.</param>
    private async Task ExigirQueQuedeAlgunAdministradorAsync(int? usuarioId, HashSet<Permiso>? permisosNuevos, RolUsuario? rolNuevo, bool tendraAcceso)
    {
        List<Usuario> activos = await _db.Usuarios.Where(u => u.Activo).ToListAsync();

        if (!usuarioId.HasValue)
        {
            return;
        }

        bool quedaAlguno = activos.Any(u =>
        {
            // Every other active account counts with the permissions it has now.
            if (u.Id != usuarioId.Value)
            {
                return Permisos.Tiene(u, Permiso.GestionUsuarios);
            }

            if (!tendraAcceso)
            {
                return false;
            }

            // For the account being edited, explicit permisosNuevos take precedence. Otherwise the
            // role's defaults apply, from rolNuevo or else the current role.
            HashSet<Permiso> permisos = permisosNuevos ?? new HashSet<Permiso>(Permisos.DelRol(rolNuevo ?? u.Rol));
            return permisos.Contains(Permiso.GestionUsuarios);
        });

        if (quedaAlguno)
        {
            return;
        }

        // If no account could manage users before, the change cannot make things worse, so it is
        // allowed.
        bool habiaAlguno = activos.Any(u => Permisos.Tiene(u, Permiso.GestionUsuarios));
        if (!habiaAlguno)
        {
            return;
        }

        throw new InvalidOperationException("No se puede guardar: el taller se quedaría sin ninguna cuenta que pueda gestionar usuarios y permisos, y ya no se podría volver a entrar en Personal. Dale primero «Gestión de usuarios» a otra persona.");
    }

    /// <summary>
    /// Guarda la persona entera con una sola acción: crea o actualiza lo que tenga que haber en cada
    /// tabla y enlaza las dos por su id. El nombre completo se escribe una sola vez y fluye a los
    /// dos lados.
    /// </summary>
    /// <remarks>
    /// No hay transacción única: si algo falla a mitad, puede quedar guardado el operario sin su
    /// usuario, o al revés.
    /// </remarks>
    public async Task GuardarAsync(PersonaEdicion e)
    {
        if (string.IsNullOrWhiteSpace(e.Nombre))
        {
            throw new InvalidOperationException("El nombre es obligatorio.");
        }
        if (!e.DarAcceso && !e.EsOperario)
        {
            throw new InvalidOperationException("La persona debe tener acceso, fichar su tiempo, o ambos.");
        }
        if (e.DarAcceso && string.IsNullOrWhiteSpace(e.NombreUsuario))
        {
            throw new InvalidOperationException("Escribe el nombre de usuario para el acceso.");
        }
        if (e.DarAcceso && e.UsuarioId == null && string.IsNullOrWhiteSpace(e.PasswordPlano))
        {
            throw new InvalidOperationException("Escribe una contraseña para el nuevo acceso.");
        }

        if (e.DarAcceso)
        {
            string nombreNorm = e.NombreUsuario!.Trim();
            var existentes = await _db.Usuarios
                .Select(u => new { u.Id, u.NombreUsuario })
                .ToListAsync();
            // Names are compared trimmed on the input side and case-insensitively. For a new
            // account UsuarioId is null, so every user whose id is not 0 is compared.
            if (existentes.Any(u => u.Id != e.UsuarioId.GetValueOrDefault()
                && string.Equals(u.NombreUsuario, nombreNorm, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Ese nombre de usuario ya está en uso.");
            }
        }

        HashSet<Permiso>? permisosNuevos = e.DarAcceso ? Permisos.Parse(e.PermisosCsv) : null;
        // This runs before any write, so a rejected change leaves both tables untouched. Without
        // access, the account is checked as one that will no longer log in.
        await ExigirQueQuedeAlgunAdministradorAsync(e.UsuarioId, permisosNuevos, e.DarAcceso ? e.Rol : null, e.DarAcceso);

        string nombre = e.Nombre.Trim();

        // The operario is saved first because the account links to its id.
        int? operarioIdGuardado = null;
        if (e.EsOperario)
        {
            if (e.OperarioId is int operarioId)
            {
                Operario? operario = await _operarios.ObtenerAsync(operarioId);
                if (operario is not null)
                {
                    operario.Nombre = nombre;
                    // Saving reactivates an operario that was inactive.
                    operario.Activo = true;
                    operario.CostoHora = e.CostoHora;
                    operario.PrecioHoraVenta = e.PrecioHoraVenta;
                    operario.HorasJornada = e.HorasJornada;
                    await _operarios.ActualizarAsync(operario);
                    operarioIdGuardado = operario.Id;
                }
                else
                {
                    // El operario al que apuntaba ya no existe: se crea uno nuevo en vez de vincularle
                    // un id que ya no vale para nada.
                    Operario creado = await _operarios.CrearAsync(new Operario
                    {
                        Nombre = nombre,
                        Activo = true,
                        CostoHora = e.CostoHora,
                        PrecioHoraVenta = e.PrecioHoraVenta,
                        HorasJornada = e.HorasJornada
                    });
                    operarioIdGuardado = creado.Id;
                }
            }
            else
            {
                Operario creado = await _operarios.CrearAsync(new Operario
                {
                    Nombre = nombre,
                    Activo = true,
                    CostoHora = e.CostoHora,
                    PrecioHoraVenta = e.PrecioHoraVenta,
                    HorasJornada = e.HorasJornada
                });
                operarioIdGuardado = creado.Id;
            }
        }

        if (e.DarAcceso)
        {
            Usuario? usuario = e.UsuarioId is int uid
                ? await _db.Usuarios.FindAsync(uid)
                : null;

            if (usuario is null)
            {
                usuario = await _usuarios.CrearAsync(new Usuario
                {
                    NombreUsuario = e.NombreUsuario!.Trim(),
                    NombreCompleto = nombre,
                    Rol = e.Rol,
                    Permisos = e.PermisosCsv,
                    Activo = true,
                    OperarioId = operarioIdGuardado,
                    DebeCambiarPassword = true
                }, e.PasswordPlano!);
            }
            else
            {
                usuario.NombreUsuario = e.NombreUsuario!.Trim();
                usuario.NombreCompleto = nombre;
                usuario.Rol = e.Rol;
                usuario.Permisos = e.PermisosCsv;
                usuario.Activo = true;
                // When EsOperario is false this is null, so the account's link is cleared before
                // the operario is deleted below.
                usuario.OperarioId = operarioIdGuardado;
                await _usuarios.ActualizarAsync(usuario);
                // Contraseña vacía al EDITAR significa «no cambiar la actual».
                if (!string.IsNullOrWhiteSpace(e.PasswordPlano))
                {
                    await _usuarios.CambiarPasswordAsync(usuario.Id, e.PasswordPlano!, marcarCambioPendiente: true);
                }
            }
        }
        else if (e.UsuarioId is int usuarioIdBorrar)
        {
            // Removing access deletes the account rather than deactivating it.
            await _usuarios.EliminarAsync(usuarioIdBorrar);
        }

        if (!e.EsOperario && e.OperarioId is int operarioIdBorrar)
        {
            await _operarios.EliminarAsync(operarioIdBorrar);
        }
    }

    /// <summary>
    /// Borra la persona: si tiene fila de operario se borra esa; si no, su usuario.
    /// </summary>
    public async Task<bool> EliminarAsync(PersonaFila fila)
    {
        if (fila.UsuarioId is int usuarioId)
        {
            // The check runs as if the account loses access, and it runs before anything is
            // deleted.
            await ExigirQueQuedeAlgunAdministradorAsync(usuarioId, null, null, tendraAcceso: false);
        }

        if (fila.OperarioId is int operarioId)
        {
            return await _operarios.EliminarAsync(operarioId);
        }
        if (fila.UsuarioId is int usuarioIdBorrar)
        {
            return await _usuarios.EliminarAsync(usuarioIdBorrar);
        }
        return false;
    }
}
