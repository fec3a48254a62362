using System.Collections.Generic;

namespace Taller.Domain.DTOs;

/// <summary>
/// Respuesta que da la AEAT a un envío, ya leída por la aplicación.
/// </summary>
/// <param name="EstadoEnvio">Correcto, ParcialmenteCorrecto o Incorrecto, tal como lo devuelve la AEAT.</param>
/// <param name="Csv">Código Seguro de Verificación; null si la AEAT no lo devolvió.</param>
/// <param name="Lineas">Detalle por registro.</param>
public record RespuestaAeat(string EstadoEnvio, string? Csv, IReadOnlyList<RespuestaLineaAeat> Lineas)
{
    /// <summary>
    /// True si la AEAT registró el envío, aunque sea de forma parcial.
    /// </summary>
    public bool Aceptado => EstadoEnvio is "Correcto" or "ParcialmenteCorrecto";
}
