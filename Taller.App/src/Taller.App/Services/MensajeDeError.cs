using System.IO;

namespace Taller.App.Services;

/// <summary>
/// Traduce una excepción de fichero al lenguaje del taller.
/// </summary>
public static class MensajeDeError
{
    // HRESULT con que Windows rechaza un acceso porque el fichero está abierto por otro proceso.
    private const int ErrorSharingViolation = unchecked((int)0x80070020);
    private const int ErrorLockViolation = unchecked((int)0x80070021);

    // "No queda espacio en el disco". 0x80070027 es ERROR_HANDLE_DISK_FULL;
    // 0x80070070 es ERROR_DISK_FULL, el que se da al escribir archivos normales. Los dos significan lo mismo.
    private const int ErrorDiskFull = unchecked((int)0x80070070);
    private const int ErrorHandleDiskFull = unchecked((int)0x80070027);

    /// <returns>Texto en castellano y si es un error que se comunica al taller.</returns>
    public static (string Texto, bool EsError) Para(Exception ex)
    {
        // The IOException cases rely on their when filters. An IOException with any other HResult
        // falls through to the default message.
        switch (ex)
        {
            // Returned with EsError false: the existing file is untouched, and closing the other
            // program is enough to retry.
            case IOException io when io.HResult is ErrorSharingViolation or ErrorLockViolation:
                return (
                    "No se ha podido guardar el fichero porque está abierto en otro programa (Excel, el visor de PDF…).\n\n" +
                    "Ciérralo y vuelve a intentarlo. No se ha perdido nada: el documento anterior sigue como estaba.",
                    EsError: false);

            case IOException io when io.HResult is ErrorHandleDiskFull or ErrorDiskFull:
                return (
                    "No queda espacio en el disco, así que no se ha podido guardar el fichero.\n\n" +
                    "Libera espacio y vuelve a intentarlo. El documento anterior sigue como estaba.",
                    EsError: true);

            // This is not an IOException, so it needs its own case.
            case UnauthorizedAccessException:
                return (
                    "Windows no deja escribir en esa carpeta.\n\n" +
                    "Comprueba los permisos o elige otra ubicación. No se ha perdido nada.",
                    EsError: true);

            // Unknown exceptions still show their own message, so the user has something concrete
            // to report.
            default:
                return (
                    "Ha ocurrido un error inesperado y la operación no se completó:\n\n" +
                    ex.Message +
                    "\n\nLa aplicación seguirá abierta.",
                    EsError: true);
        }
    }
}
