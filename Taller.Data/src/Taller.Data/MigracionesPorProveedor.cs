using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;

namespace Taller.Data;

/// <summary>
/// Expone a Migrate() solo las migraciones del proveedor activo: las de
/// <c>Taller.Data.Migrations.Sqlite</c> o <c>.SqlServer</c>, más las comunes de
/// <c>Taller.Data.Migrations</c> (AddProductoFields, que ya figura en bases instaladas).
/// </summary>
#pragma warning disable EF1001 // MigrationsAssembly es API interna de EF
public class MigracionesPorProveedor : MigrationsAssembly
{
    private readonly string _espacio;
    /// <summary>
    /// Built on first access and then reused. Keys are migration ids, kept sorted so Migrate()
    /// applies them in id order.
    /// </summary>
    private IReadOnlyDictionary<string, TypeInfo>? _migraciones;

    /// <summary>
    /// The provider is fixed once per instance: SQL Server if the context uses it, otherwise
    /// SQLite.
    /// </summary>
    public MigracionesPorProveedor(ICurrentDbContext currentContext, IDbContextOptions options,
        IMigrationsIdGenerator idGenerator, IDiagnosticsLogger<DbLoggerCategory.Migrations> logger)
        : base(currentContext, options, idGenerator, logger)
        => _espacio = "Taller.Data.Migrations." + (currentContext.Context.Database.IsSqlServer() ? "SqlServer" : "Sqlite");

    /// <summary>
    /// Migrations in the common namespace are included for both providers.
    /// </summary>
    private bool EsDelProveedor(Type t) => t.Namespace == _espacio || t.Namespace == "Taller.Data.Migrations";

    // Los dos juegos comparten ids, así que no vale la lista de la clase base (que los junta todos).
    public override IReadOnlyDictionary<string, TypeInfo> Migrations
        => _migraciones ??= new SortedList<string, TypeInfo>(Assembly.DefinedTypes
            .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(Migration)) && EsDelProveedor(t)
                && t.GetCustomAttribute<DbContextAttribute>()?.ContextType == typeof(TallerDbContext))
            .ToDictionary(t => t.GetCustomAttribute<MigrationAttribute>()!.Id, t => t));

    /// <summary>
    /// Only the active provider's namespace is searched. The result is null when it has no
    /// snapshot.
    /// </summary>
    public override ModelSnapshot? ModelSnapshot
        => Assembly.GetTypes().Where(t => t.Namespace == _espacio && typeof(ModelSnapshot).IsAssignableFrom(t))
            .Select(t => (ModelSnapshot)Activator.CreateInstance(t)!).FirstOrDefault();
}
