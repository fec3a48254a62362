using System.Collections.ObjectModel;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// Resumen "qué hay que hacer hoy": OTs pendientes, facturas pendientes de cobro y
/// vehículos con ITV o revisión próximas. Pensado para abrir y saber en un vistazo lo
/// que necesita atención — es la pantalla de inicio de la app.
/// </summary>
public partial class DashboardViewModel : ObservableObject
{
    private readonly TallerDbContext _db;
    private readonly OrdenTrabajoRepository _otRepo;
    private readonly FacturaRepository _facturaRepo;
    private readonly VehiculoRepository _vehiculoRepo;
    private readonly ArticuloRepository _articuloRepo;
    private readonly Services.ConfiguracionTallerService _configService;
    private readonly Services.BackupService _backup;

    [ObservableProperty] private bool configuracionIncompleta;
    [ObservableProperty] private int otsPendientes;
    [ObservableProperty] private int otsEnCurso;
    [ObservableProperty] private int otsFinalizadasSinFacturar;
    [ObservableProperty] private int facturasSinCobrar;

    /// <summary>Total de presupuestos aceptados por el cliente que el taller aún no ha convertido en orden de trabajo.</summary>
    [ObservableProperty] private int presupuestosAceptadosSinOT;

    /// <summary>Nº de citas nacidas de la página online pendientes de confirmar.</summary>
    [ObservableProperty] private int solicitudesCitaPendientes;

    /// <summary>Suma de (Total − lo cobrado) de las facturas pendientes o vencidas que aún tienen saldo.</summary>
    [ObservableProperty] private decimal importePendienteCobro;
    [ObservableProperty] private int entregasHoy;

    // Comparativa de facturación mensual. Se calcula sobre el neto (Subtotal) de las
    // facturas emitidas en cada mes, para que la cifra no incorpore el IVA y refleje la venta
    // real del taller.
    [ObservableProperty] private decimal facturacionMesActual;
    [ObservableProperty] private decimal facturacionMesAnterior;

    /// <summary>Variación % frente al mes anterior, ya con el signo. Cero si el mes anterior estaba a cero.</summary>
    [ObservableProperty] private decimal variacionFacturacionPct;

    /// <summary>True si la facturación del mes en curso no baja respecto al anterior — marca el color de la cifra.</summary>
    [ObservableProperty] private bool facturacionCrece;

    /// <summary>Nombre del mes en curso, tal como queda en el recuadro del dashboard ("julio 2026").</summary>
    [ObservableProperty] private string mesActualLabel = "";

    /// <summary>Nombre del mes anterior, para identificar la cifra de comparación.</summary>
    [ObservableProperty] private string mesAnteriorLabel = "";

    // Primeros pasos para el taller que recién abre la app. Se esconde el día que
    // todos están hechos.
    [ObservableProperty] private bool mostrarPrimerosPasos;
    [ObservableProperty] private string progresoPrimerosPasos = "";

    // Aviso de la cadena inalterable de Veri*Factu (ver CadenaVerifactu).
    [ObservableProperty] private string? avisoCadenaVerifactu;

    public Action<string>? NavegarAOT { get; set; }
    public Action? NavegarAFacturas { get; set; }
    public Action<string>? NavegarAClave { get; set; }

    public ObservableCollection<OrdenTrabajo> EntregasProximas { get; } = new();
    public ObservableCollection<Factura> FacturasVencidas { get; } = new();
    public ObservableCollection<FilaPresupuestoAceptado> PresupuestosAceptados { get; } = new();
    public ObservableCollection<Vehiculo> VehiculosITVProxima { get; } = new();
    public ObservableCollection<Vehiculo> VehiculosITVCaducada { get; } = new();
    public ObservableCollection<Vehiculo> VehiculosRevisionProxima { get; } = new();
    public ObservableCollection<FilaRevisionPorKm> VehiculosRevisionPorKm { get; } = new();
    public ObservableCollection<Articulo> ArticulosBajoStock { get; } = new();
    public ObservableCollection<FilaMargenTipo> MargenPorTipo { get; } = new();
    public ObservableCollection<FilaEficienciaOperario> RankingOperarios { get; } = new();
    public ObservableCollection<PasoOnboarding> PrimerosPasos { get; } = new();

