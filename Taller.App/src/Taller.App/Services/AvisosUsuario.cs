using System.Collections.Generic;
using Taller.Domain;

namespace Taller.App.Services;

/// <summary>
/// Programa "vigilante" que detecta fallos REPETIDOS, de forma independiente de quien lo use. Cuenta los fallos seguidos de cada asunto y solo da un aviso cuando llega al umbral, para que un fallo aislado no haga saltar la alarma. Solo cuenta, no muestra nada: quien avisa al usuario es su llamador.
/// </summary>
public class AvisoDeFallosSeguidos
{
    /// <summary>
    /// The threshold is not validated. With 1, zero or a negative value, the very first failure
    /// already returns true.
    /// </summary>
    private readonly int _fallosParaAvisar;
    private readonly Dictionary<string, int> _seguidos = [];
    /// <summary>
    /// Keys already warned in the current streak. Only Bien clears them, so each streak warns at
    /// most once.
    /// </summary>
    private readonly HashSet<string> _yaAvisados = [];

    public AvisoDeFallosSeguidos(int fallosParaAvisar) => _fallosParaAvisar = fallosParaAvisar;

    /// <summary>
    /// Se anota un fallo de este asunto. Devuelve true SOLO cuando toca dar el aviso ahora —la primera vez que los fallos seguidos llegan al umbral—; los fallos siguientes devuelven false para no repetirlo cada vez. Tras anotar que fue bien, el contador vuelve a contar desde cero.
    /// </summary>
    public bool Fallo(string clave)
    {
        // A key never seen counts as 0, so its first failure stores 1. With a threshold of 3,
        // successive failures return false, false, true, false.
        _seguidos[clave] = _seguidos.GetValueOrDefault(clave) + 1;
        if (_seguidos[clave] < _fallosParaAvisar)
        {
            return false;
        }

        // Devuelve true solo la primera vez que se cruza el umbral (HashSet.Add de un elemento ya presente devuelve false), para no dar el aviso en cada fallo de la racha.
        return _yaAvisados.Add(clave);
    }

    /// <summary>
    /// Se anota que el asunto fue bien: borrón y cuenta nueva. Así un fallo suelto futuro no hereda los anteriores.
    /// </summary>
    public void Bien(string clave)
    {
        // Both collections must be cleared together. A key left in _yaAvisados would silence every
        // later streak.
        _seguidos.Remove(clave);
        _yaAvisados.Remove(clave);
    }

    /// <summary>
    /// Cuántos fallos seguidos lleva ahora mismo el asunto (consultable para mostrarlo si se quiere).
    /// </summary>
    public int FallosSeguidos(string clave) => _seguidos.GetValueOrDefault(clave);
}

/// <summary>
/// Texto extra para el mensaje de aviso cuando el envío a Veri*Factu ha fallado.
/// Se separó para poder probarlo sin mecánica: según el resultado del intento de
/// envío devuelve una frase explicativa para anexar al mensaje, o cadena vacía si
/// no hace falta avisar (o si el intento es nulo o todo ha ido bien).
/// </summary>
public static class AvisoRegistroFiscal
{
    /// <summary>
    /// Frase de aviso a anexar según el resultado del intento de envío a Veri*Factu: si el intento es nulo o su resultado no es "Error", cadena vacía (no hay nada que avisar); si es un error, una frase clara que reutiliza el detalle del intento.
    /// </summary>
    public static string Texto(VerifacturaIntento? intento)
    {
        // Exact, case-sensitive comparison. Any other result, including "error", gives no warning.
        if (intento is null || intento.Resultado != "Error") { return string.Empty; }
        // The leading newline puts the warning on its own line when appended. The parenthesised
        // detail appears only when it is not blank.
        return "\n⚠ OJO: el registro Veri*Factu de esta factura NO se ha completado"
            + (string.IsNullOrWhiteSpace(intento.Detalle) ? "" : " (" + intento.Detalle + ")")
            + ". La factura es válida, pero queda pendiente de registrar: revísalo en la pantalla de Veri*Factu y reintenta el envío.";
    }
}
