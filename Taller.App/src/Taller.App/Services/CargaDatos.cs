namespace Taller.App.Services;

using System.Threading;

/// <summary>
/// Cola de carga de datos: cada carga espera su turno tras la que esté en curso.
/// </summary>
public static class CargaDatos
{
    /// <summary>
    /// The semaphore has a single slot, so only one load runs at a time and the rest wait in
    /// WaitAsync.
    /// </summary>
    private static readonly SemaphoreSlim Turno = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Ejecuta la carga de datos indicada tras el turno vigente; si falla,
    /// notifica al llamador vía <paramref name="alFallar" /> para que decida
    /// cómo mostrar el aviso.
    /// </summary>
    public static async System.Threading.Tasks.Task EnColaAsync(
            System.Func<System.Threading.Tasks.Task> carga,
            System.Action<string> alFallar)
    {
        await Turno.WaitAsync();
        // Any exception is turned into a message for alFallar, so the returned task does not
        // fault; the finally block frees the turn even on failure.
        try { await carga(); }
        catch (Exception ex)
        {
            // Mensaje en lenguaje no técnico: sin trazas ni tipos de excepción.
            alFallar($"No se han podido cargar los datos: {ex.Message}. "
                + "Lo que ves puede estar incompleto o vacío por ese fallo.");
        }
        finally { Turno.Release(); }
    }
}