    /// <summary>
    /// Estado de la copia de seguridad automática, pintado en el propio dashboard en vez de
    /// obligar a abrir la pantalla de Copias de seguridad para enterarse de que no se está haciendo.
    /// </summary>
    [ObservableProperty] private string estadoCopia = "";
    [ObservableProperty] private bool copiaReciente;

    /// <summary>Mismo aviso pero para la copia automática en la nube, que es la
    /// que de verdad salva del incendio o el robo — la local vive en este mismo disco.</summary>
    [ObservableProperty] private string estadoCopiaNube = "";
    [ObservableProperty] private bool copiaNubeReciente;

    /// <summary>
    /// This is compared with HistorialEstados.Usuario to tell acceptances made through the link
    /// apart from those recorded by staff.
    /// </summary>
    public const string UsuarioDelEnlaceDigital = "cliente (enlace digital)";

    /// <summary>Mensaje del último fallo al cargar el panel; null si la carga fue bien.</summary>
    [ObservableProperty] private string? errorAlCargar;

    /// <summary>Tarea de la carga inicial del panel.</summary>
    public Task Cargando { get; private set; } = Task.CompletedTask;

    [RelayCommand]
    private void IrAPaso(PasoOnboarding paso)
    {
        // A null step or an empty key does not navigate.
        if (paso != null && !string.IsNullOrEmpty(paso.Clave))
        {
            NavegarAClave?.Invoke(paso.Clave);
        }
    }

    public DashboardViewModel(TallerDbContext db, OrdenTrabajoRepository otRepo,
        FacturaRepository facturaRepo, VehiculoRepository vehiculoRepo,
        ArticuloRepository articuloRepo, Services.ConfiguracionTallerService configService,
        Services.BackupService backup)
    {
        _db = db;
        _otRepo = otRepo;
        _facturaRepo = facturaRepo;
        _vehiculoRepo = vehiculoRepo;
        _articuloRepo = articuloRepo;
        _configService = configService;
        _backup = backup;

        // Encolado (ver `CargaDatos.EnColaAsync`). El caso más visible era el `async void`
        // del constructor: si la consulta fallaba, el panel se quedaba en blanco sin explicarlo.
        Cargando = Services.CargaDatos.EnColaAsync(CargarAsync, fallo => ErrorAlCargar = fallo);
    }

    /// <summary>Abre la pantalla de copias de seguridad desde el aviso de copia atrasada.</summary>
    [RelayCommand]
    private void AbrirCopias() => NavegarAClave?.Invoke("Copias");

    [RelayCommand]
    private void VerPresupuestosAceptados() => NavegarAClave?.Invoke("PresupuestosFacturas");

    /// <summary>Lleva a la agenda para confirmar o rechazar las citas pedidas desde la página online.</summary>
    [RelayCommand]
    private void VerSolicitudesDeCita() => NavegarAClave?.Invoke("Agenda");

    /// <summary>Comprueba la cadena inalterable Veri*Factu y deja un aviso si está rota.</summary>
    private async Task ComprobarCadenaVerifactuAsync()
    {
        try
        {
            var (apuntes, problemas) = await CadenaVerifactu.VerificarAsync(_db);
            // The warning is null only when the check finds no problems.
            AvisoCadenaVerifactu = problemas.Count == 0
                ? null
                : $"⚠ El registro Veri*Factu tiene {problemas.Count} rotura(s) sobre {apuntes} apunte(s). " +
                  "Míralo en Veri*Factu › Autodiagnóstico antes de seguir facturando.";
        }
        catch
        {
            AvisoCadenaVerifactu = null; // un fallo aquí no debe tumbar el resto del panel
        }
    }

