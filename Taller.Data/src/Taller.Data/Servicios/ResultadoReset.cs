namespace Taller.Data;

// Resultado del reset del PIN.
public enum ResultadoReset
{
    /// <summary>
    /// Ok is value 0, so default(ResultadoReset) reports success rather than a failure.
    /// </summary>
    Ok,
    UsuarioNoEncontrado,
    NecesitaPin,
    PinIncorrecto,
    Bloqueado,
}
