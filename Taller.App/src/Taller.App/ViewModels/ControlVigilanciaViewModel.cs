using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Taller.App.Services;
using Taller.App.Views;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// Control de vigilancia: diagnóstico, NO una bitácora nueva. Reúne la
/// información que ya existe —facturas anuladas y su anulador (HistorialEstados), cierres de
/// caja con descuadre y las acciones sensibles del RegistroActividad— para que el dueño vea,
/// de un vistazo, en dónde hay riesgo de fuga: una factura anulada "por error" puede esconder
/// ventas. Solo consulta e informa; no altera nada.
/// </summary>
public partial class ControlVigilanciaViewModel : ObservableObject
{
    private readonly TallerDbContext _db;
    private readonly SessionService? _session;

    public bool PuedeVer => _session?.Puede(Permiso.GestionUsuarios) ?? true;

    [ObservableProperty] private int diasAtras = 90;
    public int[] PeriodosDisponibles { get; } = { 30, 90, 180, 365 };

    public ObservableCollection<FilaAnulada> FacturasAnuladas { get; } = new();
    public ObservableCollection<FilaDescuadre> DescuadresCaja { get; } = new();
    public ObservableCollection<RegistroActividad> AccionesSensibles { get; } = new();

    [ObservableProperty] private string? avisoTruncado;
    private const int TopeAcciones = 300;

    [ObservableProperty] private decimal totalAnulado;
    [ObservableProperty] private decimal totalDescuadre;
    [ObservableProperty] private string? mensaje;

    public ControlVigilanciaViewModel(TallerDbContext db, SessionService? session = null)
    {
        _db = db;
        _session = session;
        CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    }

    // Cambiar el período re-consulta de inmediato (patrón del resto de paneles de control).
    partial void OnDiasAtrasChanged(int value) => CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);

    [RelayCommand]
    public async Task CargarAsync()
    {
        if (!PuedeVer)
        {
            FacturasAnuladas.Clear();
            DescuadresCaja.Clear();
            AccionesSensibles.Clear();
            Mensaje = "Este panel muestra quién anuló facturas y qué descuadres de caja hubo: hace falta "
                + "permiso de gestión de usuarios para verlo.";
            return;
        }

        var desde = DateTime.Today.AddDays(-Math.Max(1, DiasAtras));

        // Facturas que pasaron a Anulada en el período. De cada una se toma su paso a Anulada
        // más reciente y se descarta si quedó antes del inicio del período.
        var idsAnuladasEnPeriodo = await _db.CambiosEstadoFactura.AsNoTracking()
            .Where(h => h.Estado == EstadoFactura.Anulada && h.Fecha >= desde)
            .Select(h => h.FacturaId).Distinct().ToListAsync();
        var facturas = await _db.Facturas.AsNoTracking()
            .Include(f => f.Cliente).Include(f => f.HistorialEstados)
            .Where(f => f.Estado == EstadoFactura.Anulada && idsAnuladasEnPeriodo.Contains(f.Id))
            .ToListAsync();
        var anuladas = new List<FilaAnulada>();
        foreach (var f in facturas)
        {
            var anulacion = f.HistorialEstados.Where(h => h.Estado == EstadoFactura.Anulada)
                .OrderByDescending(h => h.Fecha).FirstOrDefault();
            if (anulacion is null || anulacion.Fecha < desde) continue;
            anuladas.Add(new FilaAnulada
            {
                Numero = f.Numero,
                Cliente = f.Cliente?.Nombre ?? f.Destinatario ?? "—",
                Total = f.Total,
                Usuario = anulacion.Usuario,
                Fecha = anulacion.Fecha
            });
        }
        FacturasAnuladas.Clear();
        foreach (var a in anuladas.OrderByDescending(a => a.Fecha)) FacturasAnuladas.Add(a);
        TotalAnulado = FacturasAnuladas.Sum(a => a.Total);

        // Cierres de caja con descuadre (diferencia distinta de 0, positiva o negativa), en el total
        // o en algún medio de pago aunque el total cuadre.
        var cierres = (await _db.CierresCaja.AsNoTracking()
            .Where(c => c.Fecha >= desde)
            .OrderByDescending(c => c.Fecha).ToListAsync())
            .Where(c => c.Diferencia != 0 || !c.CuadraPorMedio);
        DescuadresCaja.Clear();
        foreach (var c in cierres)
            DescuadresCaja.Add(new FilaDescuadre
            {
                Fecha = c.Fecha, CerradoPor = c.CerradoPor ?? "—",
                Diferencia = c.Diferencia, Observaciones = c.Observaciones
            });
        TotalDescuadre = DescuadresCaja.Sum(d => d.Diferencia);

        // Acciones sensibles de los paneles de control, topadas a las más recientes para no
        // cargar todo el RegistroActividad del rango en cada consulta.
        var acciones = await _db.RegistrosActividad.AsNoTracking()
            .Where(r => r.Fecha >= desde && (r.Accion.Contains("Elimin") || r.Accion.Contains("Anul")
                || r.Accion.Contains("Desactiv") || r.Accion.Contains("Borr")))
            .OrderByDescending(r => r.Fecha)
            .Take(TopeAcciones).ToListAsync();
        AccionesSensibles.Clear();
        foreach (var r in acciones) AccionesSensibles.Add(r);
        AvisoTruncado = acciones.Count >= TopeAcciones
            ? $"Mostrando las {TopeAcciones} más recientes: hay más acciones en el período. "
              + "Acorta el rango de días para verlas todas."
            : null;

        Mensaje = FacturasAnuladas.Count == 0 && DescuadresCaja.Count == 0 && AccionesSensibles.Count == 0
            ? $"Sin incidencias de control en los últimos {DiasAtras} días. 👍" : null;
    }
}
