namespace Taller.Domain;

// Anota en qué estado deja el taller el coche, en vez de fiarlo todo a la
// memoria de quien lo abre ahora y de quien lo recoge otro día, que casi
// nunca son la misma persona.
public class FichaRecepcionVehiculo
{
    public int Id { get; set; }

    public int OrdenTrabajoId { get; set; }
    public OrdenTrabajo? OrdenTrabajo { get; set; }

    // Nivel de combustible a la entrada, apuntado a mano.
    public string NivelCombustible { get; set; } = "1/4";

    /// <summary>
    /// A null KmEntrada leaves an empty segment in HuellaDeLoFirmado, e.g. "1/4||False|...".
    /// </summary>
    public int? KmEntrada { get; set; }

    // Hay elementos que no son obligatorios en ningún sitio (la antena, la
    // radio, el encendedor) pero que cada vez que alguien trabaja en el
    // coche preguntan qué pasa con ellos; resulta más fácil apuntarlos delante.
    public bool TieneAntena { get; set; }
    public bool TieneRadio { get; set; }
    public bool TieneRuedaRepuesto { get; set; }
    public bool TieneHerramienta { get; set; }
    public bool TieneDocumentacion { get; set; }
    public bool TieneAlfombrillas { get; set; }
    public bool TieneEncendedor { get; set; }

    // Zonas tildables en vez de texto libre.
    public bool DanioFrontalIzq { get; set; }
    public bool DanioFrontalDer { get; set; }
    public bool DanioLateralIzq { get; set; }
    public bool DanioLateralDer { get; set; }
    public bool DanioTraseroIzq { get; set; }
    public bool DanioTraseroDer { get; set; }
    public bool DanioCapo { get; set; }
    public bool DanioCofre { get; set; }
    public bool DanioTecho { get; set; }

    /// <summary>
    /// This is the last field in HuellaDeLoFirmado. Adding a field or changing the order changes
    /// the huella of every ficha.
    /// </summary>
    public string? ObservacionesCliente { get; set; }

    // Quien entrega el coche firma la ficha; se guarda el nombre y la
    // imagen de la firma en el propio registro (no como archivo aparte).
    public string? FirmaCliente { get; set; }
    public byte[]? FirmaImagen { get; set; }
    /// <summary>
    /// The signer's name, the image and FechaFirma are left out of the huella, so signing does not
    /// alter it.
    /// </summary>
    public DateTime? FechaFirma { get; set; }
    // Huella de todo lo que ya estaba escrito en el momento de firmar,
    // para que un cambio a posteriori se note en vez de pasar
    // desapercibido.
    public string HuellaDeLoFirmado() =>
        string.Join('|', NivelCombustible, KmEntrada, TieneAntena, TieneRadio, TieneRuedaRepuesto,
            TieneHerramienta, TieneDocumentacion, TieneAlfombrillas, TieneEncendedor, DanioFrontalIzq,
            DanioFrontalDer, DanioLateralIzq, DanioLateralDer, DanioTraseroIzq, DanioTraseroDer,
            DanioCapo, DanioCofre, DanioTecho, ObservacionesCliente);

    public DateTime FechaCreacion { get; set; } = DateTime.Now;
}