    /// <summary>Lee la fecha de la última copia automática y el tiempo que lleva hecha.</summary>
    private void ActualizarEstadoCopia()
    {
        var ultima = _backup.UltimaCopiaLocal();
        if (!ultima.HasValue)
        {
            // Nunca se ha hecho → sin copia. No se da por buena: es exactamente lo que tiene que saber.
            EstadoCopia = "⚠ Sin copia de seguridad todavía";
            CopiaReciente = false;
        }
        else
        {
            // Days are truncated: 50 hours shows as 2 days, and anything from 26 to 47 hours shows
            // as 1 day.
            var horas = (DateTime.Now - ultima.Value).TotalHours;
            CopiaReciente = horas <= 26; // margen de 2 h respecto a la copia diaria
            EstadoCopia = CopiaReciente
                ? $"🛡 Copia local al día ({ultima.Value:dd/MM HH:mm})"
                : $"⚠ Última copia local hace {(int)(horas / 24)} día(s)";
        }

        // Una copia local vive en este mismo disco — si se quema o lo roban,
        // «copia al día» sin más es pintura. Se vigila también la de la nube, que es la que
        // de verdad sale del local.
        var ultimaNube = _backup.UltimaCopiaNube();
        if (!ultimaNube.HasValue)
        {
            EstadoCopiaNube = "⚠ Aún no hay copia en la nube";
            CopiaNubeReciente = false;
            // With no cloud copy there is no date to show, so the method stops here.
            return;
        }

        // Same 26-hour threshold and day truncation as the local copy.
        var horasNube = (DateTime.Now - ultimaNube.Value).TotalHours;
        CopiaNubeReciente = horasNube <= 26;
        EstadoCopiaNube = CopiaNubeReciente
            ? $"☁ Copia en la nube al día ({ultimaNube.Value:dd/MM HH:mm})"
            : $"⚠ Copia en la nube: última hace {(int)(horasNube / 24)} día(s)";
    }

    [RelayCommand]
    public async Task RefrescarAsync()
    {
        await CargarAsync();
    }

    /// <summary>
    /// Estado de los «primeros pasos» del onboarding del dueño: ¿ya ha rellenado los datos
    /// del taller?, ¿ha importado clientes?, ¿ha importado artículos? y ¿ha hecho su primera
    /// factura? Deriva de lo ya guardado en la base de datos, no de un indicador a mano, para que
    /// no se quede desfasado ni tenga que actualizarse a la vez que la acción.
    /// </summary>
    private async Task CargarPrimerosPasosAsync(Services.ConfiguracionTaller cfg)
    {
        // Same condition as ConfiguracionIncompleta in CargarTodoAsync, so the banner and the
        // first step agree.
        bool tieneDatosTaller = !string.IsNullOrWhiteSpace(cfg.NifCif)
                             && !string.IsNullOrWhiteSpace(cfg.Direccion);
        bool tieneClientes = await _db.Clientes.AnyAsync();
        bool tieneArticulos = await _db.Articulos.AnyAsync();
        bool tieneFacturas = await _db.Facturas.AnyAsync();

        // Array order is display order. Two steps share the key "Migracion" and open the same
        // screen.
        var pasos = new[]
        {
            new PasoOnboarding
            {
                Titulo = "Completa los datos de tu taller",
                Clave = "Configuracion",
                Descripcion = "Nombre, NIF, dirección y logo — saldrán en tus facturas.",
                Completado = tieneDatosTaller
            },
            new PasoOnboarding
            {
                Titulo = "Importa tus clientes y vehículos",
                Clave = "Migracion",
                Descripcion = "Trae tu cartera desde Excel u otro programa, sin teclearla.",
                Completado = tieneClientes
            },
            new PasoOnboarding
            {
                Titulo = "Añade tu stock de repuestos",
                Clave = "Migracion",
                Descripcion = "Importa artículos y existencias para controlar el almacén.",
                Completado = tieneArticulos
            },
            new PasoOnboarding
            {
                Titulo = "Crea tu primera factura",
                Clave = "PresupuestosFacturas",
                Descripcion = "Comprueba lo fácil que es facturar con Veri*Factu.",
                Completado = tieneFacturas
            },
        };

        PrimerosPasos.Clear();
        foreach (var p in pasos) PrimerosPasos.Add(p);

        int hechos = pasos.Count(p => p.Completado);
        ProgresoPrimerosPasos = $"{hechos} de {pasos.Length} completados";
        // The progress text reads, for example, "3 de 4 completados". The block is hidden only
        // when all four steps are done.
        MostrarPrimerosPasos = hechos < pasos.Length;
    }

