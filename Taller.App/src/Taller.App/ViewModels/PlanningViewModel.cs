using System.Windows;
using System.Windows.Threading;

namespace Taller.App.ViewModels;

/// <summary>Una celda del planning semanal: las horas de un operario en un día
/// y, si descansó, la ausencia que lo cubre.</summary>
public class CeldaDiaPlanning
{
    /// <summary>Horas imputadas (0 si descansó todo el día).</summary>
    public decimal Horas { get; set; }

    /// <summary>Nombre de la ausencia que cubre el día, o null si trabajó.</summary>
    public string? Ausencia { get; set; }

    /// <summary>
    /// An empty string counts as no absence, the same as null.
    /// </summary>
    public bool EstaAusente => !string.IsNullOrEmpty(Ausencia);

    /// <summary>Lo que se pinta en la celda: la ausencia, las horas o "—" si
    /// no hay ninguna.</summary>
    public string Texto =>
        EstaAusente ? Ausencia! : Horas > 0 ? Horas.ToString("0.##") : "—";
}

/// <summary>Una fila del planning semanal: un operario con sus 7 días.</summary>
public class FilaPlanningSemanal
{
    public string NombreOperario { get; set; } = string.Empty;

    /// <summary>Operario que ya no está en plantilla: se muestra marcado como baja.</summary>
    public bool Inactivo { get; set; }

    public string NombreConEstado => Inactivo ? NombreOperario + " (baja)" : NombreOperario;

    /// <summary>Siete celdas, una por día de la semana.</summary>
    public CeldaDiaPlanning[] Dias { get; } = Enumerable.Range(0, 7).Select(_ => new CeldaDiaPlanning()).ToArray();

    /// <summary>Horas de trabajo de la semana.</summary>
    public decimal Total => Dias.Sum(d => d.Horas);

    /// <summary>Días con ausencia.</summary>
    public int DiasAusente => Dias.Count(d => d.EstaAusente);

    /// <summary>
    /// A total of zero or less is shown as "—". Otherwise it uses up to two decimals: 37.50 shows
    /// as "37.5" and 40 as "40".
    /// </summary>
    public string TotalTexto => Total > 0 ? Total.ToString("0.##") : "—";
}
