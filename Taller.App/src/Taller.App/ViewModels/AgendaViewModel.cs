using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

public partial class AgendaViewModel : ObservableObject
{
    private readonly CitaRepository _citaRepo;
    private readonly SessionService _session;
    private readonly ClienteRepository _clienteRepo;
    private readonly VehiculoRepository _vehiculoRepo;
    private readonly OperarioRepository _operarioRepo;
    private readonly OrdenTrabajoRepository _otRepo;
    private readonly NotificacionService _notifService;
    private readonly AusenciaRepository? _ausenciaRepo;
    private readonly CitasPublicasHttpService? _citasHttp;
    private readonly LicenciaService? _licencia;

    /// <summary>
    /// The week always starts on a Monday, so TextoSemana covers Monday to Sunday.
    /// </summary>
    [ObservableProperty] private DateTime semanaActual = InicioSemana(DateTime.Today);
    [ObservableProperty] private string? mensaje;

    // --- Formulario del editor ---
    [ObservableProperty] private int citaIdEdicion;
    [ObservableProperty] private Cliente? clienteFormulario;
    [ObservableProperty] private Vehiculo? vehiculoFormulario;
    [ObservableProperty] private Operario? operarioFormulario;
    [ObservableProperty] private DateTime fechaFormulario = DateTime.Today;
    [ObservableProperty] private string horaFormulario = "09:00";
    [ObservableProperty] private int duracionFormulario = 60;
    [ObservableProperty] private string descripcionFormulario = string.Empty;
    [ObservableProperty] private string? observacionesFormulario;
    [ObservableProperty] private EstadoCita estadoFormulario = EstadoCita.Pendiente;
    [ObservableProperty] private Cita? citaSeleccionada;

    // Versión de la cita al abrirla en el editor: se manda tal cual al guardar para detectar
    // que otro puesto la haya cambiado mientras tanto (concurrencia).
    private int _versionCitaEdicion;
    // Mientras se recarga la semana (citas nuevas, colección reemplazada) NO se tocan los
    // formularios: el SelectedItem del DataGrid se pierde transitoriamente y todo se resetearía.
    private bool _recargando;

    // --- Listas ---
    public ObservableCollection<Cita> CitasSemana { get; } = new();
    public ObservableCollection<Cita> CitasHoy { get; } = new();
    // Solicitudes que llegaron por la ficha pública y aún nadie ha tocado (Reto 2).
    public ObservableCollection<Cita> SolicitudesPendientes { get; } = new();
    // Indica si la cita seleccionada es una solicitud online aún sin confirmar.
    public bool EsSolicitudOnlinePendiente => CitaSeleccionada?.EsSolicitudOnline ?? false;

    public string ResumenSolicitante
    {
        get
        {
            // The result is empty when nothing is selected or the selection is not an online
            // request.
            if (CitaSeleccionada is not { EsSolicitudOnline: true } c) return string.Empty;
            // Lines with no data come out as null and are dropped. The vehicle line appears if
            // either the make/model or the plate is present, and it is trimmed when one of them is
            // missing.
            return string.Join("\n", new[]
            {
                $"👤 {c.SolicitanteNombre}",
                string.IsNullOrWhiteSpace(c.SolicitanteTelefono) ? null : $"📞 {c.SolicitanteTelefono}",
                string.IsNullOrWhiteSpace(c.SolicitanteEmail) ? null : $"✉ {c.SolicitanteEmail}",
                string.IsNullOrWhiteSpace(c.SolicitanteMatricula) && string.IsNullOrWhiteSpace(c.SolicitanteMarcaModelo)
                    ? null
                    : $"🚗 {c.SolicitanteMarcaModelo} {c.SolicitanteMatricula}".Trim()
            }.Where(x => x != null));
        }
    }
    public ObservableCollection<Cliente> Clientes { get; } = new();
    public ObservableCollection<Vehiculo> Vehiculos { get; } = new();
    public ObservableCollection<Operario> Operarios { get; } = new();
    public Array Estados { get; } = Enum.GetValues(typeof(EstadoCita));
    // Todos los vehículos cargados de BD; Vehiculos se filtra por cliente seleccionado.
    private List<Vehiculo> _todosLosVehiculos = new();

