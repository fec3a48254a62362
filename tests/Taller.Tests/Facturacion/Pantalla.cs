using Taller.Data;

namespace Taller.Tests.Facturacion;

/// <summary>
/// Una pantalla con UN contexto para todos sus repositorios y servicios, como el ámbito de App.CrearParaPantalla
/// (AddDbContext con vida Scoped). ProgramaDePrueba registra antes TallerDbContext como transitorio (entra en
/// Registrables de Taller.Data) y AddDbContext ya no lo cambia: cada repositorio tendría su contexto, y una
/// transacción de uno bloquea el guardado del otro en SQLite.
/// </summary>
internal static class Pantalla
{
    public static T Crear<T>(ProgramaDePrueba p, TallerDbContext db) => (T)Crear(typeof(T), p, db);

    /// <summary>
    /// Builds t with its widest constructor and shares db with every dependency that reaches
    /// TallerDbContext, so repositories never open a second transaction against each other.
    /// Optional string parameters get null; anything else comes from the container.
    /// </summary>
    private static object Crear(Type t, ProgramaDePrueba p, TallerDbContext db)
    {
        if (t == typeof(TallerDbContext)) return db;
        if (!UsaContexto(t)) return p.Servicios.GetService(t)!;
        var ctor = t.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        return ctor.Invoke(ctor.GetParameters().Select(pa =>
            pa.HasDefaultValue && pa.ParameterType == typeof(string) ? null : Crear(pa.ParameterType, p, db)).ToArray());
    }

    /// <summary>
    /// A Taller.* class counts when any constructor parameter, however deep, ends in
    /// TallerDbContext. Types outside Taller.* never count and are always taken from the container.
    /// </summary>
    private static bool UsaContexto(Type t) => t == typeof(TallerDbContext) || (t.Namespace?.StartsWith("Taller.") == true
        && t.IsClass && t.GetConstructors().SelectMany(c => c.GetParameters()).Any(pa => UsaContexto(pa.ParameterType)));
}
