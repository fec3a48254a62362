/*
 * Creates the complete SQL Server schema for the program's data in Up and removes it again in
 * Down. Up first creates the tables whose foreign keys point nowhere, then each remaining table
 * only after every table it references, and adds all indexes last, so each constraint names a
 * table that already exists. Down drops children before parents, since SQL Server refuses to drop
 * a table that another table's foreign key still references. The delete action chosen on each
 * foreign key decides whether deleting a Cliente, Vehiculo, OrdenTrabajo, Articulo or Factura row
 * removes its dependents, sets their reference to NULL, or is rejected.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taller.Data.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AccionesAplicadas is keyed by the string Clave instead of an identity column, so the
            // caller supplies the key, and inserting a Clave that already exists fails with a
            // primary key violation. The key is nvarchar(450) rather than nvarchar(max) because
            // SQL Server limits an index key to 900 bytes and nvarchar takes 2 bytes per
            // character: 450 × 2 = 900. A max-length column cannot be a key at all. No other table
            // references this one.
            migrationBuilder.CreateTable(
                name: "AccionesAplicadas",
                columns: table => new
                {
                    Clave = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    AplicadaEn = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccionesAplicadas", x => x.Clave);
                });

            // The identity annotation "1, 1" makes SQL Server start Id at 1 and add 1 per inserted
            // row, so the first three Almacenes get 1, 2 and 3. Ids used by deleted rows or by
            // rolled-back inserts are not handed out again, so gaps are normal and code must not
            // assume the Ids are dense. Articulos and MovimientosStock reference this table with
            // no delete action, so an Almacen that is still referenced cannot be deleted.
            migrationBuilder.CreateTable(
                name: "Almacenes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Activo = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Almacenes", x => x.Id);
                });

            // CierresCaja stands alone, with no foreign keys in or out. Every amount is
            // decimal(18,4): 18 significant digits, of which 4 follow the point, leave 14 before
            // it, so the largest storable value is 99,999,999,999,999.9999, and 125.5 is kept as
            // 125.5000. Among these amounts only DiferenciaOriginal may be NULL. Version and
            // Reescrituras are ordinary int columns, not rowversion, so the database never changes
            // them by itself; whatever value is written stays.
            migrationBuilder.CreateTable(
                name: "CierresCaja",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Version = table.Column<int>(type: "int", nullable: false),
                    Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                    EfectivoContado = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    FechaCierre = table.Column<DateTime>(type: "datetime2", nullable: false),
                    TransferenciasCobradas = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    TarjetasCobradas = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    TotalSistema = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Diferencia = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    DiferenciaEfectivo = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    DiferenciaTarjeta = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    DiferenciaTransferencia = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Observaciones = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CerradoPor = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Reescrituras = table.Column<int>(type: "int", nullable: false),
                    DiferenciaOriginal = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CierresCaja", x => x.Id);
                });

            // Clientes is the parent of five tables, each with its own delete rule. Facturas get
            // their ClienteId set to NULL, and Vehiculos rows are deleted together with the
            // Cliente. Citas, Presupuestos and PrestamosVehiculo block the delete while they still
            // point at it. FormaPago, PlazoPagoDias and the two percentages are non-null with no
            // database default, so every insert carries an explicit value for them, zero included.
            // The many nullable text columns let a row exist with little more than Nombre.
            migrationBuilder.CreateTable(
                name: "Clientes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Version = table.Column<int>(type: "int", nullable: false),
                    Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    NifCif = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Direccion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Telefono = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Email = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FechaAlta = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FormaPago = table.Column<int>(type: "int", nullable: false),
                    PlazoPagoDias = table.Column<int>(type: "int", nullable: false),
                    DescuentoPorcentaje = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PorcentajeIRPF = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    IBAN = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    MandatoSEPA = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FechaMandatoSEPA = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Anonimizado = table.Column<bool>(type: "bit", nullable: false),
                    AceptaComunicaciones = table.Column<bool>(type: "bit", nullable: false),
                    FechaBajaComunicaciones = table.Column<DateTime>(type: "datetime2", nullable: true),
                    MotivoBajaComunicaciones = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FechaAnonimizacion = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Clientes", x => x.Id);
                });

            // Operarios is the parent of Ausencias, RegistrosTiempo and OrdenesTrabajoOperarios,
            // whose rows are deleted together with the Operario. Usuarios and Citas reference it
            // with no delete action. Deleting an Operario therefore succeeds only when no Usuario
            // and no Cita still names it; if one does, the whole DELETE fails and none of the
            // cascading deletions happen either. CostoHora, PrecioHoraVenta and HorasJornada share
            // the decimal(18,4) range, so a value such as 7.5 hours is stored exactly.
            migrationBuilder.CreateTable(
                name: "Operarios",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CostoHora = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PrecioHoraVenta = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Activo = table.Column<bool>(type: "bit", nullable: false),
                    HorasJornada = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Operarios", x => x.Id);
                });

            // PlantillasOT and PlantillasPresupuesto hold only a name, plus a creation date for
            // the first one. Their content lives in LineaPlantillaOT and
            // LineaPlantillaPresupuesto, which cascade from them, so deleting a template deletes
            // its lines in the same statement.
            migrationBuilder.CreateTable(
                name: "PlantillasOT",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlantillasOT", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "PlantillasPresupuesto",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlantillasPresupuesto", x => x.Id);
                });

            // Articulos references Proveedores with no delete action, and PedidosProveedor and
            // FacturasProveedor reference it with Restrict. A Proveedor with any article, order or
            // supplier invoice row therefore cannot be deleted, while setting Activo to 0 touches
            // none of those rows. DescuentoPorcentaje, RappelUmbralAnual and RappelPorcentaje are
            // non-null decimals with no database default.
            migrationBuilder.CreateTable(
                name: "Proveedores",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    NifCif = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Telefono = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Email = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Contacto = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Web = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Activo = table.Column<bool>(type: "bit", nullable: false),
                    DescuentoPorcentaje = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    RappelUmbralAnual = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    RappelPorcentaje = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Proveedores", x => x.Id);
                });

            // RegistrosActividad stores Usuario as free text, not as a foreign key to Usuarios.
            // Its rows are therefore unaffected when a Usuario row is deleted or renamed, and the
            // database does not check that the name exists. Fecha, Usuario and Accion are
            // required; Detalle may be NULL.
            migrationBuilder.CreateTable(
                name: "RegistrosActividad",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Usuario = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Accion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Detalle = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RegistrosActividad", x => x.Id);
                });

            // RegistrosCadena pairs its own identity Id with a separate bigint Secuencia. The
            // unique index IX_RegistrosCadena_Secuencia, created further down, rejects a second
            // row with a Secuencia already in use. A bigint holds values up to
            // 9,223,372,036,854,775,807, against 2,147,483,647 for an int. Facturas and
            // RegistrosAnulacion also carry a bigint SecuenciaCadena, but no constraint in this
            // schema ties those values to rows here.
            migrationBuilder.CreateTable(
                name: "RegistrosCadena",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Secuencia = table.Column<long>(type: "bigint", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RegistrosCadena", x => x.Id);
                });

            // Anulada is a plain bit; setting it changes nothing else in the database. The
            // LineasRemesaSepa rows cascade from RemesasSepa, so deleting a RemesaSepa removes its
            // lines, while the Facturas those lines point to are untouched. Total is a stored
            // decimal(18,4) value, and nothing in the schema checks it against the sum of the line
            // amounts.
            migrationBuilder.CreateTable(
                name: "RemesasSepa",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Numero = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FechaGeneracion = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FechaCobro = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Total = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Usuario = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Anulada = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RemesasSepa", x => x.Id);
                });

            // SellosEnvio is keyed by the string Clave, sized 450 for the same 900-byte index
            // limit as AccionesAplicadas. Its Id is a plain non-null int with no identity
            // annotation, so SQL Server does not generate it and every insert must supply a value.
            // The same Id may appear under different Clave values because nothing makes it unique.
            migrationBuilder.CreateTable(
                name: "SellosEnvio",
                columns: table => new
                {
                    Clave = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Id = table.Column<int>(type: "int", nullable: false),
                    Fecha = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SellosEnvio", x => x.Clave);
                });

            // Only PrestamosVehiculo references VehiculosSustituto, with no delete action, so a
            // substitute vehicle named by any PrestamosVehiculo row cannot be deleted. Disponible
            // is an independent bit that the database does not derive from open loans. It and the
            // Devuelto flag in PrestamosVehiculo agree only as far as whatever writes them keeps
            // them in step.
            migrationBuilder.CreateTable(
                name: "VehiculosSustituto",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Matricula = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Marca = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Modelo = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Km = table.Column<int>(type: "int", nullable: false),
                    Disponible = table.Column<bool>(type: "bit", nullable: false),
                    Observaciones = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Seguro = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    VencimientoSeguro = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Version = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VehiculosSustituto", x => x.Id);
                });

            // Numero is nvarchar(450) instead of max so that it can carry the unique index
            // IX_Facturas_Numero. FacturaRectificadaId is a nullable int with no foreign key, so
            // the database neither checks that it names an existing Factura nor reacts when that
            // Factura is deleted. HashAnterior, HashActual, NumeroAnterior, FechaAnterior and
            // SecuenciaCadena are plain columns; no constraint links one Factura to another.
            // FechaGeneracionRegistro is datetimeoffset, so its UTC offset is stored with it,
            // unlike the datetime2 columns.
            migrationBuilder.CreateTable(
                name: "Facturas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Version = table.Column<int>(type: "int", nullable: false),
                    Numero = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    TipoFactura = table.Column<int>(type: "int", nullable: false),
                    FacturaRectificadaId = table.Column<int>(type: "int", nullable: true),
                    ClienteId = table.Column<int>(type: "int", nullable: true),
                    Destinatario = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FechaEmision = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    FechaVencimiento = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FechaPago = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FormaPago = table.Column<int>(type: "int", nullable: false),
                    Subtotal = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    TotalIVA = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PorcentajeIVA = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PorcentajeIRPF = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    TotalIRPF = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Total = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    ImportePagado = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Observaciones = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    HashAnterior = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    HashActual = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    NumeroAnterior = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FechaAnterior = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CodigoQR = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EstadoEnvioAEAT = table.Column<int>(type: "int", nullable: false),
                    FechaGeneracionRegistro = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    SecuenciaCadena = table.Column<long>(type: "bigint", nullable: false),
                    EsHistorica = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Facturas", x => x.Id);
                    // ClienteId is nullable and uses SetNull, so deleting a Cliente keeps its
                    // Facturas and sets their ClienteId to NULL instead of removing them.
                    // Destinatario is a separate text column and is not touched. A Factura can
                    // also be inserted with no Cliente at all.
                    table.ForeignKey(
                        name: "FK_Facturas_Clientes_ClienteId",
                        column: x => x.ClienteId,
                        principalTable: "Clientes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Vehiculos requires a ClienteId, so every vehicle row belongs to exactly one Cliente.
            // Km is a non-null int. Anio, Bastidor and all the date columns, including the two
            // UltimoRecordatorio columns, may be NULL.
            migrationBuilder.CreateTable(
                name: "Vehiculos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Version = table.Column<int>(type: "int", nullable: false),
                    ClienteId = table.Column<int>(type: "int", nullable: false),
                    Matricula = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Marca = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Modelo = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Anio = table.Column<int>(type: "int", nullable: true),
                    Bastidor = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Km = table.Column<int>(type: "int", nullable: false),
                    Seguro = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    GarantiaHasta = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FechaITV = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FechaProximaRevision = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UltimoRecordatorioITV = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UltimoRecordatorioRevision = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Vehiculos", x => x.Id);
                    // Cascade makes deleting a Cliente delete its Vehiculos, and each of those
                    // deletions then applies the rules of the Vehiculo's own children.
                    // RegistrosMantenimiento rows are deleted too, and Citas get VehiculoId set to
                    // NULL. Any OrdenesTrabajo row (Restrict), AvisosPreorden row or Presupuestos
                    // row (no action) naming the Vehiculo makes the whole statement fail. So a
                    // Cliente whose Vehiculo has even one OrdenTrabajo cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Vehiculos_Clientes_ClienteId",
                        column: x => x.ClienteId,
                        principalTable: "Clientes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Ausencias stores an interval per Operario between FechaInicio and FechaFin. The
            // schema does not compare the two dates, and several rows for one Operario may
            // overlap. Aprobada is a non-null bit, while AprobadaPor and FechaAprobacion may be
            // NULL.
            migrationBuilder.CreateTable(
                name: "Ausencias",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OperarioId = table.Column<int>(type: "int", nullable: false),
                    FechaInicio = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FechaFin = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Aprobada = table.Column<bool>(type: "bit", nullable: false),
                    AprobadaPor = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FechaAprobacion = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Observaciones = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Ausencias", x => x.Id);
                    // Cascade: deleting an Operario deletes all of its Ausencias in the same
                    // statement, provided no Usuario or Cita blocks that delete.
                    table.ForeignKey(
                        name: "FK_Ausencias_Operarios_OperarioId",
                        column: x => x.OperarioId,
                        principalTable: "Operarios",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PasswordHash and PinRecuperacionHash are stored as text, and only PasswordHash is
            // required. IntentosFallidos and BloqueadoHasta are ordinary columns, so any lock-out
            // is applied by code that reads and writes them, not by the database. OperarioId
            // optionally links a Usuario to an Operario. Version is a plain int, not rowversion.
            migrationBuilder.CreateTable(
                name: "Usuarios",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    NombreUsuario = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PasswordHash = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    NombreCompleto = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Rol = table.Column<int>(type: "int", nullable: false),
                    Permisos = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Activo = table.Column<bool>(type: "bit", nullable: false),
                    OperarioId = table.Column<int>(type: "int", nullable: true),
                    Version = table.Column<int>(type: "int", nullable: false),
                    IntentosFallidos = table.Column<int>(type: "int", nullable: false),
                    BloqueadoHasta = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PinRecuperacionHash = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DebeCambiarPassword = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Usuarios", x => x.Id);
                    // No onDelete argument is given, and EF Core's default for it is
                    // ReferentialAction.NoAction. SQL Server therefore rejects deleting an
                    // Operario that a Usuario still references; setting that Usuario's OperarioId
                    // to NULL first lets the delete go through.
                    table.ForeignKey(
                        name: "FK_Usuarios_Operarios_OperarioId",
                        column: x => x.OperarioId,
                        principalTable: "Operarios",
                        principalColumn: "Id");
                });

            // LineaPlantillaOT rows are the contents of a PlantillaOT. Orden is a plain int with
            // no unique index, so two lines of the same template may share an Orden value.
            // Cantidad and PrecioUnitario use the decimal(18,4) range, and Tipo is a non-null int
            // code.
            migrationBuilder.CreateTable(
                name: "LineaPlantillaOT",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PlantillaOTId = table.Column<int>(type: "int", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Cantidad = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PrecioUnitario = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Orden = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LineaPlantillaOT", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LineaPlantillaOT_PlantillasOT_PlantillaOTId",
                        column: x => x.PlantillaOTId,
                        principalTable: "PlantillasOT",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LineaPlantillaPresupuesto adds a non-null DescuentoPorcentaje per line to the same
            // Descripcion, Cantidad, PrecioUnitario and Orden columns. Deleting the
            // PlantillaPresupuesto deletes these lines with it.
            migrationBuilder.CreateTable(
                name: "LineaPlantillaPresupuesto",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PlantillaPresupuestoId = table.Column<int>(type: "int", nullable: false),
                    Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Cantidad = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PrecioUnitario = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    DescuentoPorcentaje = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Orden = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LineaPlantillaPresupuesto", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LineaPlantillaPresupuesto_PlantillasPresupuesto_PlantillaPresupuestoId",
                        column: x => x.PlantillaPresupuestoId,
                        principalTable: "PlantillasPresupuesto",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StockActual and StockMinimo are decimal(18,4), so a quantity such as 0.25 is
            // storable, and nothing at the database level keeps StockActual from going negative.
            // AlmacenId and ProveedorId are optional, and their foreign keys carry no delete
            // action. An Almacen or Proveedor referenced by any Articulo therefore cannot be
            // deleted. TipoIVA is also a non-null decimal(18,4).
            migrationBuilder.CreateTable(
                name: "Articulos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Version = table.Column<int>(type: "int", nullable: false),
                    Referencia = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Categoria = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PrecioCoste = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PrecioVenta = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    TipoIVA = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    StockActual = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    StockMinimo = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    AlmacenId = table.Column<int>(type: "int", nullable: true),
                    ProveedorId = table.Column<int>(type: "int", nullable: true),
                    Activo = table.Column<bool>(type: "bit", nullable: false),
                    CodigoQR = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Deleting an Articulo removes its AplicacionesArticulo, MovimientosStock and
                    // NumerosSerie rows by cascade. It fails while any LineasFactura, LineasOT,
                    // LineasPresupuesto, LineasPedidoProveedor or LineasRecepcion row still names
                    // it, and in that case none of the cascading deletions happen either.
                    table.PrimaryKey("PK_Articulos", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Articulos_Almacenes_AlmacenId",
                        column: x => x.AlmacenId,
                        principalTable: "Almacenes",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Articulos_Proveedores_ProveedorId",
                        column: x => x.ProveedorId,
                        principalTable: "Proveedores",
                        principalColumn: "Id");
                });

            // CambiosEstadoFactura keeps one row per recorded state change of a Factura, with its
            // Estado code, time and user. The rows cascade away when the Factura is deleted, so
            // this history does not outlive its Factura.
            migrationBuilder.CreateTable(
                name: "CambiosEstadoFactura",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    FacturaId = table.Column<int>(type: "int", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Usuario = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CambiosEstadoFactura", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CambiosEstadoFactura_Facturas_FacturaId",
                        column: x => x.FacturaId,
                        principalTable: "Facturas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // CobrosFactura lists individual payments against a Factura. Its FormaPago is
            // nullable, unlike the non-null FormaPago on Facturas, so a payment row may carry no
            // method of its own. Importe is not constrained in sign. The database does not compare
            // the sum of Importe values with Facturas.ImportePagado or Total, and
            // CompensaAnulacion is a plain bit.
            migrationBuilder.CreateTable(
                name: "CobrosFactura",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    FacturaId = table.Column<int>(type: "int", nullable: false),
                    Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Importe = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    FormaPago = table.Column<int>(type: "int", nullable: true),
                    CompensaAnulacion = table.Column<bool>(type: "bit", nullable: false),
                    Usuario = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CobrosFactura", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CobrosFactura_Facturas_FacturaId",
                        column: x => x.FacturaId,
                        principalTable: "Facturas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LineasRemesaSepa links a RemesaSepa to the Facturas it includes, with an Importe for
            // each. Both foreign keys cascade, so a line disappears when either its RemesaSepa or
            // its Factura is deleted. Only single-column indexes exist on this table, so the same
            // Factura may appear in several remesas or twice in one.
            migrationBuilder.CreateTable(
                name: "LineasRemesaSepa",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RemesaSepaId = table.Column<int>(type: "int", nullable: false),
                    FacturaId = table.Column<int>(type: "int", nullable: false),
                    Importe = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LineasRemesaSepa", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LineasRemesaSepa_Facturas_FacturaId",
                        column: x => x.FacturaId,
                        principalTable: "Facturas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_LineasRemesaSepa_RemesasSepa_RemesaSepaId",
                        column: x => x.RemesaSepaId,
                        principalTable: "RemesasSepa",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RegistrosAnulacion copies the identifying data of the cancelled Factura into
            // IDEmisorFacturaAnulada, NumSerieFacturaAnulada and FechaExpedicionFacturaAnulada,
            // and also keeps a FacturaId foreign key. Huella is required, while HuellaAnterior,
            // NumeroAnterior and FechaAnterior may be NULL. FechaGeneracionRegistro is a non-null
            // datetimeoffset here, whereas the column of the same name on Facturas is nullable.
            migrationBuilder.CreateTable(
                name: "RegistrosAnulacion",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    SecuenciaCadena = table.Column<long>(type: "bigint", nullable: false),
                    FacturaId = table.Column<int>(type: "int", nullable: false),
                    IDEmisorFacturaAnulada = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    NumSerieFacturaAnulada = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FechaExpedicionFacturaAnulada = table.Column<DateTime>(type: "datetime2", nullable: false),
                    HuellaAnterior = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    NumeroAnterior = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FechaAnterior = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Huella = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FechaGeneracionRegistro = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    EstadoEnvioAEAT = table.Column<int>(type: "int", nullable: false),
                    Csv = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RegistrosAnulacion", x => x.Id);
                    // Because this foreign key cascades, deleting a Factura also deletes every
                    // RegistrosAnulacion row pointing at it, copied fields included; the copies do
                    // not keep those rows alive.
                    table.ForeignKey(
                        name: "FK_RegistrosAnulacion_Facturas_FacturaId",
                        column: x => x.FacturaId,
                        principalTable: "Facturas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // VerifacturaIntentos logs rows per Factura with a required Resultado and optional
            // Detalle, Csv and EstadoAEAT text. Like the other children of Facturas, it is removed
            // with its Factura by cascade.
            migrationBuilder.CreateTable(
                name: "VerifacturaIntentos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    FacturaId = table.Column<int>(type: "int", nullable: false),
                    Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Resultado = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Detalle = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Csv = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EstadoAEAT = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VerifacturaIntentos", x => x.Id);
                    table.ForeignKey(
                        name: "FK_VerifacturaIntentos_Facturas_FacturaId",
                        column: x => x.FacturaId,
                        principalTable: "Facturas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Citas can exist without a Cliente, Vehiculo or Operario, since all three foreign
            // keys are nullable. The Solicitante* columns hold contact and vehicle details as
            // plain text, not linked to Clientes or Vehiculos. SolicitudOnlineId is only indexed,
            // with no foreign key constraint. DuracionMinutos is a non-null int, and no end time
            // is stored.
            migrationBuilder.CreateTable(
                name: "Citas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Version = table.Column<int>(type: "int", nullable: false),
                    ClienteId = table.Column<int>(type: "int", nullable: true),
                    VehiculoId = table.Column<int>(type: "int", nullable: true),
                    OperarioId = table.Column<int>(type: "int", nullable: true),
                    FechaHoraInicio = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DuracionMinutos = table.Column<int>(type: "int", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Observaciones = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EsSolicitudOnline = table.Column<bool>(type: "bit", nullable: false),
                    SolicitanteNombre = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SolicitanteTelefono = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SolicitanteEmail = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SolicitanteMatricula = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SolicitanteMarcaModelo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SolicitudOnlineId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Citas", x => x.Id);
                    // The Cliente and Operario foreign keys carry no delete action, so either
                    // parent is blocked from deletion while a Cita names it. The Vehiculo key
                    // below uses SetNull instead. For example, deleting Vehiculo 5 sets VehiculoId
                    // to NULL on its Citas and keeps them. Deleting the Cliente of those Citas
                    // still fails until their ClienteId is cleared.
                    table.ForeignKey(
                        name: "FK_Citas_Clientes_ClienteId",
                        column: x => x.ClienteId,
                        principalTable: "Clientes",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Citas_Operarios_OperarioId",
                        column: x => x.OperarioId,
                        principalTable: "Operarios",
                        principalColumn: "Id");
                    // SetNull on VehiculoId keeps Citas when their Vehiculo is deleted, including
                    // a delete that comes through the cascade from Clientes, and leaves VehiculoId
                    // NULL on them.
                    table.ForeignKey(
                        name: "FK_Citas_Vehiculos_VehiculoId",
                        column: x => x.VehiculoId,
                        principalTable: "Vehiculos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Thirteen tables reference OrdenesTrabajo. Deleting an OrdenTrabajo removes its
            // CambiosEstadoOT, FichasRecepcionVehiculo, ImagenesOT, LineasOT,
            // OrdenesTrabajoOperarios and RegistrosTiempo rows. It is rejected while any
            // FacturasOrdenesTrabajo row, whatever its Viva value, or any AvisosPreorden,
            // NumerosSerie, PedidosProveedor, PrestamosVehiculo, Presupuestos or
            // RegistrosMantenimiento row still points at it. NotaEsperaPieza is the only
            // length-limited text column here: it is nvarchar(200), so writing 201 characters
            // fails with a truncation error.
            migrationBuilder.CreateTable(
                name: "OrdenesTrabajo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Version = table.Column<int>(type: "int", nullable: false),
                    VehiculoId = table.Column<int>(type: "int", nullable: false),
                    Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    NotasInternas = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EsGarantia = table.Column<bool>(type: "bit", nullable: false),
                    CosteGarantia = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    TipoTrabajo = table.Column<int>(type: "int", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FechaEntregaEstimada = table.Column<DateTime>(type: "datetime2", nullable: true),
                    KmEntrada = table.Column<int>(type: "int", nullable: true),
                    EsperandoPieza = table.Column<bool>(type: "bit", nullable: false),
                    NotaEsperaPieza = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    DesdeEsperaPieza = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PendienteAprobacion = table.Column<bool>(type: "bit", nullable: false),
                    AprobadaPor = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FechaAprobacion = table.Column<DateTime>(type: "datetime2", nullable: true),
                    TokenSeguimiento = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FirmaEntregaRuta = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FechaFirmaEntrega = table.Column<DateTime>(type: "datetime2", nullable: true),
                    NombreFirmante = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrdenesTrabajo", x => x.Id);
                    // Restrict on VehiculoId means a Vehiculo with any OrdenTrabajo cannot be
                    // deleted. Because Vehiculos cascade from Clientes, this also blocks deleting
                    // the owning Cliente.
                    table.ForeignKey(
                        name: "FK_OrdenesTrabajo_Vehiculos_VehiculoId",
                        column: x => x.VehiculoId,
                        principalTable: "Vehiculos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // AplicacionesArticulo holds Marca and optional Modelo pairs per Articulo. Only
            // ArticuloId is indexed, so the same pair may be stored twice for one Articulo. The
            // rows are deleted with their Articulo.
            migrationBuilder.CreateTable(
                name: "AplicacionesArticulo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ArticuloId = table.Column<int>(type: "int", nullable: false),
                    Marca = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Modelo = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AplicacionesArticulo", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AplicacionesArticulo_Articulos_ArticuloId",
                        column: x => x.ArticuloId,
                        principalTable: "Articulos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LineasFactura stores a per-line Subtotal next to Cantidad, PrecioUnitario and
            // DescuentoPorcentaje. The database does not recompute it, so the stored value is
            // whatever was written. ArticuloId is optional, so a line can be free text.
            // TipoIVALinea may be NULL even though Facturas also has a header PorcentajeIVA. Orden
            // is a plain int with no uniqueness per Factura.
            migrationBuilder.CreateTable(
                name: "LineasFactura",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    FacturaId = table.Column<int>(type: "int", nullable: false),
                    ArticuloId = table.Column<int>(type: "int", nullable: true),
                    Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Cantidad = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PrecioUnitario = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    DescuentoPorcentaje = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    TipoIVALinea = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Subtotal = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Orden = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LineasFactura", x => x.Id);
                    // Restrict on ArticuloId blocks deleting an Articulo used on any invoice line.
                    // The FacturaId key below cascades, so deleting the Factura deletes its lines
                    // with it.
                    table.ForeignKey(
                        name: "FK_LineasFactura_Articulos_ArticuloId",
                        column: x => x.ArticuloId,
                        principalTable: "Articulos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_LineasFactura_Facturas_FacturaId",
                        column: x => x.FacturaId,
                        principalTable: "Facturas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // MovimientosStock stores StockAnterior and StockNuevo next to Cantidad, and no check
            // ties StockNuevo to the other two. UsuarioId is a plain nullable int with no foreign
            // key to Usuarios. Referencia and Notas are optional free text.
            migrationBuilder.CreateTable(
                name: "MovimientosStock",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ArticuloId = table.Column<int>(type: "int", nullable: false),
                    AlmacenId = table.Column<int>(type: "int", nullable: true),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Cantidad = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    StockAnterior = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    StockNuevo = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Referencia = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Notas = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UsuarioId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MovimientosStock", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MovimientosStock_Almacenes_AlmacenId",
                        column: x => x.AlmacenId,
                        principalTable: "Almacenes",
                        principalColumn: "Id");
                    // Cascade from Articulos: every MovimientosStock row of an Articulo is deleted
                    // with it. The AlmacenId key above, with no delete action, blocks deleting an
                    // Almacen that has any movement.
                    table.ForeignKey(
                        name: "FK_MovimientosStock_Articulos_ArticuloId",
                        column: x => x.ArticuloId,
                        principalTable: "Articulos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // AvisosPreorden can name a Vehiculo by key or only through the free texts
            // MatriculaTexto and ClienteTexto, since VehiculoId is nullable; OrdenTrabajoId is
            // nullable too. Both foreign keys have no delete action, so a Vehiculo or OrdenTrabajo
            // referenced by any aviso cannot be deleted until the reference is cleared. Atendido
            // is an independent flag.
            migrationBuilder.CreateTable(
                name: "AvisosPreorden",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    VehiculoId = table.Column<int>(type: "int", nullable: true),
                    MatriculaTexto = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ClienteTexto = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FechaAviso = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Atendido = table.Column<bool>(type: "bit", nullable: false),
                    OrdenTrabajoId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AvisosPreorden", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AvisosPreorden_OrdenesTrabajo_OrdenTrabajoId",
                        column: x => x.OrdenTrabajoId,
                        principalTable: "OrdenesTrabajo",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_AvisosPreorden_Vehiculos_VehiculoId",
                        column: x => x.VehiculoId,
                        principalTable: "Vehiculos",
                        principalColumn: "Id");
                });

            // CambiosEstadoOT follows the CambiosEstadoFactura pattern for OrdenesTrabajo: one row
            // per recorded Estado change with its time and user, deleted along with its
            // OrdenTrabajo.
            migrationBuilder.CreateTable(
                name: "CambiosEstadoOT",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrdenTrabajoId = table.Column<int>(type: "int", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Usuario = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CambiosEstadoOT", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CambiosEstadoOT_OrdenesTrabajo_OrdenTrabajoId",
                        column: x => x.OrdenTrabajoId,
                        principalTable: "OrdenesTrabajo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // FacturasOrdenesTrabajo is a link table with no identity column. Its key is the pair
            // (FacturaId, OrdenTrabajoId), so the same pair can be stored only once, while one
            // Factura may link many OrdenesTrabajo. Viva drives the filtered unique index
            // IX_FacturasOrdenesTrabajo_OrdenTrabajoId: an OrdenTrabajo may appear in any number
            // of rows with Viva = 0, but in at most one with Viva = 1.
            migrationBuilder.CreateTable(
                name: "FacturasOrdenesTrabajo",
                columns: table => new
                {
                    FacturaId = table.Column<int>(type: "int", nullable: false),
                    OrdenTrabajoId = table.Column<int>(type: "int", nullable: false),
                    Viva = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key's index leads with FacturaId, so no separate FacturaId
                    // index appears among the indexes below. The only index led by OrdenTrabajoId
                    // is the filtered one, which covers just the rows with Viva = 1.
                    table.PrimaryKey("PK_FacturasOrdenesTrabajo", x => new { x.FacturaId, x.OrdenTrabajoId });
                    table.ForeignKey(
                        name: "FK_FacturasOrdenesTrabajo_Facturas_FacturaId",
                        column: x => x.FacturaId,
                        principalTable: "Facturas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a Factura removes its link rows by cascade, but an OrdenTrabajo
                    // with any link row, live or not, cannot be deleted because of Restrict. For
                    // example, if Factura 10 is linked to OrdenTrabajo 7, deleting Factura 10
                    // deletes the row (10, 7). OrdenTrabajo 7 can then be deleted if nothing else
                    // holds it.
                    table.ForeignKey(
                        name: "FK_FacturasOrdenesTrabajo_OrdenesTrabajo_OrdenTrabajoId",
                        column: x => x.OrdenTrabajoId,
                        principalTable: "OrdenesTrabajo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The unique index on OrdenTrabajoId allows at most one FichasRecepcionVehiculo row
            // per OrdenTrabajo, and the cascade deletes that row with its OrdenTrabajo. The Tiene*
            // and Danio* columns are non-null bits, so each is written as 0 or 1. A signature can
            // be kept as text in FirmaCliente, as bytes in FirmaImagen (varbinary(max)), or not at
            // all.
            migrationBuilder.CreateTable(
                name: "FichasRecepcionVehiculo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrdenTrabajoId = table.Column<int>(type: "int", nullable: false),
                    NivelCombustible = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    KmEntrada = table.Column<int>(type: "int", nullable: true),
                    TieneAntena = table.Column<bool>(type: "bit", nullable: false),
                    TieneRadio = table.Column<bool>(type: "bit", nullable: false),
                    TieneRuedaRepuesto = table.Column<bool>(type: "bit", nullable: false),
                    TieneHerramienta = table.Column<bool>(type: "bit", nullable: false),
                    TieneDocumentacion = table.Column<bool>(type: "bit", nullable: false),
                    TieneAlfombrillas = table.Column<bool>(type: "bit", nullable: false),
                    TieneEncendedor = table.Column<bool>(type: "bit", nullable: false),
                    DanioFrontalIzq = table.Column<bool>(type: "bit", nullable: false),
                    DanioFrontalDer = table.Column<bool>(type: "bit", nullable: false),
                    DanioLateralIzq = table.Column<bool>(type: "bit", nullable: false),
                    DanioLateralDer = table.Column<bool>(type: "bit", nullable: false),
                    DanioTraseroIzq = table.Column<bool>(type: "bit", nullable: false),
                    DanioTraseroDer = table.Column<bool>(type: "bit", nullable: false),
                    DanioCapo = table.Column<bool>(type: "bit", nullable: false),
                    DanioCofre = table.Column<bool>(type: "bit", nullable: false),
                    DanioTecho = table.Column<bool>(type: "bit", nullable: false),
                    ObservacionesCliente = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FirmaCliente = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    FirmaImagen = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    FechaFirma = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FichasRecepcionVehiculo", x => x.Id);
                    table.ForeignKey(
                        name: "FK_FichasRecepcionVehiculo_OrdenesTrabajo_OrdenTrabajoId",
                        column: x => x.OrdenTrabajoId,
                        principalTable: "OrdenesTrabajo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ImagenesOT stores only RutaArchivo, a path, not the image bytes. When an
            // OrdenTrabajo is deleted, the cascade removes these rows, but the database cannot
            // remove the files they name.
            migrationBuilder.CreateTable(
                name: "ImagenesOT",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrdenTrabajoId = table.Column<int>(type: "int", nullable: false),
                    RutaArchivo = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FechaSubida = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ImagenesOT", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ImagenesOT_OrdenesTrabajo_OrdenTrabajoId",
                        column: x => x.OrdenTrabajoId,
                        principalTable: "OrdenesTrabajo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Among the line tables that have a DescuentoPorcentaje column, only LineasOT allows
            // NULL in it. PrecioCosteMomento is an optional decimal stored on the line itself, so
            // it keeps its written value when Articulos.PrecioCoste changes later. ArticuloId is
            // optional, and with Restrict it stops an Articulo used on any LineasOT row from being
            // deleted.
            migrationBuilder.CreateTable(
                name: "LineasOT",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrdenTrabajoId = table.Column<int>(type: "int", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    ArticuloId = table.Column<int>(type: "int", nullable: true),
                    Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Cantidad = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PrecioUnitario = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    DescuentoPorcentaje = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    TipoIVALinea = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    PrecioCosteMomento = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Subtotal = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Orden = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LineasOT", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LineasOT_Articulos_ArticuloId",
                        column: x => x.ArticuloId,
                        principalTable: "Articulos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_LineasOT_OrdenesTrabajo_OrdenTrabajoId",
                        column: x => x.OrdenTrabajoId,
                        principalTable: "OrdenesTrabajo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // NumerosSerie stores individual Numero values of an Articulo with an Estado code, an
            // entry date, an optional OrdenTrabajoId and a ReferenciaConsumo. Rows cascade away
            // with their Articulo. The OrdenTrabajo key has no delete action, so it blocks
            // deleting an OrdenTrabajo that still has rows here.
            migrationBuilder.CreateTable(
                name: "NumerosSerie",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ArticuloId = table.Column<int>(type: "int", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    FechaIngreso = table.Column<DateTime>(type: "datetime2", nullable: false),
                    OrdenTrabajoId = table.Column<int>(type: "int", nullable: true),
                    ReferenciaConsumo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Numero = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NumerosSerie", x => x.Id);
                    table.ForeignKey(
                        name: "FK_NumerosSerie_Articulos_ArticuloId",
                        column: x => x.ArticuloId,
                        principalTable: "Articulos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_NumerosSerie_OrdenesTrabajo_OrdenTrabajoId",
                        column: x => x.OrdenTrabajoId,
                        principalTable: "OrdenesTrabajo",
                        principalColumn: "Id");
                });

            // OrdenesTrabajoOperarios assigns an Operario to an OrdenTrabajo with its
            // HorasEstimadas. The composite key (OrdenTrabajoId, OperarioId) lets each pair appear
            // once, so a second assignment of the same pair fails rather than adding hours. Both
            // sides cascade, so the row goes when either parent is deleted. The key's index covers
            // OrdenTrabajoId, and IX_OrdenesTrabajoOperarios_OperarioId covers the other column.
            migrationBuilder.CreateTable(
                name: "OrdenesTrabajoOperarios",
                columns: table => new
                {
                    OrdenTrabajoId = table.Column<int>(type: "int", nullable: false),
                    OperarioId = table.Column<int>(type: "int", nullable: false),
                    HorasEstimadas = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrdenesTrabajoOperarios", x => new { x.OrdenTrabajoId, x.OperarioId });
                    table.ForeignKey(
                        name: "FK_OrdenesTrabajoOperarios_Operarios_OperarioId",
                        column: x => x.OperarioId,
                        principalTable: "Operarios",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_OrdenesTrabajoOperarios_OrdenesTrabajo_OrdenTrabajoId",
                        column: x => x.OrdenTrabajoId,
                        principalTable: "OrdenesTrabajo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PedidosProveedor requires a Proveedor and may name an OrdenTrabajo. Numero is
            // nvarchar(450) so that the unique index IX_PedidosProveedor_Numero can be built on
            // it. A PedidoProveedor with any FacturasProveedor or RecepcionesMercancia row cannot
            // be deleted, while its LineasPedidoProveedor rows cascade away with it.
            migrationBuilder.CreateTable(
                name: "PedidosProveedor",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ProveedorId = table.Column<int>(type: "int", nullable: false),
                    OrdenTrabajoId = table.Column<int>(type: "int", nullable: true),
                    Numero = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    FechaPedido = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    FechaEntregaEstimada = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Observaciones = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PedidosProveedor", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PedidosProveedor_OrdenesTrabajo_OrdenTrabajoId",
                        column: x => x.OrdenTrabajoId,
                        principalTable: "OrdenesTrabajo",
                        principalColumn: "Id");
                    // Restrict on ProveedorId keeps a Proveedor from being deleted while any
                    // PedidoProveedor names it. The OrdenTrabajoId key above has no delete action
                    // and blocks deleting OrdenesTrabajo in the same way.
                    table.ForeignKey(
                        name: "FK_PedidosProveedor_Proveedores_ProveedorId",
                        column: x => x.ProveedorId,
                        principalTable: "Proveedores",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // PrestamosVehiculo records a loan of a VehiculoSustituto to a Cliente, optionally
            // tied to an OrdenTrabajo. KmSalida is required, while KmRetorno, FechaRetornoReal and
            // DevueltoPor may be NULL. Devuelto is a separate non-null flag, so nothing makes it
            // agree with FechaRetornoReal. None of the three foreign keys removes loan rows:
            // Clientes uses Restrict and the other two have no delete action, so each parent is
            // blocked while a loan names it.
            migrationBuilder.CreateTable(
                name: "PrestamosVehiculo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    VehiculoSustitutoId = table.Column<int>(type: "int", nullable: false),
                    ClienteId = table.Column<int>(type: "int", nullable: false),
                    OrdenTrabajoId = table.Column<int>(type: "int", nullable: true),
                    FechaSalida = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FechaRetornoPrevista = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FechaRetornoReal = table.Column<DateTime>(type: "datetime2", nullable: true),
                    KmSalida = table.Column<int>(type: "int", nullable: false),
                    KmRetorno = table.Column<int>(type: "int", nullable: true),
                    Devuelto = table.Column<bool>(type: "bit", nullable: false),
                    PrestadoPor = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DevueltoPor = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EstadoSalida = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EstadoRetorno = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrestamosVehiculo", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PrestamosVehiculo_Clientes_ClienteId",
                        column: x => x.ClienteId,
                        principalTable: "Clientes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_PrestamosVehiculo_OrdenesTrabajo_OrdenTrabajoId",
                        column: x => x.OrdenTrabajoId,
                        principalTable: "OrdenesTrabajo",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_PrestamosVehiculo_VehiculosSustituto_VehiculoSustitutoId",
                        column: x => x.VehiculoSustitutoId,
                        principalTable: "VehiculosSustituto",
                        principalColumn: "Id");
                });

            // Presupuestos requires a Cliente and may name a Vehiculo and an OrdenTrabajo. Its own
            // children, AprobacionTokens, CambiosEstadoPresupuesto and LineasPresupuesto, cascade
            // from it. Numero is nvarchar(450) so it can carry a unique index. Subtotal, TotalIVA
            // and Total are stored values, not computed columns.
            migrationBuilder.CreateTable(
                name: "Presupuestos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Version = table.Column<int>(type: "int", nullable: false),
                    Numero = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    FechaEmision = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FechaValidez = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ClienteId = table.Column<int>(type: "int", nullable: false),
                    VehiculoId = table.Column<int>(type: "int", nullable: true),
                    OrdenTrabajoId = table.Column<int>(type: "int", nullable: true),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    FormaPago = table.Column<int>(type: "int", nullable: false),
                    PorcentajeIVA = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Subtotal = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    TotalIVA = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Total = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Observaciones = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Presupuestos", x => x.Id);
                    // Restrict here and no action on the two keys below both reject deleting a
                    // referenced parent. A Cliente, Vehiculo or OrdenTrabajo with a Presupuesto
                    // therefore stays until the Presupuesto is removed or, for the two optional
                    // keys, its reference is cleared.
                    table.ForeignKey(
                        name: "FK_Presupuestos_Clientes_ClienteId",
                        column: x => x.ClienteId,
                        principalTable: "Clientes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Presupuestos_OrdenesTrabajo_OrdenTrabajoId",
                        column: x => x.OrdenTrabajoId,
                        principalTable: "OrdenesTrabajo",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Presupuestos_Vehiculos_VehiculoId",
                        column: x => x.VehiculoId,
                        principalTable: "Vehiculos",
                        principalColumn: "Id");
                });

            // RegistrosMantenimiento rows belong to a Vehiculo and cascade with it, so deleting a
            // Cliente also deletes these rows for all of its Vehiculos. The optional
            // OrdenTrabajoId has no delete action and blocks deleting an OrdenTrabajo it names.
            // KmVehiculo and ProximaRevisionKm are nullable ints.
            migrationBuilder.CreateTable(
                name: "RegistrosMantenimiento",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    VehiculoId = table.Column<int>(type: "int", nullable: false),
                    Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    KmVehiculo = table.Column<int>(type: "int", nullable: true),
                    ProximaRevisionKm = table.Column<int>(type: "int", nullable: true),
                    Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    OrdenTrabajoId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RegistrosMantenimiento", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RegistrosMantenimiento_OrdenesTrabajo_OrdenTrabajoId",
                        column: x => x.OrdenTrabajoId,
                        principalTable: "OrdenesTrabajo",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_RegistrosMantenimiento_Vehiculos_VehiculoId",
                        column: x => x.VehiculoId,
                        principalTable: "Vehiculos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // HoraInicio and HoraFin use the SQL Server time type, which accepts only 00:00:00 up
            // to 23:59:59.9999999. A TimeSpan of 24 hours or more, or a negative one, cannot be
            // saved. HorasCalculadas is required and HorasManual is optional; the database
            // computes neither. Rows cascade from both the Operario and the OrdenTrabajo. Version
            // is a plain int.
            migrationBuilder.CreateTable(
                name: "RegistrosTiempo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrdenTrabajoId = table.Column<int>(type: "int", nullable: false),
                    OperarioId = table.Column<int>(type: "int", nullable: false),
                    Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                    HoraInicio = table.Column<TimeSpan>(type: "time", nullable: true),
                    HoraFin = table.Column<TimeSpan>(type: "time", nullable: true),
                    HorasManual = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    HorasCalculadas = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Usuario = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Version = table.Column<int>(type: "int", nullable: false),
                    PendienteRevision = table.Column<bool>(type: "bit", nullable: false),
                    FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RegistrosTiempo", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RegistrosTiempo_Operarios_OperarioId",
                        column: x => x.OperarioId,
                        principalTable: "Operarios",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RegistrosTiempo_OrdenesTrabajo_OrdenTrabajoId",
                        column: x => x.OrdenTrabajoId,
                        principalTable: "OrdenesTrabajo",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // BaseImponible, CuotaIVA, Total and PorcentajeIVA are separate stored values. For
            // example, a base of 100.0000 at 21.0000 gives CuotaIVA 21.0000 and Total 121.0000
            // only if the writer stores them that way, because the database does not check the
            // arithmetic. Pagada is a bit that is independent of FechaPago.
            migrationBuilder.CreateTable(
                name: "FacturasProveedor",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ProveedorId = table.Column<int>(type: "int", nullable: false),
                    NumeroProveedor = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FechaEmision = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FechaVencimiento = table.Column<DateTime>(type: "datetime2", nullable: true),
                    BaseImponible = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    CuotaIVA = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Total = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PorcentajeIVA = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Pagada = table.Column<bool>(type: "bit", nullable: false),
                    FechaPago = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PedidoProveedorId = table.Column<int>(type: "int", nullable: true),
                    Notas = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Usuario = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreadaEn = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FacturasProveedor", x => x.Id);
                    // No delete action on PedidoProveedorId: a FacturasProveedor row keeps its
                    // PedidoProveedor from being deleted until PedidoProveedorId is set to NULL.
                    // The ProveedorId key below uses Restrict with the same effect on Proveedores.
                    table.ForeignKey(
                        name: "FK_FacturasProveedor_PedidosProveedor_PedidoProveedorId",
                        column: x => x.PedidoProveedorId,
                        principalTable: "PedidosProveedor",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_FacturasProveedor_Proveedores_ProveedorId",
                        column: x => x.ProveedorId,
                        principalTable: "Proveedores",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // LineasPedidoProveedor keeps CantidadPedida and CantidadRecibida side by side. The
            // database neither keeps CantidadRecibida in step with the LineasRecepcion rows that
            // point here nor keeps it from exceeding CantidadPedida. Lines cascade away with their
            // PedidoProveedor, and an Articulo on any order line cannot be deleted.
            migrationBuilder.CreateTable(
                name: "LineasPedidoProveedor",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PedidoProveedorId = table.Column<int>(type: "int", nullable: false),
                    ArticuloId = table.Column<int>(type: "int", nullable: false),
                    CantidadPedida = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    CantidadRecibida = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PrecioUnitario = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    DescuentoPorcentaje = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LineasPedidoProveedor", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LineasPedidoProveedor_Articulos_ArticuloId",
                        column: x => x.ArticuloId,
                        principalTable: "Articulos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_LineasPedidoProveedor_PedidosProveedor_PedidoProveedorId",
                        column: x => x.PedidoProveedorId,
                        principalTable: "PedidosProveedor",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RecepcionesMercancia has its own unique Numero, again nvarchar(450) because of the
            // index. Its PedidoProveedor key uses Restrict, so a PedidoProveedor with any
            // reception cannot be deleted. Deleting a reception deletes its LineasRecepcion
            // through their cascade.
            migrationBuilder.CreateTable(
                name: "RecepcionesMercancia",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Numero = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    PedidoProveedorId = table.Column<int>(type: "int", nullable: false),
                    FechaRecepcion = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Usuario = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecepcionesMercancia", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RecepcionesMercancia_PedidosProveedor_PedidoProveedorId",
                        column: x => x.PedidoProveedorId,
                        principalTable: "PedidosProveedor",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // AprobacionTokens rows belong to a Presupuesto and are deleted with it.
            // FechaExpiracion is required and Estado is an int code. The database neither expires
            // rows nor checks that FechaExpiracion follows FechaCreacion, so expiry is decided by
            // whatever reads the row. FechaRespuesta and IpRespuesta may be NULL.
            migrationBuilder.CreateTable(
                name: "AprobacionTokens",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PresupuestoId = table.Column<int>(type: "int", nullable: false),
                    Token = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FechaExpiracion = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    FechaRespuesta = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IpRespuesta = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AprobacionTokens", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AprobacionTokens_Presupuestos_PresupuestoId",
                        column: x => x.PresupuestoId,
                        principalTable: "Presupuestos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // CambiosEstadoPresupuesto follows the same pattern as the Factura and OrdenTrabajo
            // state histories: Estado, Fecha and Usuario per change, removed by cascade with the
            // Presupuesto.
            migrationBuilder.CreateTable(
                name: "CambiosEstadoPresupuesto",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PresupuestoId = table.Column<int>(type: "int", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Usuario = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CambiosEstadoPresupuesto", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CambiosEstadoPresupuesto_Presupuestos_PresupuestoId",
                        column: x => x.PresupuestoId,
                        principalTable: "Presupuestos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LineasPresupuesto matches LineasFactura in its amount columns and adds a Tipo code.
            // Its ArticuloId key has no onDelete argument, so it takes EF Core's NoAction default
            // rather than the Restrict used on LineasFactura and LineasOT. Either way, deleting a
            // referenced Articulo ends with the DELETE rejected.
            migrationBuilder.CreateTable(
                name: "LineasPresupuesto",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PresupuestoId = table.Column<int>(type: "int", nullable: false),
                    ArticuloId = table.Column<int>(type: "int", nullable: true),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Cantidad = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    PrecioUnitario = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    DescuentoPorcentaje = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    TipoIVALinea = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Subtotal = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Orden = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LineasPresupuesto", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LineasPresupuesto_Articulos_ArticuloId",
                        column: x => x.ArticuloId,
                        principalTable: "Articulos",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_LineasPresupuesto_Presupuestos_PresupuestoId",
                        column: x => x.PresupuestoId,
                        principalTable: "Presupuestos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LineasRecepcion records the quantity of an Articulo received against a
            // LineaPedidoProveedor within one RecepcionMercancia. Only the RecepcionMercancia key
            // cascades. The Articulo key and the LineaPedidoProveedorId key use Restrict, so an
            // order line or Articulo named in a reception cannot be deleted.
            migrationBuilder.CreateTable(
                name: "LineasRecepcion",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecepcionMercanciaId = table.Column<int>(type: "int", nullable: false),
                    LineaPedidoProveedorId = table.Column<int>(type: "int", nullable: false),
                    LineaPedidoProveedorId1 = table.Column<int>(type: "int", nullable: true),
                    ArticuloId = table.Column<int>(type: "int", nullable: false),
                    CantidadRecibida = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LineasRecepcion", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LineasRecepcion_Articulos_ArticuloId",
                        column: x => x.ArticuloId,
                        principalTable: "Articulos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_LineasRecepcion_LineasPedidoProveedor_LineaPedidoProveedorId",
                        column: x => x.LineaPedidoProveedorId,
                        principalTable: "LineasPedidoProveedor",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_LineasRecepcion_LineasPedidoProveedor_LineaPedidoProveedorId1",
                        column: x => x.LineaPedidoProveedorId1,
                        principalTable: "LineasPedidoProveedor",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_LineasRecepcion_RecepcionesMercancia_RecepcionMercanciaId",
                        column: x => x.RecepcionMercanciaId,
                        principalTable: "RecepcionesMercancia",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The indexes come after every table exists. Most are plain non-unique indexes on
            // foreign key columns, which EF Core adds by convention. They serve joins from child
            // to parent and let SQL Server find dependent rows when a parent is deleted. Every
            // foreign key column here gets one, except FacturaId in FacturasOrdenesTrabajo and
            // OrdenTrabajoId in OrdenesTrabajoOperarios, which lead their composite primary keys.
            migrationBuilder.CreateIndex(
                name: "IX_AplicacionesArticulo_ArticuloId",
                table: "AplicacionesArticulo",
                column: "ArticuloId");

            migrationBuilder.CreateIndex(
                name: "IX_AprobacionTokens_PresupuestoId",
                table: "AprobacionTokens",
                column: "PresupuestoId");

            migrationBuilder.CreateIndex(
                name: "IX_Articulos_AlmacenId",
                table: "Articulos",
                column: "AlmacenId");

            migrationBuilder.CreateIndex(
                name: "IX_Articulos_ProveedorId",
                table: "Articulos",
                column: "ProveedorId");

            migrationBuilder.CreateIndex(
                name: "IX_Ausencias_OperarioId",
                table: "Ausencias",
                column: "OperarioId");

            migrationBuilder.CreateIndex(
                name: "IX_AvisosPreorden_OrdenTrabajoId",
                table: "AvisosPreorden",
                column: "OrdenTrabajoId");

            migrationBuilder.CreateIndex(
                name: "IX_AvisosPreorden_VehiculoId",
                table: "AvisosPreorden",
                column: "VehiculoId");

            migrationBuilder.CreateIndex(
                name: "IX_CambiosEstadoFactura_FacturaId",
                table: "CambiosEstadoFactura",
                column: "FacturaId");

            migrationBuilder.CreateIndex(
                name: "IX_CambiosEstadoOT_OrdenTrabajoId",
                table: "CambiosEstadoOT",
                column: "OrdenTrabajoId");

            migrationBuilder.CreateIndex(
                name: "IX_CambiosEstadoPresupuesto_PresupuestoId",
                table: "CambiosEstadoPresupuesto",
                column: "PresupuestoId");

            migrationBuilder.CreateIndex(
                name: "IX_Citas_ClienteId",
                table: "Citas",
                column: "ClienteId");

            migrationBuilder.CreateIndex(
                name: "IX_Citas_OperarioId",
                table: "Citas",
                column: "OperarioId");

            // The filter matters because a SQL Server unique index without one treats NULL as a
            // value and would allow only one Cita with SolicitudOnlineId NULL. With
            // [SolicitudOnlineId] IS NOT NULL, any number of Citas may have no SolicitudOnlineId.
            // Two Citas with, say, SolicitudOnlineId 42 collide, and the second insert fails.
            migrationBuilder.CreateIndex(
                name: "IX_Citas_SolicitudOnlineId",
                table: "Citas",
                column: "SolicitudOnlineId",
                unique: true,
                filter: "[SolicitudOnlineId] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_Citas_VehiculoId",
                table: "Citas",
                column: "VehiculoId");

            migrationBuilder.CreateIndex(
                name: "IX_CobrosFactura_FacturaId",
                table: "CobrosFactura",
                column: "FacturaId");

            migrationBuilder.CreateIndex(
                name: "IX_Facturas_ClienteId",
                table: "Facturas",
                column: "ClienteId");

            // Unique on Numero: inserting a Factura, or updating one, to a Numero that another
            // Factura already has fails with a duplicate key error, whatever its TipoFactura or
            // Estado.
            migrationBuilder.CreateIndex(
                name: "IX_Facturas_Numero",
                table: "Facturas",
                column: "Numero",
                unique: true);

            // Unique only among rows with Viva = 1. OrdenTrabajo 7 may be linked to Factura 10
            // with Viva = 0 and to Factura 12 with Viva = 1, but adding Factura 15 with Viva = 1
            // for OrdenTrabajo 7 fails. Setting the existing live link to Viva = 0 before
            // inserting the new one satisfies the index; doing the two steps in the other order
            // fails.
            migrationBuilder.CreateIndex(
                name: "IX_FacturasOrdenesTrabajo_OrdenTrabajoId",
                table: "FacturasOrdenesTrabajo",
                column: "OrdenTrabajoId",
                unique: true,
                filter: "[Viva] = 1");

            migrationBuilder.CreateIndex(
                name: "IX_FacturasProveedor_PedidoProveedorId",
                table: "FacturasProveedor",
                column: "PedidoProveedorId");

            migrationBuilder.CreateIndex(
                name: "IX_FacturasProveedor_ProveedorId",
                table: "FacturasProveedor",
                column: "ProveedorId");

            // Unique on OrdenTrabajoId, which is non-null, so no filter is needed and at most one
            // FichasRecepcionVehiculo row exists per OrdenTrabajo.
            migrationBuilder.CreateIndex(
                name: "IX_FichasRecepcionVehiculo_OrdenTrabajoId",
                table: "FichasRecepcionVehiculo",
                column: "OrdenTrabajoId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ImagenesOT_OrdenTrabajoId",
                table: "ImagenesOT",
                column: "OrdenTrabajoId");

            migrationBuilder.CreateIndex(
                name: "IX_LineaPlantillaOT_PlantillaOTId",
                table: "LineaPlantillaOT",
                column: "PlantillaOTId");

            migrationBuilder.CreateIndex(
                name: "IX_LineaPlantillaPresupuesto_PlantillaPresupuestoId",
                table: "LineaPlantillaPresupuesto",
                column: "PlantillaPresupuestoId");

            migrationBuilder.CreateIndex(
                name: "IX_LineasFactura_ArticuloId",
                table: "LineasFactura",
                column: "ArticuloId");

            migrationBuilder.CreateIndex(
                name: "IX_LineasFactura_FacturaId",
                table: "LineasFactura",
                column: "FacturaId");

            migrationBuilder.CreateIndex(
                name: "IX_LineasOT_ArticuloId",
                table: "LineasOT",
                column: "ArticuloId");

            migrationBuilder.CreateIndex(
                name: "IX_LineasOT_OrdenTrabajoId",
                table: "LineasOT",
                column: "OrdenTrabajoId");

            migrationBuilder.CreateIndex(
                name: "IX_LineasPedidoProveedor_ArticuloId",
                table: "LineasPedidoProveedor",
                column: "ArticuloId");

            migrationBuilder.CreateIndex(
                name: "IX_LineasPedidoProveedor_PedidoProveedorId",
                table: "LineasPedidoProveedor",
                column: "PedidoProveedorId");

            migrationBuilder.CreateIndex(
                name: "IX_LineasPresupuesto_ArticuloId",
                table: "LineasPresupuesto",
                column: "ArticuloId");

            migrationBuilder.CreateIndex(
                name: "IX_LineasPresupuesto_PresupuestoId",
                table: "LineasPresupuesto",
                column: "PresupuestoId");

            migrationBuilder.CreateIndex(
                name: "IX_LineasRecepcion_ArticuloId",
                table: "LineasRecepcion",
                column: "ArticuloId");

            migrationBuilder.CreateIndex(
                name: "IX_LineasRecepcion_LineaPedidoProveedorId",
                table: "LineasRecepcion",
                column: "LineaPedidoProveedorId");

            migrationBuilder.CreateIndex(
                name: "IX_LineasRecepcion_LineaPedidoProveedorId1",
                table: "LineasRecepcion",
                column: "LineaPedidoProveedorId1");

            migrationBuilder.CreateIndex(
                name: "IX_LineasRecepcion_RecepcionMercanciaId",
                table: "LineasRecepcion",
                column: "RecepcionMercanciaId");

            migrationBuilder.CreateIndex(
                name: "IX_LineasRemesaSepa_FacturaId",
                table: "LineasRemesaSepa",
                column: "FacturaId");

            migrationBuilder.CreateIndex(
                name: "IX_LineasRemesaSepa_RemesaSepaId",
                table: "LineasRemesaSepa",
                column: "RemesaSepaId");

            migrationBuilder.CreateIndex(
                name: "IX_MovimientosStock_AlmacenId",
                table: "MovimientosStock",
                column: "AlmacenId");

            migrationBuilder.CreateIndex(
                name: "IX_MovimientosStock_ArticuloId",
                table: "MovimientosStock",
                column: "ArticuloId");

            migrationBuilder.CreateIndex(
                name: "IX_NumerosSerie_ArticuloId",
                table: "NumerosSerie",
                column: "ArticuloId");

            migrationBuilder.CreateIndex(
                name: "IX_NumerosSerie_OrdenTrabajoId",
                table: "NumerosSerie",
                column: "OrdenTrabajoId");

            migrationBuilder.CreateIndex(
                name: "IX_OrdenesTrabajo_VehiculoId",
                table: "OrdenesTrabajo",
                column: "VehiculoId");

            migrationBuilder.CreateIndex(
                name: "IX_OrdenesTrabajoOperarios_OperarioId",
                table: "OrdenesTrabajoOperarios",
                column: "OperarioId");

            // The index covers Numero alone, so order numbers in PedidosProveedor must be distinct
            // across all proveedores, not just within one Proveedor.
            migrationBuilder.CreateIndex(
                name: "IX_PedidosProveedor_Numero",
                table: "PedidosProveedor",
                column: "Numero",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PedidosProveedor_OrdenTrabajoId",
                table: "PedidosProveedor",
                column: "OrdenTrabajoId");

            migrationBuilder.CreateIndex(
                name: "IX_PedidosProveedor_ProveedorId",
                table: "PedidosProveedor",
                column: "ProveedorId");

            migrationBuilder.CreateIndex(
                name: "IX_PrestamosVehiculo_ClienteId",
                table: "PrestamosVehiculo",
                column: "ClienteId");

            migrationBuilder.CreateIndex(
                name: "IX_PrestamosVehiculo_OrdenTrabajoId",
                table: "PrestamosVehiculo",
                column: "OrdenTrabajoId");

            migrationBuilder.CreateIndex(
                name: "IX_PrestamosVehiculo_VehiculoSustitutoId",
                table: "PrestamosVehiculo",
                column: "VehiculoSustitutoId");

            migrationBuilder.CreateIndex(
                name: "IX_Presupuestos_ClienteId",
                table: "Presupuestos",
                column: "ClienteId");

            // Presupuestos.Numero is unique across all rows, so a number cannot be reused even for
            // a different Cliente.
            migrationBuilder.CreateIndex(
                name: "IX_Presupuestos_Numero",
                table: "Presupuestos",
                column: "Numero",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Presupuestos_OrdenTrabajoId",
                table: "Presupuestos",
                column: "OrdenTrabajoId");

            migrationBuilder.CreateIndex(
                name: "IX_Presupuestos_VehiculoId",
                table: "Presupuestos",
                column: "VehiculoId");

            // RecepcionesMercancia.Numero is unique table-wide, independent of its
            // PedidoProveedor.
            migrationBuilder.CreateIndex(
                name: "IX_RecepcionesMercancia_Numero",
                table: "RecepcionesMercancia",
                column: "Numero",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_RecepcionesMercancia_PedidoProveedorId",
                table: "RecepcionesMercancia",
                column: "PedidoProveedorId");

            migrationBuilder.CreateIndex(
                name: "IX_RegistrosAnulacion_FacturaId",
                table: "RegistrosAnulacion",
                column: "FacturaId");

            // Two RegistrosCadena rows with the same Secuencia are rejected. Two writers that pick
            // the same next value therefore get a duplicate key error on the second insert instead
            // of two rows.
            migrationBuilder.CreateIndex(
                name: "IX_RegistrosCadena_Secuencia",
                table: "RegistrosCadena",
                column: "Secuencia",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_RegistrosMantenimiento_OrdenTrabajoId",
                table: "RegistrosMantenimiento",
                column: "OrdenTrabajoId");

            migrationBuilder.CreateIndex(
                name: "IX_RegistrosMantenimiento_VehiculoId",
                table: "RegistrosMantenimiento",
                column: "VehiculoId");

            migrationBuilder.CreateIndex(
                name: "IX_RegistrosTiempo_OperarioId",
                table: "RegistrosTiempo",
                column: "OperarioId");

            migrationBuilder.CreateIndex(
                name: "IX_RegistrosTiempo_OrdenTrabajoId",
                table: "RegistrosTiempo",
                column: "OrdenTrabajoId");

            migrationBuilder.CreateIndex(
                name: "IX_Usuarios_OperarioId",
                table: "Usuarios",
                column: "OperarioId");

            // IX_Vehiculos_ClienteId backs the Cascade from Clientes: to delete a Cliente, SQL
            // Server has to find all of its Vehiculos, and this index lets it do so by ClienteId.
            migrationBuilder.CreateIndex(
                name: "IX_Vehiculos_ClienteId",
                table: "Vehiculos",
                column: "ClienteId");

            // The indexes on VerifacturaIntentos, RegistrosAnulacion, CobrosFactura and the other
            // children of Facturas are not unique, so a Factura can have any number of rows in
            // each.
            migrationBuilder.CreateIndex(
                name: "IX_VerifacturaIntentos_FacturaId",
                table: "VerifacturaIntentos",
                column: "FacturaId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its own indexes and its outgoing foreign keys, so no
            // DropIndex or DropForeignKey call is needed. The leaf tables, which nothing
            // references, go first, starting with AccionesAplicadas. Rows are lost with their
            // tables; Down restores no data.
            migrationBuilder.DropTable(
                name: "AccionesAplicadas");

            migrationBuilder.DropTable(
                name: "AplicacionesArticulo");

            migrationBuilder.DropTable(
                name: "AprobacionTokens");

            migrationBuilder.DropTable(
                name: "Ausencias");

            migrationBuilder.DropTable(
                name: "AvisosPreorden");

            migrationBuilder.DropTable(
                name: "CambiosEstadoFactura");

            migrationBuilder.DropTable(
                name: "CambiosEstadoOT");

            migrationBuilder.DropTable(
                name: "CambiosEstadoPresupuesto");

            migrationBuilder.DropTable(
                name: "CierresCaja");

            migrationBuilder.DropTable(
                name: "Citas");

            migrationBuilder.DropTable(
                name: "CobrosFactura");

            migrationBuilder.DropTable(
                name: "FacturasOrdenesTrabajo");

            migrationBuilder.DropTable(
                name: "FacturasProveedor");

            migrationBuilder.DropTable(
                name: "FichasRecepcionVehiculo");

            migrationBuilder.DropTable(
                name: "ImagenesOT");

            migrationBuilder.DropTable(
                name: "LineaPlantillaOT");

            migrationBuilder.DropTable(
                name: "LineaPlantillaPresupuesto");

            migrationBuilder.DropTable(
                name: "LineasFactura");

            migrationBuilder.DropTable(
                name: "LineasOT");

            migrationBuilder.DropTable(
                name: "LineasPresupuesto");

            // LineasRecepcion must go before LineasPedidoProveedor and RecepcionesMercancia, which
            // are dropped further down, because its foreign keys reference them.
            migrationBuilder.DropTable(
                name: "LineasRecepcion");

            migrationBuilder.DropTable(
                name: "LineasRemesaSepa");

            migrationBuilder.DropTable(
                name: "MovimientosStock");

            migrationBuilder.DropTable(
                name: "NumerosSerie");

            // OrdenesTrabajoOperarios goes here, before both of the tables it links, Operarios and
            // OrdenesTrabajo.
            migrationBuilder.DropTable(
                name: "OrdenesTrabajoOperarios");

            migrationBuilder.DropTable(
                name: "PrestamosVehiculo");

            migrationBuilder.DropTable(
                name: "RegistrosActividad");

            migrationBuilder.DropTable(
                name: "RegistrosAnulacion");

            migrationBuilder.DropTable(
                name: "RegistrosCadena");

            migrationBuilder.DropTable(
                name: "RegistrosMantenimiento");

            migrationBuilder.DropTable(
                name: "RegistrosTiempo");

            migrationBuilder.DropTable(
                name: "SellosEnvio");

            // Usuarios is dropped before Operarios because its OperarioId foreign key would
            // otherwise keep Operarios from being dropped.
            migrationBuilder.DropTable(
                name: "Usuarios");

            migrationBuilder.DropTable(
                name: "VerifacturaIntentos");

            // From here on the parents follow, each one only after every table whose foreign keys
            // point at it has been dropped above.
            migrationBuilder.DropTable(
                name: "PlantillasOT");

            migrationBuilder.DropTable(
                name: "PlantillasPresupuesto");

            // Presupuestos comes after its children AprobacionTokens, CambiosEstadoPresupuesto and
            // LineasPresupuesto, and before OrdenesTrabajo, Vehiculos and Clientes, which it
            // references.
            migrationBuilder.DropTable(
                name: "Presupuestos");

            // LineasPedidoProveedor precedes Articulos and PedidosProveedor, which it references,
            // and follows LineasRecepcion, which references it.
            migrationBuilder.DropTable(
                name: "LineasPedidoProveedor");

            migrationBuilder.DropTable(
                name: "RecepcionesMercancia");

            migrationBuilder.DropTable(
                name: "RemesasSepa");

            migrationBuilder.DropTable(
                name: "VehiculosSustituto");

            // Operarios can go once Ausencias, Citas, OrdenesTrabajoOperarios, RegistrosTiempo and
            // Usuarios are gone.
            migrationBuilder.DropTable(
                name: "Operarios");

            // Facturas is dropped after all seven tables that reference it, from
            // CambiosEstadoFactura to VerifacturaIntentos, and before Clientes, which it
            // references.
            migrationBuilder.DropTable(
                name: "Facturas");

            // Articulos has to wait for every line, movement, serial-number and application table
            // above, and must precede Almacenes and Proveedores, which it references.
            migrationBuilder.DropTable(
                name: "Articulos");

            // PedidosProveedor is dropped after FacturasProveedor, LineasPedidoProveedor and
            // RecepcionesMercancia, and before OrdenesTrabajo and Proveedores.
            migrationBuilder.DropTable(
                name: "PedidosProveedor");

            migrationBuilder.DropTable(
                name: "Almacenes");

            // OrdenesTrabajo can go only now, after PedidosProveedor and Presupuestos, the last of
            // the tables that reference it, and it must precede Vehiculos.
            migrationBuilder.DropTable(
                name: "OrdenesTrabajo");

            migrationBuilder.DropTable(
                name: "Proveedores");

            // Vehiculos waits for OrdenesTrabajo, Citas, AvisosPreorden, Presupuestos and
            // RegistrosMantenimiento, which all reference it.
            migrationBuilder.DropTable(
                name: "Vehiculos");

            // Clientes is last because Facturas, Vehiculos, Citas, Presupuestos and
            // PrestamosVehiculo all reference it; dropping it earlier would fail on those foreign
            // keys.
            migrationBuilder.DropTable(
                name: "Clientes");
        }
    }
}
