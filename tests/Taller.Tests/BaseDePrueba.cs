using Microsoft.EntityFrameworkCore;
using Taller.Data;

namespace Taller.Tests;

/// <summary>Una base SQLite nueva en un fichero temporal, migrada como lo hace el programa al arrancar.</summary>
public sealed class BaseDePrueba : IDisposable
{
    private readonly string _ruta = Path.Combine(Path.GetTempPath(), $"taller-{Guid.NewGuid():N}.db");

    public BaseDePrueba()
    {
        using var db = Crear();
        db.Database.Migrate();
    }

    /// <summary>
    /// Pooling=False leaves no pooled connection holding the file open, so Dispose can delete it.
    /// </summary>
    public string Cadena => $"Data Source={_ruta};Pooling=False";

    /// <summary>Un contexto nuevo sobre la misma base (cada pantalla tiene el suyo).</summary>
    public TallerDbContext Crear()
        => new(new DbContextOptionsBuilder<TallerDbContext>().UseSqlite(Cadena).Options);

    public void Dispose()
    {
        // Also removes SQLite's WAL side files. File.Delete does not throw when one of them does
        // not exist.
        foreach (var f in new[] { _ruta, _ruta + "-wal", _ruta + "-shm" }) File.Delete(f);
    }
}