    [RelayCommand]
    private void VerOTs(string filtro)
    {
        NavegarAOT?.Invoke(filtro);
    }

    [RelayCommand]
    private void VerFacturas()
    {
        NavegarAFacturas?.Invoke();
    }

    /// <summary>Cuenta las citas nacidas de la página online que aún esperan confirmación. Se recalcula en cada carga del panel, igual que el resto del estado del taller que se ve en él.</summary>
    private async Task CargarSolicitudesDeCitaAsync()
    {
        // Counts every appointment flagged as an online request.
        SolicitudesCitaPendientes = await _db.Citas.CountAsync(c => c.EsSolicitudOnline);
    }

    /// <summary>
    /// Lista los presupuestos marcados como aceptados por el cliente que el taller aún no ha
    /// pasado a orden de trabajo. La fecha de aceptación se busca en el historial de estados
    /// — es el único lugar donde queda registrada la fecha real en que se dio la conformidad.
    /// </summary>
    private async Task CargarPresupuestosAceptadosAsync()
    {
        // Only accepted quotes with no OT assigned.
        var aceptados = await _db.Presupuestos.AsNoTracking()
            .Where(p => p.Estado == EstadoPresupuesto.Aceptado && p.OrdenTrabajoId == null)
            .Include(p => p.Cliente)
            .Include(p => p.HistorialEstados)
            .ToListAsync();

        PresupuestosAceptados.Clear();
        foreach (var fila in aceptados
            .Select(p =>
            {
                // The most recent change to Aceptado is the one that counts. If the history has
                // none, the issue date is used instead.
                var conformidad = p.HistorialEstados
                    .Where(h => h.Estado == EstadoPresupuesto.Aceptado)
                    .OrderByDescending(h => h.Fecha)
                    .FirstOrDefault();
                return new FilaPresupuestoAceptado
                {
                    Id = p.Id,
                    Numero = p.Numero,
                    Cliente = p.Cliente?.Nombre ?? "—",
                    Total = p.Total,
                    FechaAceptacion = conformidad?.Fecha ?? p.FechaEmision,
                    AceptadoPorElCliente = conformidad?.Usuario == UsuarioDelEnlaceDigital,
                };
            })
            .OrderByDescending(f => f.FechaAceptacion))
            PresupuestosAceptados.Add(fila);

        PresupuestosAceptadosSinOT = PresupuestosAceptados.Count;
    }

    private async Task CargarAsync()
    {
        try
        {
            // ErrorAlCargar is cleared only after a complete load. On failure, whatever steps
            // finished before the exception remain on screen.
            await CargarTodoAsync();
            ErrorAlCargar = null;
        }
        catch (Exception ex)
        {
            ErrorAlCargar = $"No se han podido cargar todos los datos del panel: {ex.Message}. Las cifras que ves pueden estar incompletas.";
        }
    }

