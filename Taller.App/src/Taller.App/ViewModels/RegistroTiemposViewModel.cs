using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// Lógica de MVVM (CommunityToolkit.Mvvm) para la ventana de Registro de Horas de Mano de Obra imputadas a Órdenes de Trabajo.
/// </summary>
public partial class RegistroTiemposViewModel : ObservableObject
{
    private readonly ControlTiemposRepository _tiemposRepo;
    private readonly OrdenTrabajoRepository _otRepo;
    private readonly OperarioRepository _operarioRepo;
    private readonly SessionService _session;

    public ObservableCollection<OrdenTrabajo> OrdenesDisponibles { get; } = new();
    public ObservableCollection<Operario> OperariosDisponibles { get; } = new();
    public ObservableCollection<RegistroTiempo> Registros { get; } = new();
    public ObservableCollection<ComparativaOperario> Comparativa { get; } = new();

    [ObservableProperty] private OrdenTrabajo? ordenSeleccionada;

    [ObservableProperty] private Operario? operarioFormulario;
    [ObservableProperty] private DateTime fechaFormulario = DateTime.Today;
    [ObservableProperty] private string horaInicioFormulario = "";
    [ObservableProperty] private string horaFinFormulario = "";
    [ObservableProperty] private decimal? horasManualFormulario;
    [ObservableProperty] private string? descripcionFormulario;

    [ObservableProperty] private decimal costeHoras;
    [ObservableProperty] private decimal totalFacturado;
    [ObservableProperty] private decimal margen;
    [ObservableProperty] private string? mensaje;

    public Task Cargando { get; private set; } = Task.CompletedTask;

    public RegistroTiemposViewModel(
        ControlTiemposRepository tiemposRepo,
        OrdenTrabajoRepository otRepo,
        OperarioRepository operarioRepo,
        SessionService session)
    {
        _tiemposRepo = tiemposRepo;
        _otRepo = otRepo;
        _operarioRepo = operarioRepo;
        _session = session;
        // The queued load is exposed so callers can await it before using the lists.
        Cargando = CargaDatos.EnColaAsync(InicializarAsync, fallo => Mensaje = fallo);
    }

    private async Task InicializarAsync()
    {
        var ordenes = await _otRepo.BuscarAsync(null, null, null, int.MaxValue);
        OrdenesDisponibles.Clear();
        foreach (var o in ordenes)
        {
            OrdenesDisponibles.Add(o);
        }

        // Solo los operarios activos.
        var ops = await _operarioRepo.ListarAsync(soloActivos: true);
        OperariosDisponibles.Clear();
        foreach (var o in ops) OperariosDisponibles.Add(o);

        // Para quien abra la ventana, se preselecciona su propio operario.
        var miOperarioId = _session.UsuarioActual?.OperarioId;
        if (miOperarioId.HasValue)
        {
            // This is null when the user's operario is inactive, because only active ones were
            // loaded.
            OperarioFormulario = OperariosDisponibles.FirstOrDefault(o => o.Id == miOperarioId.Value);
        }
    }

    private async Task CargarDatosOrdenAsync(int ordenTrabajoId)
    {
        var registros = await _tiemposRepo.ObtenerPorOrdenAsync(ordenTrabajoId);
        Registros.Clear();
        foreach (var r in registros)
        {
            Registros.Add(r);
        }

        var comparativa = await _tiemposRepo.ObtenerComparativaAsync(ordenTrabajoId);
        Comparativa.Clear();
        foreach (var c in comparativa)
        {
            Comparativa.Add(c);
        }

        var analisis = await _tiemposRepo.ObtenerRentabilidadAsync(ordenTrabajoId);
        CosteHoras = analisis.CosteHoras;
        TotalFacturado = analisis.TotalFacturado;
        Margen = analisis.Margen;
    }

    // Llamado automáticamente cuando se selecciona una orden en la vista
    partial void OnOrdenSeleccionadaChanged(OrdenTrabajo? value)
    {
        // The previous order's data is cleared at once, so it is not shown while the new order
        // loads.
        Registros.Clear();
        Comparativa.Clear();
        CosteHoras = 0;
        TotalFacturado = 0;
        Margen = 0;

        if (value != null)
        {
            // Si la carga falla, el error se muestra en Mensaje.
            _ = CargaDatos.EnColaAsync(() => CargarDatosOrdenAsync(value.Id), fallo => Mensaje = fallo);
        }
    }

