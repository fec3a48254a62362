using Microsoft.EntityFrameworkCore;

namespace Taller.Data;

/// <summary>Reconoce los errores de la base de datos que interesan a los repositorios.</summary>
public static class ColisionBd
{
    /// <summary>
    /// "Hay otro registro con ese valor" (UNIQUE de SQLite / 2601-2627 de SQL Server): la
    /// escritura perdió la carrera contra un índice único y se puede reintentar.
    /// </summary>
    public static bool EsColisionUnicidad(DbUpdateException ex)
    {
        // The provider's own error usually comes as the inner exception, so its text is checked
        // first.
        var msg = ex.InnerException?.Message ?? ex.Message;
        // This matches on message text, so any message that contains these words or codes counts
        // as a collision.
        return msg.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("duplicate", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("2601") || msg.Contains("2627");
    }
}