    private async Task CargarTodoAsync()
    {
        var cfg = _configService.Obtener();
        ConfiguracionIncompleta = string.IsNullOrWhiteSpace(cfg.NifCif)
                               || string.IsNullOrWhiteSpace(cfg.Direccion);

        await CargarPrimerosPasosAsync(cfg);
        ActualizarEstadoCopia();
        await ComprobarCadenaVerifactuAsync();

        OtsPendientes = await _db.OrdenesTrabajo.CountAsync(o => o.Estado == EstadoOT.Pendiente);
        OtsEnCurso = await _db.OrdenesTrabajo.CountAsync(o => o.Estado == EstadoOT.EnCurso);
        // Finalizado always counts. Entregado counts only while no live row in
        // FacturasOrdenesTrabajo points to the OT. Facturado never counts.
        OtsFinalizadasSinFacturar = await _db.OrdenesTrabajo
            .CountAsync(o => o.Estado == EstadoOT.Finalizado || (o.Estado == EstadoOT.Entregado
                && !_db.FacturasOrdenesTrabajo.Any(f => f.OrdenTrabajoId == o.Id && f.Viva)));

        // Ventana: de hoy a los próximos 7 días (las entregas de hoy incluidas).
        var hoy = DateTime.Today;
        var finDeVentana = hoy.AddDays(7);

        // The upper bound is the start of the day after finDeVentana, so the whole seventh day is
        // included. For example, if today is the 10th, entries run from the 10th at 00:00 up to
        // the 17th at 23:59. Already delivered OTs are left out.
        var ots = await _db.OrdenesTrabajo.AsNoTracking()
            .Include(o => o.Vehiculo).ThenInclude(v => v.Cliente)
            .Where(o => o.FechaEntregaEstimada != null
                     && o.FechaEntregaEstimada >= hoy
                     && o.FechaEntregaEstimada < finDeVentana.AddDays(1)
                     && o.Estado != EstadoOT.Entregado)
            .OrderBy(o => o.FechaEntregaEstimada)
            .ToListAsync();

        EntregasProximas.Clear();
        foreach (var o in ots) EntregasProximas.Add(o);
        // The query above already excluded null dates, so Value cannot fail here.
        EntregasHoy = EntregasProximas.Count(o => o.FechaEntregaEstimada!.Value.Date == hoy);

        // Facturas pendientes o vencidas con saldo: Total − lo cobrado.
        var pendientes = await _db.Facturas.AsNoTracking()
            .Where(f => f.Estado == EstadoFactura.Emitida || f.Estado == EstadoFactura.VencidaSinPagar)
            .Select(f => new { f.Total, f.ImportePagado })
            .ToListAsync();
        // A null ImportePagado counts as nothing paid. Invoices fully paid or overpaid give 0 or
        // less and are neither counted nor added.
        var conSaldo = pendientes.Select(f => f.Total - (f.ImportePagado ?? 0m)).Where(p => p > 0m).ToList();
        FacturasSinCobrar = conSaldo.Count;
        ImportePendienteCobro = conSaldo.Sum();

        // VencidaSinPagar appears whatever its date. Emitida appears only when it has a due date
        // earlier than today.
        var facturasVencidas = await _db.Facturas.AsNoTracking()
            .Include(f => f.Cliente)
            .Where(f => f.Estado == EstadoFactura.VencidaSinPagar
                     || (f.Estado == EstadoFactura.Emitida
                         && f.FechaVencimiento != null
                         && f.FechaVencimiento < hoy))
            .OrderBy(f => f.FechaVencimiento)
            .ToListAsync();

        FacturasVencidas.Clear();
        foreach (var f in facturasVencidas) FacturasVencidas.Add(f);

        await CargarPresupuestosAceptadosAsync();
        await CargarSolicitudesDeCitaAsync();

        var enUnMes = hoy.AddDays(30);

        var vehiculos = await _vehiculoRepo.ListarAsync();

        // ITV próxima (en los próximos 30 días) y ITV caducada.
        VehiculosITVProxima.Clear();
        // Both ends are inclusive: today plus the next 30 days.
        foreach (var v in vehiculos.Where(v => v.FechaITV != null
                                            && v.FechaITV.Value.Date >= hoy
                                            && v.FechaITV.Value.Date <= enUnMes)
                                   .OrderBy(v => v.FechaITV))
            VehiculosITVProxima.Add(v);

        VehiculosITVCaducada.Clear();
        // The most recent expiry comes first.
        foreach (var v in vehiculos.Where(v => v.FechaITV != null
                                            && v.FechaITV.Value.Date < hoy)
                                   .OrderByDescending(v => v.FechaITV))
            VehiculosITVCaducada.Add(v);

        // Próxima revisión por kilómetros: se toma del registro de mantenimiento más reciente
        // de cada vehículo que la tenga anotada.
        var registrosConKm = await _db.RegistrosMantenimiento.AsNoTracking()
            .Where(r => r.ProximaRevisionKm != null)
            .Select(r => new { r.VehiculoId, r.ProximaRevisionKm, r.Fecha })
            .ToListAsync();
        // Per vehicle, the record with the latest Fecha decides, even if an older record had a
        // different target. First() cannot fail because every group has at least one record.
        var proximasPorKm = registrosConKm
            .GroupBy(r => r.VehiculoId)
            .ToDictionary(g => g.Key,
                          g => g.OrderByDescending(r => r.Fecha).First().ProximaRevisionKm!.Value);

        VehiculosRevisionPorKm.Clear();
        // A vehicle is shown from 1000 km before its target onward: a 60000 km revision appears at
        // 59000 km. The list is sorted by km past the target, so the most overdue comes first.
        foreach (var v in vehiculos.Where(v => proximasPorKm.ContainsKey(v.Id)
                                            && v.Km >= proximasPorKm[v.Id] - 1000)
                                   .OrderByDescending(v => v.Km - proximasPorKm[v.Id]))
            VehiculosRevisionPorKm.Add(new FilaRevisionPorKm
            {
                Matricula = v.Matricula,
                MarcaModelo = v.MarcaModelo,
                Cliente = v.Cliente?.Nombre ?? "",
                KmActuales = v.Km,
                KmRevision = proximasPorKm[v.Id]
            });

        VehiculosRevisionProxima.Clear();
        foreach (var v in vehiculos.Where(v => v.FechaProximaRevision != null
                                            && v.FechaProximaRevision.Value.Date >= hoy
                                            && v.FechaProximaRevision.Value.Date <= enUnMes)
                                   .OrderBy(v => v.FechaProximaRevision))
            VehiculosRevisionProxima.Add(v);

        // Artículos con alerta de reposición, los más descubiertos primero.
        var alertas = await _articuloRepo.ObtenerAlertasReposicionAsync();

        ArticulosBajoStock.Clear();
        // Stock minus minimum, ascending. For example, 2 with a minimum of 5 (-3) appears before 4
        // with a minimum of 5 (-1).
        foreach (var a in alertas.OrderBy(a => a.StockActual - a.StockMinimo))
            ArticulosBajoStock.Add(a);

        await CargarFacturacionMesAsync(hoy);
        await CargarMargenPorTipoAsync(hoy);
        await CargarRankingOperariosAsync(hoy, cfg.TarifaManoObra);
    }

