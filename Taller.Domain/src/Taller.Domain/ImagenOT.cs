namespace Taller.Domain;

// Guarda los datos de la imagen en la base; el binario vive en un
// archivo aparte, no dentro de la base de datos.
public class ImagenOT
{
    public int Id { get; set; }

    public int OrdenTrabajoId { get; set; }
    public OrdenTrabajo? OrdenTrabajo { get; set; }

    public string RutaArchivo { get; set; } = string.Empty;
    /// <summary>
    /// Local time; ToString shows only the date part.
    /// </summary>
    public DateTime FechaSubida { get; set; } = DateTime.Now;

    public override string ToString() => $"Imagen del {FechaSubida:dd/MM/yyyy}";
}