    public string TextoSemana => $"Semana del {SemanaActual:dd/MM} al {SemanaActual.AddDays(6):dd/MM/yyyy}";

    /// <summary>Los 7 días de la semana mostrada, en columnas.</summary>
    public IEnumerable<DiaAgenda> DiasSemana =>
        Enumerable.Range(0, 7)
            .Select(i => new DiaAgenda(
                SemanaActual.AddDays(i),
                CitasSemana.Where(c => c.FechaHoraInicio.Date == SemanaActual.AddDays(i).Date).ToList()));

    /// <summary>
    /// If nobody is logged into the session, the Windows account name is recorded.
    /// </summary>
    private string UsuarioSesion => _session.UsuarioActual?.NombreUsuario ?? Environment.UserName;

    public AgendaViewModel(
        CitaRepository citaRepo, ClienteRepository clienteRepo, VehiculoRepository vehiculoRepo,
        OperarioRepository operarioRepo, OrdenTrabajoRepository otRepo, NotificacionService notifService,
        SessionService session, SolicitudesCitaPollingService? pollingCitas = null,
        AusenciaRepository? ausenciaRepo = null, CitasPublicasHttpService? citasHttp = null,
        LicenciaService? licencia = null)
    {
        _session = session;
        _citaRepo = citaRepo;
        _clienteRepo = clienteRepo;
        _vehiculoRepo = vehiculoRepo;
        _operarioRepo = operarioRepo;
        _otRepo = otRepo;
        _notifService = notifService;
        _ausenciaRepo = ausenciaRepo;
        _citasHttp = citasHttp;
        _licencia = licencia;

        SuscribirASolicitudes(pollingCitas);

        // The constructor does not await the load. Load failures reach the user only through
        // Mensaje.
        _ = CargaDatos.EnColaAsync(InicializarAsync, fallo => Mensaje = fallo);
    }

