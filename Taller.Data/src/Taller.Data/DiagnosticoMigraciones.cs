using Microsoft.EntityFrameworkCore;

namespace Taller.Data;

/// <summary>Comprueba si la BBDD ya pertenece a una versión más nueva de la
/// aplicación: tiene aplicadas migraciones que esta versión no conoce.</summary>
public static class DiagnosticoMigraciones
{
    /// <summary>
    /// Any failure while reading the migration history counts as "not newer", so this check on its
    /// own never blocks startup.
    /// </summary>
    public static bool BaseEsDeVersionMasNueva(TallerDbContext db)
    {
        try
        {
            var aplicadas = db.Database.GetAppliedMigrations();
            var conocidas = db.Database.GetMigrations().ToHashSet();
            return aplicadas.Any(m => !conocidas.Contains(m));
        }
        catch
        {
            return false;
        }
    }
}
