using System;

namespace Taller.App.Services;

/// <summary>
/// Compara la hora del ordenador con la de un servidor para detectar un reloj desajustado.
/// </summary>
public static class Reloj
{
    /// <summary>Calcula el desfase entre el ordenador y el servidor.</summary>
    /// <param name="servidor">Hora obtenida del servidor.</param>
    /// <param name="local">Hora del ordenador en el momento de la comparación.</param>
    /// <param name="umbralMinutos">Diferencia máxima tolerada; por encima se considera desviado.</param>
    public static Resultado Evaluar(DateTimeOffset servidor, DateTimeOffset local, int umbralMinutos = 5)
    {
        // Positive when the local clock is ahead; Duration drops the sign so one threshold covers
        // both directions.
        var desfase = local - servidor;
        var absoluto = desfase.Duration();

        // The limit is inclusive: with the default 5, a gap of exactly 5 min 0 s still counts as
        // correct.
        if (absoluto.TotalMinutes <= umbralMinutos)
        {
            return new Resultado(false, desfase,
                $"La hora del equipo es correcta (±{(int)absoluto.TotalSeconds} s respecto al servidor).");
        }

        var signo = desfase > TimeSpan.Zero ? "adelantado" : "atrasado";
        // Rounded for display only, so a gap of 6 min 40 s is shown as 7 min.
        var minutos = (int)Math.Round(absoluto.TotalMinutes);
        var mensaje = $"El reloj del ordenador está {signo} {minutos} min respecto a la hora real. " +
                      "Corrige la fecha y hora de Windows: afecta a las fechas de factura y a Veri*Factu.";

        return new Resultado(true, desfase, mensaje);
    }

    /// <summary>Resultado de la comprobación.</summary>
    /// <param name="Desviado">True si la diferencia supera el umbral.</param>
    /// <param name="Desfase">Diferencia con el servidor; positiva si el reloj local va adelantado.</param>
    /// <param name="Mensaje">Texto listo para mostrar al usuario.</param>
    public record Resultado(bool Desviado, TimeSpan Desfase, string Mensaje);
}
