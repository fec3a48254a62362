/*
 * Defines the EF Core model of the workshop database and the paths of its data folders. One model
 * serves both SQLite and SQL Server: OnConfiguring swaps in MigracionesPorProveedor so migrations
 * follow the active provider. OnModelCreating sets keys, unique indexes (one filtered with quoting
 * for the provider) and delete behaviours. Each entity that implements ITieneVersion uses its
 * Version as a concurrency token, and both SaveChanges overrides increment it on modified entries
 * before EF writes, so saving a stale copy fails.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Taller.Domain;

namespace Taller.Data;

/// <summary>Contexto de la base del taller (SQLite en local, SQL Server en modo Red).</summary>
public class TallerDbContext : DbContext
{
    /// <summary>
    /// The caller's options choose SQLite or SQL Server; the rest of the model adapts through
    /// Database.IsSqlServer().
    /// </summary>
    public TallerDbContext(DbContextOptions<TallerDbContext> options) : base(options) { }

    // Carpetas de datos: todas cuelgan de CarpetaDatos (%APPDATA%\OrdenMotor).
    public static string DefaultDbPath() => Path.Combine(CarpetaDatos.Raiz(), "taller.db");
    public static string DocumentosFolder() => CarpetaDatos.Sub("documentos");
    public static string FacturasFolder() => CarpetaDatos.Sub("facturas");
    public static string InformesFolder() => CarpetaDatos.Sub("informes");
    public static string StockQRFolder() => CarpetaDatos.Sub("stock_qr");
    public static string ImagenesOTBaseFolder() => CarpetaDatos.Sub("imagenes_ot");
    /// <summary>
    /// Each work order gets a subfolder named after its id, e.g. order 42 uses imagenes_ot\42 under
    /// the data root.
    /// </summary>
    public static string ImagenesOTFolder(int ordenTrabajoId) => CarpetaDatos.Sub("imagenes_ot", ordenTrabajoId.ToString());

    // Los nombres de tabla son los de estas propiedades: ResetDatosService y FacturaRepository los usan en crudo.
    public DbSet<AccionAplicada> AccionesAplicadas => Set<AccionAplicada>();
    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access, so these DbSets hold no state of their
    /// own.
    /// </summary>
    public DbSet<Almacen> Almacenes => Set<Almacen>();
    public DbSet<AplicacionArticulo> AplicacionesArticulo => Set<AplicacionArticulo>();
    public DbSet<AprobacionToken> AprobacionTokens => Set<AprobacionToken>();
    public DbSet<Articulo> Articulos => Set<Articulo>();
    public DbSet<Ausencia> Ausencias => Set<Ausencia>();
    public DbSet<AvisoPreorden> AvisosPreorden => Set<AvisoPreorden>();
    public DbSet<CambioEstadoFactura> CambiosEstadoFactura => Set<CambioEstadoFactura>();
    public DbSet<CambioEstadoOT> CambiosEstadoOT => Set<CambioEstadoOT>();
    public DbSet<CambioEstadoPresupuesto> CambiosEstadoPresupuesto => Set<CambioEstadoPresupuesto>();
    public DbSet<CierreCaja> CierresCaja => Set<CierreCaja>();
    public DbSet<Cita> Citas => Set<Cita>();
    public DbSet<Cliente> Clientes => Set<Cliente>();
    public DbSet<CobroFactura> CobrosFactura => Set<CobroFactura>();
    public DbSet<Factura> Facturas => Set<Factura>();
    public DbSet<FacturaOrdenTrabajo> FacturasOrdenesTrabajo => Set<FacturaOrdenTrabajo>();
    public DbSet<FacturaProveedor> FacturasProveedor => Set<FacturaProveedor>();
    public DbSet<FichaRecepcionVehiculo> FichasRecepcionVehiculo => Set<FichaRecepcionVehiculo>();
    public DbSet<ImagenOT> ImagenesOT => Set<ImagenOT>();
    public DbSet<LineaFactura> LineasFactura => Set<LineaFactura>();
    public DbSet<LineaOT> LineasOT => Set<LineaOT>();
    public DbSet<LineaPedidoProveedor> LineasPedidoProveedor => Set<LineaPedidoProveedor>();
    public DbSet<LineaPresupuesto> LineasPresupuesto => Set<LineaPresupuesto>();
    public DbSet<LineaRecepcion> LineasRecepcion => Set<LineaRecepcion>();
    public DbSet<LineaRemesaSepa> LineasRemesaSepa => Set<LineaRemesaSepa>();
    public DbSet<MovimientoStock> MovimientosStock => Set<MovimientoStock>();
    public DbSet<NumeroSerie> NumerosSerie => Set<NumeroSerie>();
    public DbSet<Operario> Operarios => Set<Operario>();
    public DbSet<OrdenTrabajo> OrdenesTrabajo => Set<OrdenTrabajo>();
    public DbSet<OrdenTrabajoOperario> OrdenesTrabajoOperarios => Set<OrdenTrabajoOperario>();
    public DbSet<PedidoProveedor> PedidosProveedor => Set<PedidoProveedor>();
    public DbSet<PlantillaOT> PlantillasOT => Set<PlantillaOT>();
    public DbSet<PlantillaPresupuesto> PlantillasPresupuesto => Set<PlantillaPresupuesto>();
    public DbSet<PrestamoVehiculo> PrestamosVehiculo => Set<PrestamoVehiculo>();
    public DbSet<Presupuesto> Presupuestos => Set<Presupuesto>();
    public DbSet<Proveedor> Proveedores => Set<Proveedor>();
    public DbSet<RecepcionMercancia> RecepcionesMercancia => Set<RecepcionMercancia>();
    public DbSet<RegistroActividad> RegistrosActividad => Set<RegistroActividad>();
    public DbSet<RegistroAnulacion> RegistrosAnulacion => Set<RegistroAnulacion>();
    public DbSet<RegistroCadena> RegistrosCadena => Set<RegistroCadena>();
    public DbSet<RegistroMantenimiento> RegistrosMantenimiento => Set<RegistroMantenimiento>();
    public DbSet<RegistroTiempo> RegistrosTiempo => Set<RegistroTiempo>();
    public DbSet<RemesaSepa> RemesasSepa => Set<RemesaSepa>();
    public DbSet<SelloEnvio> SellosEnvio => Set<SelloEnvio>();
    public DbSet<Usuario> Usuarios => Set<Usuario>();
    public DbSet<Vehiculo> Vehiculos => Set<Vehiculo>();
    public DbSet<VehiculoSustituto> VehiculosSustituto => Set<VehiculoSustituto>();
    public DbSet<VerifacturaIntento> VerifacturaIntentos => Set<VerifacturaIntento>();

    /// <summary>
    /// Set here rather than by the caller, so every instance, whatever options it was built with,
    /// uses MigracionesPorProveedor when Migrate() runs.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        // Cada proveedor aplica su propio juego de migraciones (Migrations/Sqlite, Migrations/SqlServer).
        => optionsBuilder.ReplaceService<IMigrationsAssembly, MigracionesPorProveedor>();

    /// <summary>
    /// Every decimal property gets precision 18 and scale 4, so amounts and quantities keep four
    /// decimal places in both providers unless a property is configured otherwise.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        => configurationBuilder.Properties<decimal>().HavePrecision(18, 4);

    protected override void OnModelCreating(ModelBuilder b)
    {
        // These two entities are keyed by Clave instead of a conventional Id.
        b.Entity<AccionAplicada>().HasKey(a => a.Clave);
        b.Entity<SelloEnvio>().HasKey(s => s.Clave);
        // With composite keys an operator can appear only once per work order, and an invoice can
        // link a given work order only once.
        b.Entity<OrdenTrabajoOperario>().HasKey(o => new { o.OrdenTrabajoId, o.OperarioId });
        b.Entity<FacturaOrdenTrabajo>().HasKey(f => new { f.FacturaId, f.OrdenTrabajoId });

        // Números de documento únicos: los repositorios reintentan al chocar.
        b.Entity<Factura>().HasIndex(f => f.Numero).IsUnique();
        // A second insert with an existing number fails with the kind of DbUpdateException that
        // ColisionBd.EsColisionUnicidad looks for, so the caller can take a new number and retry.
        b.Entity<Presupuesto>().HasIndex(p => p.Numero).IsUnique();
        b.Entity<PedidoProveedor>().HasIndex(p => p.Numero).IsUnique();
        b.Entity<RecepcionMercancia>().HasIndex(r => r.Numero).IsUnique();
        // No two RegistroCadena entries can share the same Secuencia position.
        b.Entity<RegistroCadena>().HasIndex(r => r.Secuencia).IsUnique();
        // At most one appointment can come from each online request id.
        b.Entity<Cita>().HasIndex(c => c.SolicitudOnlineId).IsUnique();
        // Allows one reception sheet per work order. The FacturaOrdenTrabajo index below is
        // filtered on Viva = 1, so links that are no longer live may repeat an OT; the column is
        // quoted with brackets on SQL Server and double quotes on SQLite.
        b.Entity<FichaRecepcionVehiculo>().HasIndex(f => f.OrdenTrabajoId).IsUnique();
        // Una sola factura viva por OT (FacturaRepository.EsVinculoOtDuplicado).
        b.Entity<FacturaOrdenTrabajo>().HasIndex(f => f.OrdenTrabajoId).IsUnique()
            .HasFilter(Database.IsSqlServer() ? "[Viva] = 1" : "\"Viva\" = 1");

        // The schema limits this note to 200 characters.
        b.Entity<OrdenTrabajo>().Property(o => o.NotaEsperaPieza).HasMaxLength(200);

        // Comportamientos de borrado que esperan los repositorios.
        b.Entity<Factura>().HasOne(f => f.Cliente).WithMany().HasForeignKey(f => f.ClienteId).OnDelete(DeleteBehavior.SetNull);
        // Unlike the Factura relation above, where deleting a client sets ClienteId to null and
        // keeps the invoice, Restrict makes a delete fail while dependents exist, e.g. a work
        // order linked to an invoice, a vehicle with work orders, or a client with quotes or
        // loans.
        b.Entity<FacturaOrdenTrabajo>().HasOne(f => f.OrdenTrabajo).WithMany().HasForeignKey(f => f.OrdenTrabajoId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<OrdenTrabajo>().HasOne(o => o.Vehiculo).WithMany(v => v.OrdenesTrabajo).HasForeignKey(o => o.VehiculoId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<Presupuesto>().HasOne(p => p.Cliente).WithMany().HasForeignKey(p => p.ClienteId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<PrestamoVehiculo>().HasOne(p => p.Cliente).WithMany().HasForeignKey(p => p.ClienteId).OnDelete(DeleteBehavior.Restrict);
        // La base rechaza borrar un coche con préstamos (la pantalla espera DbUpdateException).
        b.Entity<PrestamoVehiculo>().HasOne(p => p.VehiculoSustituto).WithMany().HasForeignKey(p => p.VehiculoSustitutoId).OnDelete(DeleteBehavior.ClientNoAction);
        // Suppliers with orders or supplier invoices cannot be deleted, and neither can orders
        // that have receptions.
        b.Entity<PedidoProveedor>().HasOne(p => p.Proveedor).WithMany().HasForeignKey(p => p.ProveedorId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<FacturaProveedor>().HasOne(f => f.Proveedor).WithMany().HasForeignKey(f => f.ProveedorId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<RecepcionMercancia>().HasOne(r => r.PedidoProveedor).WithMany().HasForeignKey(r => r.PedidoProveedorId).OnDelete(DeleteBehavior.Restrict);
        // La cita conserva los datos de quien la pidió: borrar su vehículo o su cliente solo la desvincula.
        // Del cliente la desvincula EF (ClienteRepository carga sus citas): SQL Server no admite una
        // segunda ruta de SET NULL junto a la de Cliente → Vehículo → Cita.
        b.Entity<Cita>().HasOne(c => c.Vehiculo).WithMany().HasForeignKey(c => c.VehiculoId).OnDelete(DeleteBehavior.SetNull);
        // An article referenced by any work order, invoice, order or reception line cannot be
        // deleted, so those lines keep their article.
        b.Entity<LineaOT>().HasOne(l => l.Articulo).WithMany().HasForeignKey(l => l.ArticuloId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<LineaFactura>().HasOne(l => l.Articulo).WithMany().HasForeignKey(l => l.ArticuloId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<LineaPedidoProveedor>().HasOne(l => l.Articulo).WithMany().HasForeignKey(l => l.ArticuloId).OnDelete(DeleteBehavior.Restrict);
        // This relation has no navigation property: only the LineaPedidoProveedorId foreign key
        // ties a reception line to its order line.
        b.Entity<LineaRecepcion>().HasOne<LineaPedidoProveedor>().WithMany().HasForeignKey(l => l.LineaPedidoProveedorId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<LineaRecepcion>().HasOne(l => l.Articulo).WithMany().HasForeignKey(l => l.ArticuloId).OnDelete(DeleteBehavior.Restrict);

        // El número de versión es el testigo de concurrencia (lo sube SaveChanges).
        foreach (var tipo in b.Model.GetEntityTypes().Where(t => typeof(ITieneVersion).IsAssignableFrom(t.ClrType)))
            b.Entity(tipo.ClrType).Property(nameof(ITieneVersion.Version)).IsConcurrencyToken();
    }

    /// <summary>
    /// DbContext's parameterless SaveChanges() and SaveChangesAsync(CancellationToken) end up in
    /// these overloads, so every save path bumps versions. Because Version is a concurrency token,
    /// the UPDATE compares against the value originally loaded; if another context saved in
    /// between, no row matches and EF throws DbUpdateConcurrencyException.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        SubirVersiones();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        SubirVersiones();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// Only Modified entries are incremented, e.g. an entity loaded with Version 3 and edited is
    /// written with 4; added entities keep the Version they were created with, and deleted ones are
    /// not changed.
    /// </summary>
    private void SubirVersiones()
    {
        foreach (var e in ChangeTracker.Entries<ITieneVersion>().Where(e => e.State == EntityState.Modified))
            e.Entity.Version++;
    }
}
