namespace Taller.Data;

/// <summary>
/// Eslabón terminal de la cadena de huellas verifactu: la última huella emitida
/// (de una factura o de una anulación), con su número de orden en la cadena.
/// </summary>
public sealed record EslabonCadena(string Huella, string Numero, DateTime Fecha, long Secuencia);
