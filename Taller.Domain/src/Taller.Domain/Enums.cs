/*
 * Defines the domain's fixed value sets: states for work orders, quotes, invoices, appointments,
 * supplier orders, serial numbers and tax agency submissions, plus kinds of work, line,
 * maintenance, stock movement, invoice, absence and chain record, payment methods, user roles and
 * permissions. Description attributes hold the display labels; several enums have none. Members
 * take implicit values from 0 in declaration order, so inserting or reordering members shifts the
 * number of every later one.
 */
using System.ComponentModel;

namespace Taller.Domain;

/// <summary>
/// Pendiente is value 0, so it is also the default of an unset field of this type.
/// </summary>
public enum EstadoOT
{
    [Description("Pendiente")] Pendiente,
    [Description("En curso")] EnCurso,
    [Description("Finalizado")] Finalizado,
    [Description("Entregado")] Entregado,
    [Description("Facturado")] Facturado
}

public enum TipoTrabajoOT
{
    [Description("Mecánica")] Mecanica,
    [Description("Chapa y pintura")] Chapa,
    [Description("Electricidad")] Electricidad,
    [Description("Neumáticos")] Neumaticos,
    [Description("Otros")] Otros
}

public enum TipoLineaOT
{
    [Description("Material")] Material,
    [Description("Mano de obra")] ManoDeObra,
    [Description("Desplazamiento")] Desplazamiento
}

public enum EstadoPresupuesto
{
    Borrador, Aceptado, Rechazado, Convertido, Caducado
}

public enum EstadoFactura
{
    [Description("Emitida")] Emitida,
    [Description("Pagada")] Pagada,
    [Description("Vencida sin pagar")] VencidaSinPagar,
    [Description("Anulada")] Anulada
}

public enum FormaPago
{
    [Description("Contado")] Contado,
    [Description("Transferencia")] Transferencia,
    [Description("Tarjeta")] Tarjeta,
    [Description("Domiciliado")] Domiciliado
}

public enum EstadoCita
{
    Pendiente, Confirmada, EnEjecucion, Completada, Cancelada, NoAcudio
}

public enum EstadoPedidoProveedor
{
    Pendiente, ParcialmenteRecibido, Recibido, Cancelado
}

public enum TipoMantenimiento
{
    [Description("Aceite motor")] Aceite,
    [Description("Filtro de aceite")] FiltroAceite,
    [Description("Filtro de aire")] FiltroAire,
    [Description("Filtro habitáculo")] FiltroHabitaculo,
    [Description("Filtro combustible")] FiltroCombustible,
    [Description("Correa distribución")] CorreaDistribucion,
    [Description("Correa auxiliar")] CorreaAuxiliar,
    [Description("Frenos")] Frenos,
    [Description("Neumáticos")] Neumaticos,
    [Description("Líquido refrigeración")] LiquidoRefrigeracion,
    [Description("Líquido frenos")] LiquidoFrenos,
    [Description("Bujías")] Bujias,
    [Description("Batería")] Bateria,
    [Description("Revisión general")] RevisionGeneral,
    [Description("Otro")] Otro
}

/// <summary>
/// NoConfigurado comes first and is therefore the default value 0.
/// </summary>
public enum EstadoEnvioAEAT
{
    NoConfigurado,
    Pendiente,
    Enviado,
    Error,
    AceptadoConErrores
}

public enum EstadoNumeroSerie
{
    EnStock,
    Usado,
    Devuelto
}

public enum TipoMovimiento
{
    [Description("Entrada compra")] EntradaCompra,
    [Description("Salida OT")] SalidaOT,
    [Description("Devolución OT")] DevolucionOT,
    /// <summary>
    /// The label reads «Salida ticket» although the member is named SalidaFactura.
    /// </summary>
    [Description("Salida ticket")] SalidaFactura,
    [Description("Devolución factura")] DevolucionFactura,
    [Description("Ajuste (+)")] AjustePositivo,
    /// <summary>
    /// The label uses a typographic minus sign rather than a hyphen, so it differs from the
    /// AjustePositivo label by more than the sign.
    /// </summary>
    [Description("Ajuste (−)")] AjusteNegativo,
    [Description("Inventario inicial")] InventarioInicial
}

/// <summary>
/// Verifactu.TipoFacturaCodigo maps these as Normal to F1, Simplificada to F2, and Rectificativa to
/// R5 when the rectified invoice was Simplificada, otherwise R1.
/// </summary>
public enum TipoFactura
{
    Normal,
    Rectificativa,
    Simplificada
}

/// <summary>
/// Shares the names Pendiente, Aceptado, Rechazado and Caducado with EstadoPresupuesto, but with
/// different numeric values.
/// </summary>
public enum EstadoAprobacion { Pendiente, Aceptado, Rechazado, Caducado }

public enum RolUsuario
{
    Jefe,
    Mecanico,
    Recepcionista
}

public enum Permiso
{
    Dashboard,
    Clientes,
    Facturacion,
    Tpv,
    Stock,
    Compras,
    Agenda,
    VehiculosSustitucion,
    ControlTiempos,
    Caja,
    Informes,
    Operarios,
    EntradaRapida,
    EliminarDatos,
    AnularFacturas,
    AceptarFacturas,
    ExportarContable,
    GestionUsuarios,
    Configuracion,
    HerramientasSistema
}

public enum TipoAusencia
{
    Vacaciones,
    Baja,
    /// <summary>
    /// Same name as the Permiso enum above, which this member does not refer to.
    /// </summary>
    Permiso
}

/// <summary>
/// The two record kinds match the two hashes in Verifactu: CalcularHuella for an issue and
/// CalcularHuellaAnulacion for a cancellation.
/// </summary>
public enum TipoRegistroCadena
{
    Alta,  // emisión
    Anulacion
}
