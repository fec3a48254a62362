namespace Taller.Domain;

/// <summary>
/// Un eslabón de la cadena de huellas (alta, rectificativa o anulación): solo la secuencia y el
/// tipo de documento que ocupa esa posición.
/// </summary>
public class RegistroCadena
{
    /// <summary>
    /// The chain is ordered by Secuencia, not by Id.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Orden estricto de toda la cadena. La huella de cada documento hashea la del inmediatamente
    /// anterior, así que dos documentos no pueden compartir número.
    /// </summary>
    public long Secuencia { get; set; }

    /// <summary>
    /// Says which kind of document occupies this position.
    /// </summary>
    public TipoRegistroCadena Tipo { get; set; }

    public DateTime FechaCreacion { get; set; } = DateTime.Now;
}
