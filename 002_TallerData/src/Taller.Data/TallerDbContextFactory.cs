using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
namespace Taller.Data;

/// <summary>Factoría de tiempo de diseño para que "dotnet ef" encuentre el contexto.</summary>
public class TallerDbContextFactory : IDesignTimeDbContextFactory<TallerDbContext>
{
    public TallerDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<TallerDbContext>()
            .UseSqlite($"Data Source={TallerDbContext.DefaultDbPath()}")
            .Options;
        return new TallerDbContext(options);
    }
}
