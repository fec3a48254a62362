namespace Taller.Domain.DTOs;

/// <summary>
/// Respuesta de un registro concreto dentro de un envío a la AEAT.
/// </summary>
/// <param name="EstadoRegistro">Correcto, AceptadoConErrores o Incorrecto, tal como lo devuelve la AEAT.</param>
/// <param name="CodigoError">Código del rechazo; null cuando la línea ha ido bien.</param>
/// <param name="DescripcionError">Motivo del rechazo devuelto por la AEAT.</param>
public record RespuestaLineaAeat(string EstadoRegistro, int? CodigoError, string? DescripcionError);
