using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Una línea del informe de facturación del período: una factura emitida (pedida en
/// la ST, que no definió el DTO) o una operación histórica de la migración. Salen
/// <b>unidas y ordenadas por fecha</b>, migradas las últimas (ST catálogo: criterio
/// del usuario en la sesión 56 — ambas fuentes al informe, históricos al final del
/// listado). <see cref="Operarios"/> son los que firmaron la hoja de la OT de la
/// factura (varios separados por coma, <c>ST §2.14</c>); la factura histórica los
/// lleva en blanco: la migración solo rehízo la cabecera
/// (<c>ST §9.11.3</c>), no las líneas de horas. <see cref="Total"/> no se recalcula
/// aquí, se lee almacenado (<c>CLAUDE.md</c> §5).
/// </summary>
public record FilaFacturacion(
    string Numero,
    DateTime Fecha,
    string Cliente,
    string Operarios,
    decimal Total,
    bool EsHistorica);

/// <summary>
/// Una línea del listado de OT (<c>CASOS-DE-USO.md §15.1</c>): la OT con su cliente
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
/// Fila del informe de inventario valorado (<c>CASOS-DE-USO.md §9.12</c>). El valor
/// total es stock × coste por la regla de redondeo de 2 decimales (<c>CLAUDE.md</c>
/// "Regla de redondeo y tipos"), que es la regla del cálculo, no un atajo de esta
/// pantalla frente a la grilla del escritorio.
/// </summary>
public record FilaStockValorado(
    string Referencia,
    string Descripcion,
    decimal StockActual,
    decimal PrecioCoste,
    decimal ValorTotal);

/// <summary>
/// Fila del informe de rentabilidad (<c>CASOS-DE-USO.md §15.2</c>). El margen se
/// muestra con el desglose coste de horas + coste de material —
/// "la misma fórmula que el presupuesto, aplicada al resultado real" — no como una
/// cifra opaca.
///
/// <see cref="FacturadaJuntoAOtras"/> pinta en otro color la fila cuya factura
/// cubre varias OTs del mismo cliente (<c>CASOS-DE-USO.md §15.2</c>).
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