    private void SuscribirASolicitudes(SolicitudesCitaPollingService? polling)
    {
        if (polling == null) return;
        // Referencia débil: el evento estático no debe mantener vivo el VM.
        var refDebil = new WeakReference<AgendaViewModel>(this);
        // The handler is declared first and assigned afterwards so the lambda can refer to itself
        // and unsubscribe.
        Action<int> handler = null!;
        handler = nuevas =>
        {
            // The lambda captures only refDebil and polling, never this. Once the view model has
            // been collected, the first event that arrives removes the handler.
            if (!refDebil.TryGetTarget(out var vm)) { polling.SolicitudesRecibidas -= handler; return; }
            // ObservableCollection changes must happen on the UI thread, and the event may be
            // raised from another thread. If Application.Current is null, nothing is done.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // For example, 1 gives "1 solicitud de cita nueva" and 3 gives "3 solicitudes de
                // cita nuevas".
                vm.Mensaje = $"📥 {nuevas} solicitud{(nuevas > 1 ? "es" : "")} de cita nueva{(nuevas > 1 ? "s" : "")} desde la web.";
                _ = CargaDatos.EnColaAsync(vm.CargarSemanaCoreAsync, fallo => vm.Mensaje = fallo);
            });
        };
        polling.SolicitudesRecibidas += handler;
    }

    private async Task InicializarAsync()
    {
        // Catálogo completo, sin límite arbitrario.
        var clientes = await _clienteRepo.BuscarAsync("", limite: int.MaxValue);
        Clientes.Clear();
        foreach (var c in clientes) Clientes.Add(c);

        _todosLosVehiculos = await _vehiculoRepo.ListarAsync();
        FiltrarVehiculosPorCliente(ClienteFormulario);

        var operarios = await _operarioRepo.ListarAsync(soloActivos: true);
        Operarios.Clear();
        foreach (var o in operarios) Operarios.Add(o);

        await CargarSemanaCoreAsync();
    }

    /// <summary>Filtra el desplegable de vehículos según el cliente seleccionado.
    /// Si se pierde el cliente deja todos los vehículos disponibles.
    /// Restaura el VehiculoFormulario en cualquier caso: si el vehículo ya seleccionado no pertenece
    /// al cliente nuevo (o el cliente se desselecciona), el ComboBox pierde el ítem y WPF reemplazaría
    /// silenciosamente el valor por null. Si el vehículo ya no está en la lista filtrada,
    /// se borra la selección.</summary>
    private void FiltrarVehiculosPorCliente(Cliente? cliente)
    {
        // The Id is read before Clear, because clearing the items the ComboBox is bound to can
        // push null into VehiculoFormulario.
        var idVehiculo = VehiculoFormulario?.Id;
        Vehiculos.Clear();
        var filtrada = cliente != null
            ? _todosLosVehiculos.Where(v => v.ClienteId == cliente.Id)
            : _todosLosVehiculos;
        foreach (var v in filtrada) Vehiculos.Add(v);
        // The selection is matched by Id against the new list. A vehicle belonging to another
        // client ends up as null, and no previous vehicle also stays null.
        VehiculoFormulario = idVehiculo.HasValue
            ? Vehiculos.FirstOrDefault(v => v.Id == idVehiculo.Value)
            : null;
    }

    partial void OnClienteFormularioChanged(Cliente? value) => FiltrarVehiculosPorCliente(value);

    partial void OnCitaSeleccionadaChanged(Cita? value)
    {
        OnPropertyChanged(nameof(EsSolicitudOnlinePendiente));
        OnPropertyChanged(nameof(ResumenSolicitante));

        if (value == null)
        {
            // While a reload clears the collections, the DataGrid briefly pushes null. Resetting
            // the form here would discard whatever is being edited.
            if (_recargando) return;
            NuevaCita();
            return;
        }

        CitaIdEdicion = value.Id;
        _versionCitaEdicion = value.Version;

        // El cliente, el operario y el vehículo de la cita tienen que estar en los desplegables
        // aunque no vinieran en las listas cargadas.
        if (value.ClienteId is int cid && value.Cliente != null && Clientes.All(c => c.Id != cid))
            Clientes.Add(value.Cliente);
        if (value.OperarioId is int oid && value.Operario != null && Operarios.All(o => o.Id != oid))
            Operarios.Add(value.Operario);

        // Setting ClienteFormulario triggers FiltrarVehiculosPorCliente, which clears and refills
        // Vehiculos. The cita's vehicle must therefore be added after this line, or it would be
        // wiped out.
        ClienteFormulario = Clientes.FirstOrDefault(c => c.Id == value.ClienteId);

        if (value.VehiculoId is int vid && value.Vehiculo != null && Vehiculos.All(v => v.Id != vid))
            Vehiculos.Add(value.Vehiculo);

        VehiculoFormulario = Vehiculos.FirstOrDefault(v => v.Id == value.VehiculoId);
        OperarioFormulario = Operarios.FirstOrDefault(o => o.Id == value.OperarioId);
        FechaFormulario = value.FechaHoraInicio.Date;
        HoraFormulario = value.FechaHoraInicio.ToString("HH:mm");
        DuracionFormulario = value.DuracionMinutos;
        DescripcionFormulario = value.Descripcion;
        ObservacionesFormulario = value.Observaciones;
        EstadoFormulario = value.Estado;
    }

    [RelayCommand] private Task CargarSemanaAsync()
        => CargaDatos.EnColaAsync(CargarSemanaCoreAsync, fallo => Mensaje = fallo);

    private async Task CargarSemanaCoreAsync()
    {
        // Se recarga sin tocar el formulario del editor.
        // Recordar la cita abierta por Id: las listas se reemplazan al recargar, y si simplemente se
        // quedara el Cita antiguo, el DataGrid y el editor abrirían un objeto DESPRENDIDO (p.ej. al
        // entrar un aviso nuevo por el polling) y guardar actualizaría/crearía algo inconsistente.
        var idSeleccionada = CitaSeleccionada?.Id;

        // This is reset in finally so a failed query cannot leave the form permanently ignoring
        // null selections.
        _recargando = true;
        try
        {
            var semana = await _citaRepo.ListarSemanaAsync(SemanaActual);
            CitasSemana.Clear();
            foreach (var c in semana) CitasSemana.Add(c);

            var hoy = await _citaRepo.ListarHoyAsync();
            CitasHoy.Clear();
            foreach (var c in hoy) CitasHoy.Add(c);

            var pendientes = await _citaRepo.ListarSolicitudesOnlinePendientesAsync();
            SolicitudesPendientes.Clear();
            foreach (var c in pendientes) SolicitudesPendientes.Add(c);
        }
        finally { _recargando = false; }

        if (idSeleccionada is { } id)
        {
            // The same Id can appear in more than one list as different objects. The first match
            // in this order is the one selected.
            var viva = CitasHoy.FirstOrDefault(c => c.Id == id)
                    ?? SolicitudesPendientes.FirstOrDefault(c => c.Id == id)
                    ?? CitasSemana.FirstOrDefault(c => c.Id == id);
            // The backing field is set directly so the generated OnCitaSeleccionadaChanged does
            // not run. Running it would refill the editor from the reloaded cita and overwrite
            // edits the user has not saved yet. PropertyChanged is raised by hand so the DataGrid
            // still picks up the fresh instance.
            if (viva != null) { citaSeleccionada = viva; OnPropertyChanged(nameof(CitaSeleccionada)); }
        }

        // Refrescar las propiedades calculadas de la semana mostrada.
        OnPropertyChanged(nameof(TextoSemana));
        OnPropertyChanged(nameof(DiasSemana));
        OnPropertyChanged(nameof(HaySolicitudesPendientes));
    }

    public bool HaySolicitudesPendientes => SolicitudesPendientes.Count > 0;

    [RelayCommand] private Task ConfirmarSolicitudAsync()
        => CargaDatos.EnColaAsync(ConfirmarSolicitudCoreAsync, fallo => Mensaje = fallo);

    /// <summary>Confirma la solicitud online actualmente seleccionada (Reto 2, PROPUESTA_NUEVAS_FUNCIONALIDADES).</summary>
    private async Task ConfirmarSolicitudCoreAsync()
    {
        if (CitaIdEdicion == 0 || CitaSeleccionada?.EsSolicitudOnline != true)
        {
            Mensaje = "Selecciona primero una solicitud online pendiente.";
            return;
        }
        // The instance is kept in a local because the reloads below can swap or clear
        // CitaSeleccionada. The email, overlap and absence checks still need the request's fields.
        var solicitud = CitaSeleccionada;

        CitaRepository.ResultadoConfirmacion? resultado;
        try
        {
            resultado = await _citaRepo.ConfirmarSolicitudOnlineAsync(CitaIdEdicion);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Otro puesto acaba de confirmarla (o cancelarla): recarga y que se vea el estado real.
            Mensaje = "Otro puesto acaba de confirmar esta solicitud. Se recarga la agenda.";
            await CargarSemanaCoreAsync();
            return;
        }

        if (resultado == null)
        {
            Mensaje = "No se pudo confirmar la solicitud.";
            return;
        }

        // Un vehículo nuevo cambia la lista del desplegable.
        await RecargarClientesVehiculosAsync();
        await CargarSemanaCoreAsync();

        var detalleAlta = new List<string>();
        if (resultado.ClienteCreado) detalleAlta.Add("cliente nuevo");
        if (resultado.VehiculoCreado) detalleAlta.Add("vehículo nuevo");
        // For example, if both were created the result is " (dado de alta: cliente nuevo y
        // vehículo nuevo)". If neither was created it is " (cliente ya existente)".
        var sufijo = detalleAlta.Count > 0 ? $" (dado de alta: {string.Join(" y ", detalleAlta)})" : " (cliente ya existente)";

        Mensaje = $"Cita confirmada para {resultado.ClienteNombre}{sufijo}.";

        if (resultado.VehiculoDeOtroCliente != null)
            Mensaje += $" OJO: ese vehículo está a nombre de {resultado.VehiculoDeOtroCliente}. Comprueba si ha cambiado de dueño antes de trabajar con él.";

        // Igual que con las citas creadas a mano: avisar si la franja se solapa con otra cita.
        var conflicto = await _citaRepo.ObtenerSolapeAsync(
            solicitud.FechaHoraInicio, solicitud.DuracionMinutos, solicitud.Id, solicitud.OperarioId);
        if (conflicto != null)
            Mensaje += $" ⚠ Se solapa con la cita de las {conflicto.FechaHoraInicio:HH:mm} " +
                       $"({conflicto.Cliente?.Nombre ?? conflicto.Descripcion}).";

        // Avisar si el operario pedido está ausente ese día (Reto 6): la cita se confirma igual,
        // pero el taller debe saberlo.
        Mensaje += await AvisoAusenciaAsync(solicitud.OperarioId, solicitud.FechaHoraInicio);

        // Avisar al cliente por email de que su cita quedó confirmada.
        if (!string.IsNullOrWhiteSpace(solicitud.SolicitanteEmail))
        {
            var enviado = await _notifService.EnviarConfirmacionCitaAsync(
                solicitud.SolicitanteEmail, resultado.ClienteNombre,
                solicitud.SolicitanteMatricula ?? "", solicitud.FechaHoraInicio);
            Mensaje += enviado
                ? " Confirmación enviada al cliente por email."
                : $" (No se pudo enviar el email de confirmación: {_notifService.UltimoMotivoDeFallo ?? "error desconocido"})";
        }

        // _recargando is false at this point, so the change handler calls NuevaCita and empties
        // the editor.
        CitaSeleccionada = null;
    }

    // Reto 6: texto de aviso si el operario tiene una ausencia aprobada ese día; vacío si no.
    private async Task<string> AvisoAusenciaAsync(int? operarioId, DateTime fechaHora)
    {
        if (_ausenciaRepo == null || operarioId == null) return "";
        // The query uses the same day as both start and end of the range. Only an approved absence
        // for that operario produces a warning.
        var ausencias = await _ausenciaRepo.ListarEnRangoAsync(fechaHora.Date, fechaHora.Date);
        var aus = ausencias.FirstOrDefault(a => a.OperarioId == operarioId && a.Aprobada);
        return aus == null ? "" : $" ⚠ {aus.Operario?.Nombre ?? "El operario"} está ausente ese día " +
                                  $"({aus.Tipo}, hasta el {aus.FechaFin:dd/MM}).";
    }

    private async Task RecargarClientesVehiculosAsync()
    {
        var clientes = await _clienteRepo.BuscarAsync("", limite: int.MaxValue);
        Clientes.Clear();
        foreach (var c in clientes) Clientes.Add(c);
        _todosLosVehiculos = await _vehiculoRepo.ListarAsync();
        FiltrarVehiculosPorCliente(ClienteFormulario);
    }

    [RelayCommand] private Task SemanaAnteriorAsync() { SemanaActual = SemanaActual.AddDays(-7); return CargarSemanaAsync(); }
    [RelayCommand] private Task SemanaSiguienteAsync() { SemanaActual = SemanaActual.AddDays(7); return CargarSemanaAsync(); }
    [RelayCommand] private Task HoyAsync() { SemanaActual = InicioSemana(DateTime.Today); return CargarSemanaAsync(); }

    [RelayCommand]
    private void NuevaCita()
    {
        CitaIdEdicion = 0;
        CitaSeleccionada = null;
        ClienteFormulario = null;
        VehiculoFormulario = null;
        OperarioFormulario = null;
        FechaFormulario = DateTime.Today;
        HoraFormulario = "09:00";
        DuracionFormulario = 60;
        DescripcionFormulario = string.Empty;
        ObservacionesFormulario = null;
        EstadoFormulario = EstadoCita.Pendiente;
    }

    [RelayCommand] private Task GuardarCitaAsync()
        => CargaDatos.EnColaAsync(GuardarCitaCoreAsync, fallo => Mensaje = fallo);

    /// <summary>Crea o actualiza la cita del formulario. Si es nueva y queda Confirmada,
    /// envía el email de confirmación al cliente.</summary>
    private async Task GuardarCitaCoreAsync()
    {
        if (string.IsNullOrWhiteSpace(DescripcionFormulario))
        {
            Mensaje = "La descripción es obligatoria.";
            return;
        }
        // Both "9:30" and "09:30" are accepted, because the colon is escaped and the culture is
        // invariant. Surrounding spaces are trimmed, and a null hour fails the parse.
        if (!TimeSpan.TryParseExact(HoraFormulario?.Trim(), ["h\\:mm", "hh\\:mm"],
                CultureInfo.InvariantCulture, out var hora))
        {
            Mensaje = "Formato de hora no válido (usa HH:mm, por ejemplo 09:30).";
            return;
        }
        var fechaHora = FechaFormulario.Date + hora;

        // Aviso de solape: se guarda igualmente (puede ser deliberado) pero se le dice al taller.
        var conflicto = await _citaRepo.ObtenerSolapeAsync(fechaHora, DuracionFormulario,
            CitaIdEdicion == 0 ? null : CitaIdEdicion, OperarioFormulario?.Id);
        var avisoSolape = conflicto == null ? "" :
            $" ⚠ Ojo: se solapa con la cita de las {conflicto.FechaHoraInicio:HH:mm} " +
            $"({conflicto.Cliente?.Nombre ?? conflicto.Descripcion}).";

        // Reto 6: si el operario elegido está ausente ese día, se avisa al taller igual que por un solape.
        avisoSolape += await AvisoAusenciaAsync(OperarioFormulario?.Id, fechaHora);

        if (CitaIdEdicion == 0)
        {
            var nueva = new Cita
            {
                ClienteId = ClienteFormulario?.Id,
                VehiculoId = VehiculoFormulario?.Id,
                OperarioId = OperarioFormulario?.Id,
                FechaHoraInicio = fechaHora,
                DuracionMinutos = DuracionFormulario,
                Descripcion = DescripcionFormulario,
                Observaciones = ObservacionesFormulario,
                Estado = EstadoFormulario
            };
            await _citaRepo.CrearAsync(nueva);

            // The email is sent only for a new cita saved as Confirmada with a client that has an
            // email and a selected vehicle.
            if (EstadoFormulario == EstadoCita.Confirmada
                && ClienteFormulario?.Email != null && VehiculoFormulario != null)
            {
                var ok = await _notifService.EnviarConfirmacionCitaAsync(
                    ClienteFormulario.Email, ClienteFormulario.Nombre,
                    VehiculoFormulario.Matricula, fechaHora);
                Mensaje = (ok ? "Cita creada y confirmación enviada al cliente."
                    : $"Cita creada, pero no se pudo enviar la confirmación: {_notifService.UltimoMotivoDeFallo ?? "error desconocido"}") + avisoSolape;
            }
            else
            {
                Mensaje = "Cita creada correctamente." + avisoSolape;
            }
        }
        else
        {
            var cita = await _citaRepo.ObtenerAsync(CitaIdEdicion);
            if (cita == null)
            {
                // Otro puesto la eliminó mientras se estaba editando: mejor cerrar el editor que
                // resucitarla.
                Mensaje = "Esta cita ya no existe (eliminada desde otro puesto).";
                await CargarSemanaCoreAsync();
                return;
            }

            cita.ClienteId = ClienteFormulario?.Id;
            cita.VehiculoId = VehiculoFormulario?.Id;
            cita.OperarioId = OperarioFormulario?.Id;
            cita.FechaHoraInicio = fechaHora;
            cita.DuracionMinutos = DuracionFormulario;
            cita.Descripcion = DescripcionFormulario;
            cita.Observaciones = ObservacionesFormulario;
            cita.Estado = EstadoFormulario;
            // Si en este puesto la han confirmado/cancelado ya no es una solicitud online pendiente.
            if (cita.EsSolicitudOnline && EstadoFormulario != EstadoCita.Pendiente)
                cita.EsSolicitudOnline = false;

            try
            {
                // This passes the version captured when the editor was opened, not the one just
                // read by ObtenerAsync. That way a change made elsewhere since opening is still
                // detected, even though the entity itself is fresh.
                await _citaRepo.ActualizarAsync(cita, _versionCitaEdicion);
            }
            catch (DbUpdateConcurrencyException)
            {
                Mensaje = "Otro puesto modificó esta cita mientras la editabas. Se recarga: revisa y vuelve a guardar.";
                await CargarSemanaCoreAsync();
                // The reload above restored the selection through the backing field, which skips
                // the change handler. Calling it here refills the form with the other station's
                // data and takes its new Version for the next save.
                if (CitaSeleccionada != null) OnCitaSeleccionadaChanged(CitaSeleccionada);
                return;
            }
            Mensaje = "Cita actualizada." + avisoSolape;
        }

        // NuevaCita runs before the reload so there is no selection for the reload to restore.
        NuevaCita();
        await CargarSemanaCoreAsync();
    }

    [RelayCommand]
    private Task EliminarCitaAsync()
    {
        if (CitaIdEdicion == 0) return Task.CompletedTask;
        // Confirmación síncrona antes de encolar el borrado.
        var r = System.Windows.MessageBox.Show(
            "¿Eliminar esta cita?", "Confirmar",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        return r != System.Windows.MessageBoxResult.Yes
            ? Task.CompletedTask
            : CargaDatos.EnColaAsync(EliminarCitaCoreAsync, fallo => Mensaje = fallo);
    }

    private async Task EliminarCitaCoreAsync()
    {
        // Antes del borrado, el Id de la solicitud online ligada, para avisar al servicio web.
        var cita = await _citaRepo.ObtenerAsync(CitaIdEdicion);
        var solicitudOnlineId = cita?.SolicitudOnlineId;

        await _citaRepo.EliminarAsync(CitaIdEdicion);

        // Si la cita venía de una solicitud online, se marca esa solicitud como procesada.
        if (solicitudOnlineId.HasValue && _citasHttp != null)
        {
            // This runs only when a non-empty license key exists. Any failure is swallowed, so the
            // local deletion stands either way.
            var clave = _licencia?.Info.Clave;
            if (!string.IsNullOrWhiteSpace(clave))
                try { await _citasHttp.MarcarProcesadasAsync(clave!, new[] { solicitudOnlineId.Value }); }
                catch { /* best-effort */ }
        }

        NuevaCita();
        await CargarSemanaCoreAsync();
        // The message is set after the reload, because the reload's selection handling runs
        // NuevaCita first.
        Mensaje = "Cita eliminada.";
    }

    /// <summary>Convierte la cita del editor en una Orden de Trabajo.</summary>
    [RelayCommand] private Task ConvertirEnOTAsync()
        => CargaDatos.EnColaAsync(ConvertirEnOTCoreAsync, fallo => Mensaje = fallo);

    private async Task ConvertirEnOTCoreAsync()
    {
        if (CitaIdEdicion == 0)
        {
            Mensaje = "Selecciona una cita primero.";
            return;
        }

        var cita = await _citaRepo.ObtenerAsync(CitaIdEdicion);
        if (cita == null)
        {
            // Otro PC la eliminó: no crear una OT huérfana a partir de ella.
            Mensaje = "Esta cita ya no existe (eliminada desde otro puesto).";
            await CargarSemanaCoreAsync();
            return;
        }
        if (cita.Estado == EstadoCita.Completada)
        {
            Mensaje = "Esta cita ya está completada (probablemente ya tiene su OT creada).";
            return;
        }
        if (cita.Estado == EstadoCita.Cancelada)
        {
            Mensaje = "La cita está cancelada: no se convierte en OT.";
            return;
        }
        // The pattern extracts a non-null vehicle Id. An OT cannot be created without one.
        if (cita.VehiculoId is not int vehiculoId)
        {
            Mensaje = "La cita no tiene vehículo asignado. Asígnalo antes de crear la OT.";
            return;
        }

        // Pasar datos útiles a la OT: el operario previsto en la cita se guarda como nota interna
        // (no hay campo "operario asignado" en OrdenTrabajo ahora mismo).
        var notas = new List<string>();
        // The null-forgiving operator is justified by the whitespace check on the same line.
        if (!string.IsNullOrWhiteSpace(cita.Observaciones)) notas.Add(cita.Observaciones!);
        if (cita.Operario != null) notas.Add($"Operario previsto en la cita: {cita.Operario.Nombre}");

        // Orden importante: primero la cita (protegida por versión), luego la OT. Si otro puesto
        // ya la había tocado, salta DbUpdateConcurrencyException y no se crea OT alguna.
        var estadoAnterior = cita.Estado;
        var versionCitaOriginal = cita.Version;
        cita.Estado = EstadoCita.Completada;
        try
        {
            // The cita is marked Completada first, guarded by its version. If another station has
            // already changed it, no OT is created.
            await _citaRepo.ActualizarAsync(cita, versionCitaOriginal);
        }
        catch (DbUpdateConcurrencyException)
        {
            Mensaje = "Otro puesto tocó esta cita a la vez (¿ya la convirtió en OT?). Se recarga: revisa antes de repetir.";
            await CargarSemanaCoreAsync();
            return;
        }

        var ot = new OrdenTrabajo
        {
            VehiculoId = vehiculoId,
            Descripcion = cita.Descripcion,
            NotasInternas = notas.Count > 0
                ? $"[Cita del {cita.FechaHoraInicio:dd/MM HH:mm}] {string.Join(" · ", notas)}"
                : null,
            Estado = EstadoOT.Pendiente
        };
        try
        {
            await _otRepo.CrearAsync(ot, UsuarioSesion);
        }
        catch
        {
            // Si la OT no se pudo crear, la cita vuelve a su estado anterior.
            cita.Estado = estadoAnterior;
            // This puts back the previous state and rethrows the error, so the failure still
            // reaches the caller.
            await _citaRepo.ActualizarAsync(cita);
            throw;
        }

        await CargarSemanaCoreAsync();
        Mensaje = $"OT #{ot.Id} creada. Ve a Órdenes de Trabajo para editarla.";
    }

    /// <summary>Lunes de la semana a la que pertenece la fecha.</summary>
    private static DateTime InicioSemana(DateTime fecha)
    {
        // This gives the number of days back to Monday. Sunday (0) gives (0-1+7)%7 = 6, Wednesday
        // (3) gives 2, and Monday gives 0. The +7 keeps the value non-negative before the modulo.
        int diff = ((int)fecha.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
        return fecha.AddDays(-diff).Date;
    }
}