    private async Task CargarFacturacionMesAsync(DateTime hoy)
    {
        var inicioMes = new DateTime(hoy.Year, hoy.Month, 1);
        var inicioMesAnterior = inicioMes.AddMonths(-1);

        // The month name follows the current culture.
        MesActualLabel = inicioMes.ToString("MMMM yyyy");
        MesAnteriorLabel = inicioMesAnterior.ToString("MMMM yyyy");

        // Se excluyen las anuladas igual que en el resto de totales (`Estado != Anulada`), y también
        // las facturas históricas importadas. La base es `Subtotal`, no `Total`: lo que lee el dueño
        // para ver cómo va el taller es la venta neta (sin IVA).
        var mesActual = await _db.Facturas.AsNoTracking()
            .Where(f => f.FechaEmision >= inicioMes
                     && f.FechaEmision < inicioMes.AddMonths(1)
                     && !f.EsHistorica
                     && f.Estado != EstadoFactura.Anulada)
            .Select(f => f.Subtotal)
            .ToListAsync();
        FacturacionMesActual = mesActual.Sum();

        var mesAnterior = await _db.Facturas.AsNoTracking()
            .Where(f => f.FechaEmision >= inicioMesAnterior
                     && f.FechaEmision < inicioMes
                     && !f.EsHistorica
                     && f.Estado != EstadoFactura.Anulada)
            .Select(f => f.Subtotal)
            .ToListAsync();
        FacturacionMesAnterior = mesAnterior.Sum();

        // Equal months count as growth, including when both are zero.
        FacturacionCrece = FacturacionMesActual >= FacturacionMesAnterior;
        // If the previous month had sales: a change from 2000 to 2300 gives 15.0, rounded to one
        // decimal with halves going away from zero. If the previous month was zero, the result is
        // 100 when there is any sale this month and 0 when both months are zero.
        VariacionFacturacionPct = FacturacionMesAnterior > 0m
            ? Math.Round((FacturacionMesActual - FacturacionMesAnterior) / FacturacionMesAnterior * 100m, 1, MidpointRounding.AwayFromZero)
            : FacturacionMesActual > 0m ? 100m : 0m;
    }

