namespace Taller.Domain;

// Una falta obliga a repensar el plan de los días que cubre.
public class Ausencia
{
    public int Id { get; set; }

    public int OperarioId { get; set; }
    public Operario? Operario { get; set; }

    // Días completos, del primero al último.
    public DateTime FechaInicio { get; set; }
    /// <summary>
    /// Both ends count, so an absence from the 3rd to the 5th covers three days.
    /// </summary>
    public DateTime FechaFin { get; set; }

    public TipoAusencia Tipo { get; set; }
    public bool Aprobada { get; set; }
    public string? AprobadaPor { get; set; }

    // Nulable porque no está aprobada hasta que alguien
    // pulse el botón.
    public DateTime? FechaAprobacion { get; set; }

    public string? Observaciones { get; set; }

    /// <summary>
    /// Falls back to "operario" when the operator is not loaded.
    /// </summary>
    public override string ToString() =>
        $"{Tipo} de {Operario?.Nombre ?? "operario"}, del {FechaInicio:dd/MM/yyyy} al {FechaFin:dd/MM/yyyy}";
}
