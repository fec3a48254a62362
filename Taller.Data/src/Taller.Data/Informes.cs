using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Una línea del informe de facturación del período: una factura emitida o una
/// operación histórica de la migración. Salen <b>unidas y ordenadas por fecha</b>,
/// migradas las últimas (ambas fuentes al informe, históricos al final del
/// listado). <see cref="Operarios"/> son los que firmaron la hoja de la OT de la
/// factura (varios separados por coma); la factura histórica los
/// lleva en blanco: la migración solo rehízo la cabecera,
/// no las líneas de horas. <see cref="Total"/> no se recalcula
/// aquí, se lee almacenado.
/// </summary>
public record FilaFacturacion(
    string Numero,
    DateTime Fecha,
    string Cliente,
    string Operarios,
    decimal Total,
    bool EsHistorica);

/// <summary>
/// Una línea del listado de OT: la OT con su cliente
/// y su vehículo. <see cref="EstadoDescripcion"/> es la etiqueta del estado —la
/// designación que le dio el usuario— resuelta por la misma vía que
/// <c>FichaOtFormatter.EtiquetaEstado</c> para mostrar la OT sin nombres internos.
/// </summary>
public record FilaListadoOT(
    int Id,
    string Matricula,
    string Cliente,
    string Descripcion,
    EstadoOT Estado,
    DateTime FechaCreacion)
{
    // La etiqueta (Description) del estado: aquí porque Data no ve la capa de
    // presentación, que compone con ella el indicador de ficha incompleta.
    public string EstadoDescripcion => Estado.GetType().GetField(Estado.ToString())
        ?.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description
        ?? Estado.ToString();
}

/// <summary>
/// Fila del informe de inventario valorado. El valor
/// total es stock × coste por la regla de redondeo de 2 decimales, que es la regla del cálculo, no un atajo de esta
/// pantalla frente a la grilla del escritorio.
/// </summary>
public record FilaStockValorado(
    string Referencia,
    string Descripcion,
    decimal StockActual,
    decimal PrecioCoste,
    decimal ValorTotal);

/// <summary>
/// Fila del informe de rentabilidad. El margen se
/// muestra con el desglose coste de horas + coste de material —
/// "la misma fórmula que el presupuesto, aplicada al resultado real" — no como una
/// cifra opaca.
///
/// <see cref="FacturadaJuntoAOtras"/> pinta en otro color la fila cuya factura
/// cubre varias OTs del mismo cliente.
/// </summary>
public record FilaRentabilidad(
    int OrdenTrabajoId,
    string Matricula,
    decimal CosteHoras,
    decimal CosteMaterial,
    decimal TotalFacturado,
    decimal Margen,
    bool CosteIncompleto,
    bool FacturadaJuntoAOtras = false);
