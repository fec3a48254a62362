namespace Taller.App.Services;

/// <summary>
/// Qué fecha «de hoy» manda en la pantalla, contando con el servidor e impidiendo que la fecha
/// de vista viaje al pasado.
///
/// La fecha de vista solo avanza. El reloj del equipo la hace avanzar, pero solo si el salto no
/// es enorme: un reloj que salta mucho de golpe se considera estropeado y no manda; uno que avanza
/// como el tiempo y está al día sí. La fecha del servidor, cuando la hay y es posterior, también
/// la hace avanzar.
/// </summary>
public static class FechaVista
{
    /// <summary>Lo más que el reloj del equipo puede avanzar respecto a la fecha de vista sin dejar de fiarse de él.</summary>
    private const int MaximoSaltoLocalEnDias = 90;

    /// <summary>
    /// Decide cuál es la fecha de vista a partir de la actual y dos hechos: el reloj del equipo y
    /// la fecha del servidor. <c>null</c> del servidor significa que no hay fecha del servidor.
    /// </summary>
    public static DateTime Avanzar(DateTime anterior, DateTime relojDelPc, DateTime? fechaServidor)
    {
        var v = anterior;

        var local = relojDelPc.Date;
        // Only a jump of at most 90 days counts. From 1 Jan, a clock on 31 Mar (89 days) moves the
        // date, but one on 1 Jul does not. An earlier clock never moves it back.
        if (local > v && (local - v).TotalDays <= MaximoSaltoLocalEnDias)
            v = local;

        // The server date has no jump limit and is checked after the clock, so it can only push
        // the date further.
        if (fechaServidor is { } hoy && hoy.Date > v)
            v = hoy.Date;

        return v;
    }
}