    /// <summary>
    /// Agrupa las OTs cerradas este mes por tipo y calcula cuánto le ha entrado al taller (los
    /// ingresos) frente a cuánto le ha costado (mano de obra calculada con el coste/hora del operario
    /// + material comprado al precio de coste). La diferencia es el margen real de cada tipo de
    /// trabajo, lo que permite decidir a qué subir precio y dónde enfocar la oferta comercial.
    /// </summary>
    private async Task CargarMargenPorTipoAsync(DateTime hoy)
    {
        var inicioMes = new DateTime(hoy.Year, hoy.Month, 1);

        // OTs que han pasado este mes a un estado de cierre, más las creadas este mes que ya estén cerradas.
        var cerradasEsteMes = await _db.CambiosEstadoOT.AsNoTracking()
            .Where(c => c.Fecha >= inicioMes
                     && (c.Estado == EstadoOT.Finalizado || c.Estado == EstadoOT.Entregado || c.Estado == EstadoOT.Facturado))
            .Select(c => c.OrdenTrabajoId)
            .Distinct()
            .ToListAsync();

        // The OT must still be in a closing state now, so one that is reopened after closing drops
        // out. An OT created this month that is already closed counts even without a change record
        // in the month.
        var ots = await _db.OrdenesTrabajo.AsNoTracking()
            .Include(o => o.Lineas).ThenInclude(l => l.Articulo)
            .Include(o => o.Operarios).ThenInclude(oo => oo.Operario)
            .AsSplitQuery() // Lineas + Operarios: evita el cartesiano de los dos ToList hermanos bajo el mismo OT
            .Where(o => (o.Estado == EstadoOT.Finalizado
                         || o.Estado == EstadoOT.Entregado
                         || o.Estado == EstadoOT.Facturado)
                        && (cerradasEsteMes.Contains(o.Id) || o.FechaCreacion >= inicioMes))
            .ToListAsync();

        var otIds = ots.Select(o => o.Id).ToList();
        // Time entries are not limited to this month. An OT's whole labour cost falls into the
        // month in which it closed.
        var registros = await _db.RegistrosTiempo.AsNoTracking()
            .Include(r => r.Operario)
            .Where(r => otIds.Contains(r.OrdenTrabajoId))
            .ToListAsync();

        // A missing operator costs 0 per hour. The sum covers every entry of the OT, whichever
        // operator made it.
        var costeManoObraPorOT = registros.GroupBy(r => r.OrdenTrabajoId)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.HorasCalculadas * (r.Operario?.CostoHora ?? 0m)));

        var grupos = ots.GroupBy(o => o.TipoTrabajo);

        MargenPorTipo.Clear();
        // Groups are ordered by the enum value, not by the description shown.
        foreach (var g in grupos.OrderBy(g => g.Key))
        {
            decimal ingresos = 0m, costeManoObra = 0m, costeMaterial = 0m;
            int lineasSinCoste = 0;

            foreach (var o in g)
            {
                // Income adds the subtotal of every line, material and labour alike. Costs are
                // added separately below.
                ingresos += o.Lineas.Sum(l => l.Subtotal);

                // Material al precio de coste del momento (o al del catálogo si no se guardó), no
                // al de venta. La mano de obra se suma aparte, una vez por OT, con el coste/hora de
                // los operarios que han imputado tiempo en ella.
                costeMaterial += o.Lineas
                    .Where(l => l.Tipo == TipoLineaOT.Material)
                    .Sum(l => l.Cantidad * (l.PrecioCosteMomento ?? l.Articulo?.PrecioCoste ?? 0m));

                // Material lines with zero or negative cost, including lines with neither a stored
                // cost nor a catalogue price, are counted here so the row shows how far its cost
                // figure can be trusted.
                lineasSinCoste += o.Lineas.Count(l => l.Tipo == TipoLineaOT.Material
                                                   && (l.PrecioCosteMomento ?? l.Articulo?.PrecioCoste ?? 0m) <= 0);
                // An OT with no time entries has no labour cost, so its labour lines are counted
                // as lines without cost.
                if (!costeManoObraPorOT.ContainsKey(o.Id))
                {
                    lineasSinCoste += o.Lineas.Count(l => l.Tipo == TipoLineaOT.ManoDeObra);
                }

                // Añadir la mano de obra una vez por OT, como coste aparte.
                costeManoObra += costeManoObraPorOT.GetValueOrDefault(o.Id, 0m);
            }

            MargenPorTipo.Add(new FilaMargenTipo
            {
                TipoNombre = DescripcionEnum(g.Key),
                NumOTs = g.Count(),
                Ingresos = Impuestos.Redondear(ingresos),
                Costes = Impuestos.Redondear(costeManoObra + costeMaterial),
                LineasSinCoste = lineasSinCoste
            });
        }
    }
    /// <summary>
    /// Ranking de eficiencia de los operarios activos en el mes en curso: horas imputadas
    /// (redondeadas a 1 decimal), lo que esas horas suponen a la tarifa de venta y su coste
    /// laboral al coste/hora vigente. Se ordena por eficiencia descendente.
    /// </summary>
    private async Task CargarRankingOperariosAsync(DateTime hoy, decimal tarifaManoObra)
    {
        var inicioMes = new DateTime(hoy.Year, hoy.Month, 1);

        // Only time entries from this month count, whatever the state of their OT.
        var registros = await _db.RegistrosTiempo.AsNoTracking()
            .Include(r => r.Operario)
            .Include(r => r.OrdenTrabajo)
            .Where(r => r.Fecha >= inicioMes)
            .ToListAsync();

        // The ranking is cleared, so figures from an earlier load do not stay on screen.
        if (registros.Count == 0)
        {
            RankingOperarios.Clear();
            return;
        }

        var porOperario = registros
            .GroupBy(r => r.OperarioId);

        var filas = new List<FilaEficienciaOperario>();
        foreach (var g in porOperario)
        {
            // All records in the group share OperarioId, so the first one is enough. Inactive or
            // missing operators are skipped.
            var operario = g.First().Operario;
            if (operario == null || !operario.Activo) continue;

            var horasImputadas = g.Sum(r => r.HorasCalculadas);
            // This counts distinct OTs worked on this month whose current state is a closing one,
            // whenever they were closed.
            var otsCompletadas = g
                .Where(r => r.OrdenTrabajo != null &&
                    (r.OrdenTrabajo.Estado == EstadoOT.Facturado ||
                     r.OrdenTrabajo.Estado == EstadoOT.Entregado ||
                     r.OrdenTrabajo.Estado == EstadoOT.Finalizado))
                .Select(r => r.OrdenTrabajoId)
                .Distinct()
                .Count();

            // A sale price of 0 or less falls back to the workshop's general labour rate.
            var tarifa = operario.PrecioHoraVenta > 0 ? operario.PrecioHoraVenta : tarifaManoObra;
            // Hours are rounded before multiplying, so income and cost match the hours shown. For
            // example, 12.25 h becomes 12.3 h, and at 40 per hour that gives 492.
            var horasRedondeadas = Math.Round(horasImputadas, 1, MidpointRounding.AwayFromZero);
            var ingresoManoObra = Impuestos.Redondear(horasRedondeadas * tarifa);
            var costeLaboral = Impuestos.Redondear(horasRedondeadas * operario.CostoHora);

            filas.Add(new FilaEficienciaOperario
            {
                Nombre = operario.Nombre,
                OTsCompletadas = otsCompletadas,
                HorasRegistradas = horasRedondeadas,
                IngresoManoObra = ingresoManoObra,
                CostoLaboral = costeLaboral,
            });
        }

        RankingOperarios.Clear();
        foreach (var f in filas.OrderByDescending(f => f.EficienciaPct))
            RankingOperarios.Add(f);
    }

    /// <summary>Devuelve la descripción humana de un valor de enum vía Description attribute.</summary>
    private static string DescripcionEnum(Enum e)
    {
        // If the value has no matching field or no Description attribute, its ToString() is
        // returned.
        var campo = e.GetType().GetField(e.ToString());
        var meta = campo?.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>();
        return meta?.Description ?? e.ToString();
    }
}
