/*
 * Plain rows for report tables and the onboarding checklist: callers set the stored properties,
 * and the read-only ones derive display text, colours and percentages from them on every read.
 */
namespace Taller.App.ViewModels;

/// <summary>Una fila del desglose de descuadres.</summary>
public class FilaDescuadre
{
    public DateTime Fecha { get; set; }
    public string CerradoPor { get; set; } = "";
    public decimal Diferencia { get; set; }
    public string? Observaciones { get; set; }
}

/// <summary>Factura anulada dentro del rango de un informe.</summary>
public class FilaAnulada
{
    public string Numero { get; set; } = "";
    public DateTime Fecha { get; set; }
    public string Cliente { get; set; } = "";
    public decimal Total { get; set; }
    public string Usuario { get; set; } = "";
}

/// <summary>Vehículo con la revisión por kilómetros cercana o pasada.</summary>
public class FilaRevisionPorKm
{
    public string Matricula { get; set; } = "";
    public string MarcaModelo { get; set; } = "";
    public string Cliente { get; set; } = "";
    public int KmActuales { get; set; }
    public int KmRevision { get; set; }
    /// <summary>
    /// Negative while the service is still ahead. Example: 48000 current and 50000 due gives -2000,
    /// so Estado reads faltan 2000 km with the culture's thousands separator.
    /// </summary>
    public int KmDeMas => KmActuales - KmRevision;

    public string Estado => KmDeMas < 0
        ? $"faltan {-KmDeMas:N0} km"
        : $"pasada por {KmDeMas:N0} km";
}

/// <summary>Margen por tipo de trabajo: ingresos frente a costes.</summary>
public class FilaMargenTipo
{
    public string TipoNombre { get; set; } = "";
    public int NumOTs { get; set; }
    public decimal Ingresos { get; set; }
    public decimal Costes { get; set; }
    public int LineasSinCoste { get; set; }

    /// <summary>
    /// Empty when LineasSinCoste is zero, so the warning shows nothing.
    /// </summary>
    public string AvisoCoste => LineasSinCoste != 0
        ? $"{LineasSinCoste} línea(s) sin precio de coste: margen incompleto"
        : string.Empty;

    public decimal Margen => Ingresos - Costes;

    /// <summary>
    /// Example: 1000 income and 750 cost give 250 / 1000 * 100 = 25.0, rounded to one decimal with
    /// halves away from zero; zero or negative income returns 0 and avoids dividing by zero.
    /// </summary>
    public decimal MargenPct => Ingresos > 0
        ? Math.Round(Margen / Ingresos * 100m, 1, MidpointRounding.AwayFromZero)
        : 0m;

    /// <summary>
    /// Clamped for a bar width: a margin of -12.5 gives 0 and 130 gives 100.
    /// </summary>
    public double BarraPct => (double)Math.Max(0m, Math.Min(100m, MargenPct));
}

/// <summary>Eficiencia de un operario: mano de obra facturada frente a su coste laboral.</summary>
public class FilaEficienciaOperario
{
    public string Nombre { get; set; } = "";
    public int OTsCompletadas { get; set; }
    public decimal HorasRegistradas { get; set; }
    public decimal IngresoManoObra { get; set; }
    public decimal CostoLaboral { get; set; }

    public decimal Margen => IngresoManoObra - CostoLaboral;

    /// <summary>
    /// Example: 900 billed against 1000 cost gives 90, which shows orange; zero cost gives 0, which
    /// shows red.
    /// </summary>
    public decimal EficienciaPct => CostoLaboral > 0
        ? Math.Round(IngresoManoObra / CostoLaboral * 100m, 0, MidpointRounding.AwayFromZero)
        : 0m;

    /// <summary>
    /// 100 or more is green, from 80 up to 100 orange, below 80 red.
    /// </summary>
    public string ColorEficiencia =>
        EficienciaPct >= 100m ? "#27AE60" : EficienciaPct >= 80m ? "#E67E22" : "#C0392B";
}

/// <summary>Paso de la puesta en marcha inicial.</summary>
public class PasoOnboarding
{
    public string Clave { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public bool Completado { get; set; }
    /// <summary>
    /// Inverse of Completado for bindings that need the opposite flag.
    /// </summary>
    public bool Pendiente => !Completado;
    public string Icono => Completado ? "✓" : "○";
    public string Color => Completado ? "#27AE60" : "#94A3B8";
}

/// <summary>Presupuesto aceptado, en el taller o por el propio cliente.</summary>
public class FilaPresupuestoAceptado
{
    public int Id { get; set; }
    public string Numero { get; set; } = "";
    public string Cliente { get; set; } = "";
    public decimal Total { get; set; }
    public DateTime FechaAceptacion { get; set; }
    public bool AceptadoPorElCliente { get; set; }

    public string Origen => AceptadoPorElCliente ? "aceptado por el cliente" : "aceptado en el taller";
    public string Color => AceptadoPorElCliente ? "#27AE60" : "#64748B";
}
