namespace Taller.Data;

/// <summary>
/// Un eslabón de la cadena verifactu para la verificación de integridad: una factura
/// (por su número y huella) o una anulación (por su huella), con la huella del
/// anterior eslabón. Recorriendo el conjunto ordenado se comprueba que la cadena
/// no se ha roto (borrado o modificación de algún registro).
/// </summary>
public sealed record EslabonVerificacion(string Etiqueta, string Huella, string HuellaAnterior, long Secuencia);
