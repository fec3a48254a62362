using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
namespace Taller.Data;

/// <summary>Factoría de tiempo de diseño para que "dotnet ef" encuentre el contexto.</summary>
public class TallerDbContextFactory : IDesignTimeDbContextFactory<TallerDbContext>
{
    /// <summary>
    /// Without --sqlserver, this uses the same local file as the application, so "dotnet ef
    /// database update" applies to that database.
    /// </summary>
    public TallerDbContext CreateDbContext(string[] args)
    {
        // "dotnet ef ... -- --sqlserver" genera el juego de migraciones del modo Red.
        var options = (args.Contains("--sqlserver")
            ? new DbContextOptionsBuilder<TallerDbContext>().UseSqlServer("Server=.;Database=OrdenMotor;Trusted_Connection=True")
            : new DbContextOptionsBuilder<TallerDbContext>().UseSqlite($"Data Source={TallerDbContext.DefaultDbPath()}"))
            .Options;
        return new TallerDbContext(options);
    }
}
