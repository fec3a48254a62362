namespace Taller.Domain;

/// <summary>Lo que puede hacer cada cuenta, y qué cuentas hacen qué.</summary>
public static class Permisos
{
    /// <summary>Todos los permisos existentes.</summary>
    public static readonly Permiso[] Todos = Enum.GetValues<Permiso>();

    /// <summary>
    /// El recepcionista atiende clientes, cobra y presta coches de sustitución; el mecánico solo
    /// su puesto de trabajo. Las dos se pueden ajustar marcando y desmarcando — esto solo es el
    /// punto de partida del rol.
    /// </summary>
    public static IReadOnlySet<Permiso> DelRol(RolUsuario rol)
        => rol switch
        {
            RolUsuario.Jefe => new HashSet<Permiso>(Todos),

            RolUsuario.Recepcionista => new HashSet<Permiso>
            {
                Permiso.Dashboard, Permiso.Clientes, Permiso.Facturacion, Permiso.Tpv,
                Permiso.Agenda, Permiso.VehiculosSustitucion, Permiso.ControlTiempos,
                Permiso.Caja, Permiso.EntradaRapida, Permiso.Operarios,
            },

            RolUsuario.Mecanico => new HashSet<Permiso> { Permiso.Tpv, Permiso.ControlTiempos },

            _ => new HashSet<Permiso>(),
        };

    /// <summary>
    /// Lo que esta cuenta puede hacer de verdad: los permisos marcados a mano o, si no hay
    /// ninguno guardado, los de su rol.
    /// </summary>
    public static IReadOnlySet<Permiso> Efectivos(Usuario usuario)
        => Parse(usuario.Permisos) ?? new HashSet<Permiso>(DelRol(usuario.Rol));

    /// <summary>
    /// Parses usuario.Permisos again on every call. Keep the result of Efectivos when checking many
    /// permissions in a row.
    /// </summary>
    public static bool Tiene(Usuario usuario, Permiso permiso) => Efectivos(usuario).Contains(permiso);

    /// <summary>
    /// ¿Tiene esta cuenta permisos de administración? Lo que manda es lo que puede, no el rango
    /// que figura al lado.
    /// </summary>
    public static bool EsCuentaConMando(Usuario usuario)
    {
        // Decided by effective permissions, not Rol: a Mecanico granted Caja counts, and a Jefe
        // stripped of all these does not.
        var efectivos = Efectivos(usuario);
        return efectivos.Contains(Permiso.GestionUsuarios)
            || efectivos.Contains(Permiso.HerramientasSistema)
            || efectivos.Contains(Permiso.Caja)
            || efectivos.Contains(Permiso.Facturacion)
            || efectivos.Contains(Permiso.AnularFacturas)
            || efectivos.Contains(Permiso.EliminarDatos)
            || efectivos.Contains(Permiso.Configuracion);
    }

    /// <summary>
    /// Nombres de permiso separados por comas; los que no se reconocen se ignoran.
    /// </summary>
    public static HashSet<Permiso>? Parse(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv)) return null; // → valor por defecto del rol
        // The sentinel means every permission was unticked. The result is an empty set, not the
        // role defaults.
        if (csv.Trim() is ListaVaciaCentinela) return new HashSet<Permiso>();

        var result = new HashSet<Permiso>();
        foreach (var nombre in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Names are matched case-sensitively, and unknown names are dropped silently. Renaming
            // a Permiso member therefore removes it from every stored account.
            if (Enum.TryParse<Permiso>(nombre, out var p)) result.Add(p);
        }
        // A string of only commas also ends up as an empty set, the same as the sentinel.
        return result;
    }

    /// <summary>
    /// Inverse of Parse: {Caja, Tpv} gives "Caja,Tpv" and no permissions give "-". It never returns
    /// null, so saving its result always overrides the role.
    /// </summary>
    public static string Serializar(IEnumerable<Permiso> permisos)
    {
        // Distinguir "no he mirado los permisos todavía" (null, la cuenta obedece al rol) de "me he
        // dejado todo desmarcado": el centinela de la columna.
        var lista = permisos.Distinct().ToList();
        return lista.Count is 0 ? ListaVaciaCentinela : string.Join(',', lista);
    }

    /// <summary>
    /// Must not be a Permiso name and must survive Trim, or Parse would read it as a list.
    /// </summary>
    const string ListaVaciaCentinela = "-";
}
