namespace Taller.App.ViewModels;

/// <summary>
/// Lo implementa un ViewModel que puede tener trabajo sin guardar y quiere
/// avisar de ello antes de cerrar su ventana.
/// </summary>
public interface IAvisaAntesDeSalir
{
    bool HayTrabajoSinGuardar { get; }
    /// <summary>
    /// The text of the warning given when HayTrabajoSinGuardar is true.
    /// </summary>
    string AvisoAlSalir { get; }
}