    /// <summary>
    /// La capacidad «jefe»: fichar o borrar horas de OTROS operarios.
    /// </summary>
    public bool PuedeTocarLasDeTodos => _session.Puede(Permiso.Operarios);

    /// <summary>¿El registro pertenece a quien está logueado?</summary>
    private bool EsMio(int operarioId) =>
        PuedeTocarLasDeTodos || _session.UsuarioActual?.OperarioId == operarioId;

    [RelayCommand]
    private async Task RegistrarTiempoAsync()
    {
        if (OrdenSeleccionada == null)
        {
            Mensaje = "Selecciona primero una orden de trabajo.";
            return;
        }
        if (OperarioFormulario == null)
        {
            Mensaje = "Selecciona un operario.";
            return;
        }

        // Sin el permiso de jefe, un operario solo puede registrar las suyas.
        if (!EsMio(OperarioFormulario.Id))
        {
            Mensaje = "Solo puedes fichar tus propias horas.";
            return;
        }

        // Solo se admite "en blanco" o una hora válida.
        if (!TryParseHora(HoraInicioFormulario, out var horaInicio) ||
            !TryParseHora(HoraFinFormulario, out var horaFin))
        {
            Mensaje = "Formato de hora no válido. Usa hh:mm (por ejemplo, 08:30).";
            return;
        }

        // Manual hours on their own are enough; a start time needs an end time.
        if (horaInicio == null && HorasManualFormulario == null)
        {
            Mensaje = "Indica horas manuales o un rango de inicio/fin.";
            return;
        }

        // Si se da la hora de inicio, la de fin es obligatoria.
        if (horaInicio.HasValue && horaFin == null)
        {
            Mensaje = "Indica también la hora de fin del turno.";
            return;
        }

        await _tiemposRepo.RegistrarTiempoAsync(
            OrdenSeleccionada.Id,
            OperarioFormulario.Id,
            FechaFormulario,
            horaInicio,
            horaFin,
            HorasManualFormulario,
            DescripcionFormulario,
            null,
            false
        );

        Mensaje = "Registro de tiempo guardado correctamente.";
        LimpiarFormulario();

        // Recargar datos de la orden
        await CargarDatosOrdenAsync(OrdenSeleccionada.Id);
    }

    [RelayCommand]
    private async Task EliminarRegistroAsync(object? parametro)
    {
        if (parametro is not RegistroTiempo registro) return;

        if (!EsMio(registro.OperarioId))
        {
            Mensaje = "Solo puedes borrar tus propias horas.";
            return;
        }

        await _tiemposRepo.EliminarRegistroAsync(registro.Id);

        if (OrdenSeleccionada != null)
        {
            await CargarDatosOrdenAsync(OrdenSeleccionada.Id);
        }
    }

    private void LimpiarFormulario()
    {
        // Quien no puede elegir otro operario conserva el suyo para el siguiente registro.
        if (PuedeTocarLasDeTodos) OperarioFormulario = null;
        FechaFormulario = DateTime.Today;
        HoraInicioFormulario = "";
        HoraFinFormulario = "";
        HorasManualFormulario = null;
        DescripcionFormulario = null;
    }

    /// <summary>
    /// Interpreta una hora escrita a mano con InvariantCulture, aceptando tanto "08:30" como "8.30".
    ///
    /// En blanco devuelve true con <c>null</c>; el texto que no es una hora del día se RECHAZA:
    /// devuelve false y el formulario muestra el aviso.
    /// </summary>
    private static bool TryParseHora(string? texto, out TimeSpan? valor)
    {
        valor = null;
        if (string.IsNullOrWhiteSpace(texto)) return true;

        // El "." se reescribe a ":" y se interpreta con InvariantCulture, sea cual sea la cultura de la máquina.
        var normalizado = texto.Trim().Replace('.', ':');
        // The range check rejects values that parse but are not a time of day. "8.30" becomes
        // 08:30 and is accepted. "9" parses as 9 days and is rejected, and negative values are
        // rejected too.
        if (TimeSpan.TryParse(normalizado,
                System.Globalization.CultureInfo.InvariantCulture, out var ts) &&
            ts >= TimeSpan.Zero && ts < TimeSpan.FromDays(1))
        {
            valor = ts;
            return true;
        }

        return false;
    }
}
