/*
 * Client and vehicle maintenance screen state: it keeps the client list, a client form and a
 * vehicle form, and commands that validate the forms and then create, update, delete, transfer or
 * anonymise records through the repositories. Selecting a client copies its fields and its row
 * version into the form properties and fills Vehiculos, and selecting a vehicle does the same for
 * the vehicle form. Saves pass those stored versions back to the repositories, and a
 * DbUpdateConcurrencyException makes the code reload the list and select the record again. Every
 * list reload goes through CargarClientesAsync, which replaces the objects in Clientes, so code
 * that reloads looks the selection up again by Id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Domain;
using Taller.Data;

namespace Taller.App.ViewModels;

public partial class ClientesViewModel : ObservableObject
{
    private readonly ClienteRepository _clienteRepo;
    private readonly VehiculoRepository _vehiculoRepo;
    private readonly DgtMatriculaService _dgtService;
    private readonly Taller.Data.ImportacionService _importacion;
    private readonly Taller.App.Services.ActividadService _actividad;
    private readonly SessionService _session;
    private readonly AppSyncService? _appSync;
    private readonly SeguimientoHttpService? _seguimiento;
    private readonly LicenciaService? _licencia;
    /// <summary>
    /// Row versions captured when a client or vehicle is selected. They are passed to
    /// ActualizarAsync and TraspasarAsync as the expected version, so an edit is checked against
    /// the data the user actually saw, not against what is in the database at save time.
    /// </summary>
    private int _clienteVersionCargada;
    private int _vehiculoVersionCargada;

    [ObservableProperty] private string busqueda = string.Empty;
    /// <summary>
    /// Source for the pending search delay. Each keystroke replaces it, so at most one delayed
    /// search is ever live.
    /// </summary>
    private System.Threading.CancellationTokenSource? _ctsBusqueda;

    // Usuario de la sesión para registrar las bajas en comunicaciones comerciales
    // (consentimiento RGPD). Si no hay sesión, cae al usuario de Windows.
    private string UsuarioSesion => _session.UsuarioActual?.NombreUsuario ?? Environment.UserName;

    // Eliminar exige el permiso aunque el botón esté visible.
    public bool PuedeEliminar => _session.Puede(Permiso.EliminarDatos);

    public ObservableCollection<Cliente> Clientes { get; } = new();
    /// <summary>
    /// Every value of the FormaPago enum, offered as the payment-method choices.
    /// </summary>
    public Array FormasPago { get; } = Enum.GetValues(typeof(FormaPago));
    /// <summary>
    /// Payment terms in days, from immediate payment (0) to 120 days. The number is what ends up in
    /// ClientePlazoPagoDias.
    /// </summary>
    public List<PlazoPagoOpcion> PlazosPago { get; } = new()
    {
        new(0, "Contado"),
        new(30, "30 días"),
        new(60, "60 días"),
        new(90, "90 días"),
        new(120, "120 días")
    };

    // Busca según escribe (con pausa, para que maneje miles de clientes sin trabar
    // mientras se teclea).
    partial void OnBusquedaChanged(string value)
    {
        // Cancelling the previous source aborts its 300 ms wait. For example, three keys typed 100
        // ms apart cancel the first two waits, and only one search runs, 300 ms after the last
        // key.
        _ctsBusqueda?.Cancel();
        _ctsBusqueda = new System.Threading.CancellationTokenSource();
        DebounceCargarAsync(_ctsBusqueda.Token);
    }

    private async System.Threading.Tasks.Task DebounceCargarAsync(System.Threading.CancellationToken token)
    {
        try
        {
            // Throws OperationCanceledException if another keystroke cancels the token during the
            // wait. The token is only checked here, so a search that has already started still
            // finishes.
            await System.Threading.Tasks.Task.Delay(300, token);
            // The search text is read inside CargarClientesAsync when the load runs, so the latest
            // Busqueda is used. A failure only sets Mensaje.
            await CargaDatos.EnColaAsync(CargarClientesAsync, fallo => Mensaje = fallo);
        }
        catch (System.OperationCanceledException) { /* una tecla más vino por delante */ }
    }

    [ObservableProperty] private Cliente? clienteSeleccionado;
    public ObservableCollection<Vehiculo> Vehiculos { get; } = new();

    [ObservableProperty] private int clienteIdEdicion;
    [ObservableProperty] private string clienteNombre = string.Empty;
    [ObservableProperty] private string? clienteNif;
    [ObservableProperty] private string? clienteDireccion;
    [ObservableProperty] private string? clienteTelefono;
    [ObservableProperty] private string? clienteEmail;
    [ObservableProperty] private bool clienteAceptaComunicaciones = true;
    [ObservableProperty] private FormaPago clienteFormaPago;
    [ObservableProperty] private int clientePlazoPagoDias;
    [ObservableProperty] private decimal clienteDescuentoPorcentaje;
    [ObservableProperty] private decimal clientePorcentajeIRPF;
    [ObservableProperty] private string? clienteIBAN;
    [ObservableProperty] private string? clienteMandatoSEPA;
    [ObservableProperty] private DateTime? clienteFechaMandatoSEPA;

    [ObservableProperty] private Vehiculo? vehiculoSeleccionado;
    [ObservableProperty] private int vehiculoIdEdicion;
    [ObservableProperty] private string vehiculoMatricula = string.Empty;
    [ObservableProperty] private string vehiculoMarca = string.Empty;
    [ObservableProperty] private string vehiculoModelo = string.Empty;
    [ObservableProperty] private int? vehiculoAnio;
    [ObservableProperty] private string? vehiculoBastidor;
    [ObservableProperty] private int vehiculoKm;
    [ObservableProperty] private string? vehiculoSeguro;
    [ObservableProperty] private DateTime? vehiculoGarantiaHasta;
    [ObservableProperty] private DateTime? vehiculoFechaITV;
    [ObservableProperty] private DateTime? vehiculoFechaProximaRevision;

    [ObservableProperty] private Cliente? clienteDestinoTraspaso;
    [ObservableProperty] private string? mensaje;

    partial void OnClienteSeleccionadoChanged(Cliente? value)
    {
        // Cleared first so the vehicle list never shows vehicles of the previous client, even when
        // the selection becomes null.
        Vehiculos.Clear();
        if (value is not null)
        {
            ClienteIdEdicion = value.Id;
            ClienteNombre = value.Nombre;
            ClienteNif = value.NifCif;
            ClienteDireccion = value.Direccion;
            ClienteTelefono = value.Telefono;
            ClienteEmail = value.Email;
            ClienteAceptaComunicaciones = value.AceptaComunicaciones;
            ClienteFormaPago = value.FormaPago;
            ClientePlazoPagoDias = value.PlazoPagoDias;
            ClienteDescuentoPorcentaje = value.DescuentoPorcentaje;
            ClientePorcentajeIRPF = value.PorcentajeIRPF;
            ClienteIBAN = value.IBAN;
            ClienteMandatoSEPA = value.MandatoSEPA;
            ClienteFechaMandatoSEPA = value.FechaMandatoSEPA;
            // Kept for the optimistic concurrency check in GuardarClienteAsync. Selecting the
            // client again after a reload refreshes it.
            _clienteVersionCargada = value.Version;
            // Vehicles come from the navigation collection of the selected Cliente object, so they
            // are only as fresh as the last CargarClientesAsync.
            foreach (var v in value.Vehiculos) Vehiculos.Add(v);
        }
        else
        {
            LimpiarFormularioCliente();
        }
    }

    partial void OnVehiculoSeleccionadoChanged(Vehiculo? value)
    {
        if (value is not null)
        {
            VehiculoIdEdicion = value.Id;
            VehiculoMatricula = value.Matricula;
            VehiculoMarca = value.Marca;
            VehiculoModelo = value.Modelo;
            VehiculoAnio = value.Anio;
            VehiculoBastidor = value.Bastidor;
            VehiculoKm = value.Km;
            VehiculoSeguro = value.Seguro;
            VehiculoGarantiaHasta = value.GarantiaHasta;
            VehiculoFechaITV = value.FechaITV;
            VehiculoFechaProximaRevision = value.FechaProximaRevision;
            // Used by GuardarVehiculoAsync and TraspasarVehiculoAsync as the expected version of
            // this vehicle.
            _vehiculoVersionCargada = value.Version;
        }
        else
        {
            LimpiarFormularioVehiculo();
        }
    }

    // Navega al Presupuestos preseleccionando el cliente (y el vehículo) actual.
    public Action<int, int?>? NavegarANuevoPresupuesto { get; set; }

    /// <summary>
    /// appSync, seguimiento and licencia are optional, and every use below checks them for null
    /// first. The first client load is requested as soon as the view model is built.
    /// </summary>
    public ClientesViewModel(ClienteRepository clienteRepo, VehiculoRepository vehiculoRepo, DgtMatriculaService dgtService, Taller.Data.ImportacionService importacion, Taller.App.Services.ActividadService actividad, SessionService session, AppSyncService? appSync = null, SeguimientoHttpService? seguimiento = null, LicenciaService? licencia = null)
    {
        _clienteRepo = clienteRepo;
        _vehiculoRepo = vehiculoRepo;
        _dgtService = dgtService;
        _importacion = importacion;
        _actividad = actividad;
        _session = session;
        _appSync = appSync;
        _seguimiento = seguimiento;
        _licencia = licencia;
        CargaDatos.EnColaAsync(CargarClientesAsync, fallo => Mensaje = fallo);
    }

    [RelayCommand]
    private async Task ImportarCsvAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Selecciona el archivo CSV de clientes y vehículos",
            Filter = "Archivos CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*"
        };

        // A cancelled or closed dialog returns false or null, and both leave without importing.
        if (dialog.ShowDialog() != true) return;

        Mensaje = "Importando...";
        // The import and the reload run inside the same EnColaAsync call, so the list shows the
        // new rows before the summary is written. An exception from the import ends up in Mensaje
        // with the prefix below.
        await CargaDatos.EnColaAsync(async () =>
        {
            var resultado = await _importacion.ImportarClientesVehiculosAsync(dialog.FileName);
            await CargarClientesAsync();

            var resumen = $"Importación terminada: {resultado.ClientesCreados} cliente(s) y {resultado.VehiculosCreados} vehículo(s) creados.";
            if (resultado.FilasIgnoradas > 0) resumen += $" {resultado.FilasIgnoradas} fila(s) ignorada(s).";
            Mensaje = resumen;

            if (resultado.Errores.Count > 0)
            {
                // Only the first 15 errors are listed in the dialog. For 40 errors it shows 15
                // lines and then "… y 25 más."
                var detalle = string.Join("\n", resultado.Errores.Take(15));
                if (resultado.Errores.Count > 15) detalle += $"\n… y {resultado.Errores.Count - 15} más.";
                System.Windows.MessageBox.Show(resumen + "\n\nDetalles:\n" + detalle, "Importación",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }, fallo => Mensaje = "No se pudo importar el archivo: " + fallo);
    }

    [RelayCommand]
    private void DescargarPlantillaCsv()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar plantilla de importación",
            Filter = "Archivo CSV (*.csv)|*.csv",
            FileName = "plantilla_clientes.csv"
        };

        if (dialog.ShowDialog() != true) return;

        // The template text comes from ImportacionService and is written as UTF-8. An I/O failure
        // here is not caught.
        System.IO.File.WriteAllText(dialog.FileName, Taller.Data.ImportacionService.PlantillaCsv(), System.Text.Encoding.UTF8);
        Mensaje = "Plantilla guardada. Rellénala en Excel y luego usa 'Importar'.";
    }

    private async Task CargarClientesAsync()
    {
        // int.MaxValue asks for every match of the current search text. The results replace the
        // collection contents, so old Cliente instances are no longer in Clientes.
        var clientes = await _clienteRepo.BuscarAsync(Busqueda, int.MaxValue);
        Clientes.Clear();
        foreach (var c in clientes) Clientes.Add(c);
    }

    [RelayCommand]
    private Task BuscarAsync() => CargaDatos.EnColaAsync(CargarClientesAsync, fallo => Mensaje = fallo);

    [RelayCommand]
    private void NuevoCliente()
    {
        // Setting the selection to null also clears the form through OnClienteSeleccionadoChanged,
        // but only when the selection actually changes. The explicit clear below covers the case
        // where nothing was selected.
        ClienteSeleccionado = null;
        LimpiarFormularioCliente();
    }

    [RelayCommand]
    private async Task GuardarClienteAsync()
    {
        // Validation runs from the cheapest check to the ones that query the database. Each failed
        // check returns before anything is written.
        if (string.IsNullOrWhiteSpace(ClienteNombre))
        {
            Mensaje = "El nombre del cliente es obligatorio.";
            return;
        }

        // An NIF with a wrong check digit only triggers a warning, and the user may keep it. A
        // blank NIF is never validated.
        if (!string.IsNullOrWhiteSpace(ClienteNif) && !ValidadorNif.EsValido(ClienteNif))
        {
            var continuar = System.Windows.MessageBox.Show(
                $"El NIF/CIF '{ClienteNif}' no parece válido (dígito de control incorrecto).\n\n¿Guardar de todas formas?",
                "NIF/CIF dudoso", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            if (continuar != System.Windows.MessageBoxResult.Yes) return;
        }

        // A non-empty IBAN that fails validation is a hard stop, unlike the NIF.
        if (!string.IsNullOrWhiteSpace(ClienteIBAN))
        {
            if (!ValidadorIban.EsValido(ClienteIBAN))
            {
                Mensaje = "El IBAN no es válido: revisa que no falte ni sobre ninguna cifra.";
                return;
            }
        }
        // Normalised only after validation, so the stored value and any later comparison use one
        // spelling.
        ClienteIBAN = ValidadorIban.Normalizar(ClienteIBAN);

        // Dos fichas con el mismo nombre desdoblan el historial y los informes
        // fiscales: si ya existe otro cliente con ese nombre, no se guarda.
        var mismoNombre = (await _clienteRepo.BuscarAsync(ClienteNombre, int.MaxValue)).FirstOrDefault(c =>
            string.Equals(c.Nombre.Trim(), ClienteNombre.Trim(), StringComparison.OrdinalIgnoreCase)
            && c.Id != ClienteIdEdicion);
        // The match is trimmed and case-insensitive, and the record being edited is left out. For
        // example, when editing Id 7 "Talleres Ruiz", another client Id 9 stored as "talleres ruiz
        // " blocks the save, but Id 7 itself does not.
        if (mismoNombre is not null)
        {
            Mensaje = $"Ya existe un cliente con el nombre '{ClienteNombre}'. Comprueba si es el mismo cliente.";
            return;
        }

        // El NIF identifica al cliente: dos fichas con el mismo NIF desdoblan el
        // historial y los informes fiscales.
        if (!string.IsNullOrWhiteSpace(ClienteNif))
        {
            // Both sides go through ClaveNif, so "B-1234 5678" and "b12345678" count as the same
            // NIF.
            var nifNorm = ClaveNif(ClienteNif);
            // The repository search with a null text supplies the candidates, and the comparison
            // is done in memory. Unlike a duplicate name, a duplicate NIF only asks for
            // confirmation.
            var mismoNif = (await _clienteRepo.BuscarAsync(null, int.MaxValue)).FirstOrDefault(c =>
                c.Id != ClienteIdEdicion
                && !string.IsNullOrWhiteSpace(c.NifCif)
                && ClaveNif(c.NifCif!) == nifNorm);
            if (mismoNif is not null)
            {
                var respuesta = System.Windows.MessageBox.Show(
                    $"El NIF {ClienteNif} ya está en la ficha de «{mismoNif.Nombre}».\n\n" +
                    "¿Seguro que quieres crear OTRA ficha con el mismo NIF? " +
                    "(Los informes fiscales agregan por cliente: dos fichas reparten los importes.)",
                    "NIF repetido", System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
                if (respuesta != System.Windows.MessageBoxResult.Yes) return;
            }
        }

        // An Id of 0 means the form holds a new client, and anything else is an update of that Id.
        if (ClienteIdEdicion == 0)
        {
            var cliente = new Cliente
            {
                Nombre = ClienteNombre,
                NifCif = ClienteNif,
                Direccion = ClienteDireccion,
                Telefono = ClienteTelefono,
                Email = ClienteEmail,
                AceptaComunicaciones = ClienteAceptaComunicaciones,
                FormaPago = ClienteFormaPago,
                PlazoPagoDias = ClientePlazoPagoDias,
                DescuentoPorcentaje = ClienteDescuentoPorcentaje,
                PorcentajeIRPF = ClientePorcentajeIRPF,
                IBAN = ClienteIBAN,
                MandatoSEPA = ClienteMandatoSEPA,
                FechaMandatoSEPA = ClienteFechaMandatoSEPA
            };
            await _clienteRepo.CrearAsync(cliente);
            Mensaje = "Cliente creado correctamente.";
        }
        else
        {
            // The entity is reloaded and the form values are copied onto it. If another
            // workstation deleted it in the meantime, the list is refreshed instead.
            var cliente = await _clienteRepo.ObtenerAsync(ClienteIdEdicion);
            if (cliente is null)
            {
                Mensaje = "Este cliente ya no existe (eliminado desde otro puesto). Se recarga la lista.";
                await CargarClientesAsync();
                return;
            }
            cliente.Nombre = ClienteNombre;
            cliente.NifCif = ClienteNif;
            cliente.Direccion = ClienteDireccion;
            cliente.Telefono = ClienteTelefono;
            cliente.Email = ClienteEmail;
            cliente.AceptaComunicaciones = ClienteAceptaComunicaciones;
            // Opt-out bookkeeping: accepting again clears the date and reason. Refusing stamps
            // them only if no date exists yet, so the first opt-out date is kept. The create
            // branch sets only AceptaComunicaciones.
            if (ClienteAceptaComunicaciones)
            {
                cliente.FechaBajaComunicaciones = null;
                cliente.MotivoBajaComunicaciones = null;
            }
            else if (cliente.FechaBajaComunicaciones is null)
            {
                // Baja registrada en el taller: se guarda la fecha y quién la anotó.
                // Se pone una sola vez; no se toca si ya había.
                cliente.FechaBajaComunicaciones = DateTime.Now;
                cliente.MotivoBajaComunicaciones = $"Baja registrada en el taller por {UsuarioSesion}.";
            }
            cliente.FormaPago = ClienteFormaPago;
            cliente.PlazoPagoDias = ClientePlazoPagoDias;
            cliente.DescuentoPorcentaje = ClienteDescuentoPorcentaje;
            cliente.PorcentajeIRPF = ClientePorcentajeIRPF;
            cliente.IBAN = ClienteIBAN;
            cliente.MandatoSEPA = ClienteMandatoSEPA;
            cliente.FechaMandatoSEPA = ClienteFechaMandatoSEPA;
            try
            {
                // The version captured at selection is passed along, and a conflict surfaces as
                // DbUpdateConcurrencyException.
                await _clienteRepo.ActualizarAsync(cliente, _clienteVersionCargada);
                Mensaje = "Cliente actualizado correctamente.";
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                // The form keeps the user's edits until the reload. Selecting the fresh object
                // then overwrites them with the stored data and the new version.
                Mensaje = "Otro usuario modificó este cliente mientras lo editabas. Se han recargado sus datos; revisa y vuelve a guardar.";
                await CargarClientesAsync();
                ClienteSeleccionado = Clientes.FirstOrDefault(c => c.Id == ClienteIdEdicion);
                return; // vuelve a cargar el cliente al reseleccionar
            }
        }

        // After a successful create or update, the list is refreshed so the saved client appears
        // with its new values.
        await CargarClientesAsync();
        ClienteSeleccionado = null; // al cambiar esto se Limpia el formulario
    }

    [RelayCommand]
    private async Task EliminarClienteAsync()
    {
        if (!PuedeEliminar)
        {
            Mensaje = "No tienes permiso para eliminar clientes.";
            return;
        }
        // With no client loaded there is nothing to delete. The permission check comes first so
        // the user learns why nothing happened.
        if (ClienteIdEdicion == 0) return;

        var confirm = System.Windows.MessageBox.Show(
            "¿Eliminar este cliente? Esta acción no se puede deshacer.",
            "Confirmar eliminación",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            // The name is copied before the delete so the activity log entry can still name the
            // removed client.
            var nombre = ClienteNombre;
            await _clienteRepo.EliminarAsync(ClienteIdEdicion);
            // The activity is logged only after EliminarAsync returns without an exception.
            await _actividad.RegistrarAsync("Eliminó cliente", $"#{ClienteIdEdicion} {nombre}");
            Mensaje = "Cliente eliminado.";
        }
        catch (Exception ex) when (ex is Microsoft.EntityFrameworkCore.DbUpdateException or InvalidOperationException)
        {
            // Both DbUpdateException and InvalidOperationException get this related-records
            // message, and the list is not reloaded.
            Mensaje = "No se puede eliminar: el cliente tiene vehículos con órdenes de trabajo, facturas o registros asociados.";
            return;
        }

        await CargarClientesAsync();
        ClienteSeleccionado = null;
    }

    [RelayCommand]
    private async Task BorrarDatosRgpdAsync()
    {
        if (!PuedeEliminar)
        {
            Mensaje = "No tienes permiso para borrar datos de clientes.";
            return;
        }
        // Same guards as deletion: the permission first, then a loaded client.
        if (ClienteIdEdicion == 0) return;

        var confirm = System.Windows.MessageBox.Show(
            "Borrado de datos personales (RGPD).\n\n" +
            "Si el cliente tiene facturas, la ley obliga a conservarlas, así que se ANONIMIZA: " +
            "se le quitan nombre, NIF, teléfono, email, dirección e IBAN, pero se mantienen las facturas. " +
            "Si no tiene facturas ni vehículos, se elimina por completo.\n\n" +
            "Esta acción no se puede deshacer. ¿Continuar?",
            "Borrar datos (RGPD)",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // Los tokens de seguimiento del cliente se guardan ANTES de borrar (al anonimizar no quedan):
        var tokensSeguimiento = await _clienteRepo.ObtenerTokensSeguimientoAsync(ClienteIdEdicion);

        // Filled from the repository's tuple. anonimizado tells whether the record was kept
        // without personal data or removed, and facturas is the number of invoices kept.
        bool anonimizado;
        int facturas;
        try
        {
            (anonimizado, facturas) = await _clienteRepo.BorrarDatosRgpdAsync(ClienteIdEdicion);
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            Mensaje = "No se pudo completar el borrado RGPD: el cliente tiene registros que lo bloquean. " +
                      "Inténtalo de nuevo; si persiste, contacta con soporte.";
            return;
        }

        // The log entry depends on which path the repository took.
        await _actividad.RegistrarAsync(anonimizado ? "Anonimizó cliente (RGPD)" : "Eliminó cliente (RGPD)", $"#{ClienteIdEdicion}");

        // Anonimizado o eliminado, se refresca el espejo de clientes:
        _appSync?.RefrescarEspejoClientesAsync();

        // Los enlaces del seguimiento online también se borran del relé:
        // conservarlos contradiría el propio borrado RGPD.
        var sinBorrarEnElRele = 0;
        // Relay deletion needs stored tokens, a tracking service and a non-blank licence key. If
        // any of these is missing, no relay call is made and the counter stays 0.
        if (tokensSeguimiento.Count > 0 && _seguimiento is not null
            && !string.IsNullOrWhiteSpace(_licencia?.Info.Clave))
        {
            // Each token is deleted one at a time, and every call that returns false is counted.
            // For example, with 3 tokens and 1 failed call, the message warns about 1 link.
            foreach (var token in tokensSeguimiento)
                if (!await _seguimiento.BorrarAsync(_licencia.Info.Clave!, token))
                    sinBorrarEnElRele++;
        }

        // The base message depends on the repository result, and the relay warning is added after
        // it.
        Mensaje = anonimizado
            ? $"Datos personales borrados. Se conservaron {facturas} factura(s) por obligación legal."
            : "Cliente eliminado por completo (no tenía facturas).";
        if (sinBorrarEnElRele > 0)
            Mensaje += $" ATENCIÓN: {sinBorrarEnElRele} enlace(s) de seguimiento no se han podido " +
                       "borrar del servidor (sin conexión). Vuelve a intentarlo con internet.";

        // Reloading before clearing the selection makes sure the list no longer shows the erased
        // personal data.
        await CargarClientesAsync();
        ClienteSeleccionado = null;
    }

    [RelayCommand]
    private void NuevoVehiculo()
    {
        // Same pattern as NuevoCliente: clearing the selection empties the form only if the
        // selection changed, so it is also cleared directly.
        VehiculoSeleccionado = null;
        LimpiarFormularioVehiculo();
    }

    [RelayCommand]
    private async Task GuardarVehiculoAsync()
    {
        // A vehicle always belongs to the selected client, so there is nothing to attach it to
        // without one.
        if (ClienteSeleccionado is null)
        {
            Mensaje = "Selecciona primero un cliente.";
            return;
        }
        if (string.IsNullOrWhiteSpace(VehiculoMatricula))
        {
            Mensaje = "La matrícula es obligatoria.";
            return;
        }

        // The normalised plate is used for the duplicate check and for storage, so spelling
        // differences do not slip past the check.
        var matricula = Matriculas.Normalizar(VehiculoMatricula);
        // When editing, the vehicle's own Id is excluded, so keeping its current plate is not
        // reported as a duplicate. For a new vehicle the exclusion is null.
        if (await _vehiculoRepo.ExisteMatriculaAsync(matricula, VehiculoIdEdicion == 0 ? null : VehiculoIdEdicion))
        {
            Mensaje = $"Ya existe un vehículo con la matrícula {matricula}.";
            return;
        }

        // The concurrency catch must stay before the DbUpdateException catch, because
        // DbUpdateConcurrencyException derives from it and would otherwise get the duplicate-plate
        // message.
        try
        {
            if (VehiculoIdEdicion == 0)
            {
                var vehiculo = new Vehiculo
                {
                    ClienteId = ClienteSeleccionado.Id,
                    Matricula = matricula,
                    Marca = VehiculoMarca,
                    Modelo = VehiculoModelo,
                    Anio = VehiculoAnio,
                    Bastidor = VehiculoBastidor,
                    Km = VehiculoKm,
                    Seguro = VehiculoSeguro,
                    GarantiaHasta = VehiculoGarantiaHasta,
                    FechaITV = VehiculoFechaITV,
                    FechaProximaRevision = VehiculoFechaProximaRevision
                };
                await _vehiculoRepo.CrearAsync(vehiculo);
                Mensaje = "Vehículo creado correctamente.";
            }
            else
            {
                // As with clients, the stored entity is reloaded and the form is copied onto it. A
                // missing row means it was deleted elsewhere.
                var vehiculo = await _vehiculoRepo.ObtenerAsync(VehiculoIdEdicion);
                if (vehiculo is null)
                {
                    Mensaje = "Este vehículo ya no existe (eliminado desde otro puesto). Se recarga la lista.";
                    await CargarClientesAsync();
                    return;
                }
                vehiculo.Matricula = matricula;
                vehiculo.Marca = VehiculoMarca;
                vehiculo.Modelo = VehiculoModelo;
                vehiculo.Anio = VehiculoAnio;
                vehiculo.Bastidor = VehiculoBastidor;
                vehiculo.Km = VehiculoKm;
                vehiculo.Seguro = VehiculoSeguro;
                vehiculo.GarantiaHasta = VehiculoGarantiaHasta;
                vehiculo.FechaITV = VehiculoFechaITV;
                vehiculo.FechaProximaRevision = VehiculoFechaProximaRevision;
                // The version captured when the vehicle was selected is sent as the expected
                // version.
                await _vehiculoRepo.ActualizarAsync(vehiculo, _vehiculoVersionCargada);
                Mensaje = "Vehículo actualizado correctamente.";
            }
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
        {
            Mensaje = "Otro usuario modificó este vehículo mientras lo editabas. Se han recargado sus datos; revisa y vuelve a guardar.";
            // Reloads and selects the client again by Id, so Vehiculos is rebuilt from fresh data.
            await RecargarClienteSeleccionadoAsync();
            return; // vuelve a cargar el cliente al reseleccionar
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            // Carrera: otro puesto insertó la misma matrícula entre la comprobación y el guardado.
            Mensaje = $"No se pudo guardar: ya existe un vehículo con la matrícula {matricula}.";
            return;
        }

        // The vehicle list of the client is rebuilt so the new or changed vehicle shows up. The
        // vehicle selection is not set again.
        await RecargarClienteSeleccionadoAsync();
    }

    [RelayCommand]
    private async Task EliminarVehiculoAsync()
    {
        if (!PuedeEliminar)
        {
            Mensaje = "No tienes permiso para eliminar vehículos.";
            return;
        }
        // With no vehicle loaded there is nothing to delete. The permission check runs before
        // this.
        if (VehiculoIdEdicion == 0) return;

        var confirm = System.Windows.MessageBox.Show(
            "¿Eliminar este vehículo?",
            "Confirmar",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            // The plate is copied before deletion for the activity log entry.
            var matricula = VehiculoMatricula;
            await _vehiculoRepo.EliminarAsync(VehiculoIdEdicion);
            await _actividad.RegistrarAsync("Eliminó vehículo", $"#{VehiculoIdEdicion} {matricula}");
            Mensaje = "Vehículo eliminado.";
        }
        catch (Exception ex) when (ex is Microsoft.EntityFrameworkCore.DbUpdateException or InvalidOperationException)
        {
            // Like client deletion, both exception types are reported as blocked by related
            // records.
            Mensaje = "No se puede eliminar: el vehículo tiene órdenes de trabajo, presupuestos o facturas asociadas.";
            return;
        }

        await RecargarClienteSeleccionadoAsync();
    }

    [RelayCommand]
    private async Task VerHistorialVehiculoAsync()
    {
        // The window is filled before it is shown, so it opens with the vehicle's history already
        // loaded.
        if (VehiculoIdEdicion == 0) return;
        var ventana = App.CrearParaPantalla<Views.HistorialVehiculoWindow>();
        await ventana.CargarAsync(VehiculoIdEdicion);
        // The main window owns the modal dialog, and ShowDialog blocks until it is closed.
        ventana.Owner = System.Windows.Application.Current.MainWindow;
        ventana.ShowDialog();
    }

    /// <summary>Historial de facturas del cliente seleccionado.</summary>
    [RelayCommand]
    private async Task VerHistorialFacturasClienteAsync()
    {
        // Needs a selected Cliente object, not just an Id, because the window loads from the
        // object.
        if (ClienteSeleccionado is null) return;
        var ventana = App.CrearParaPantalla<Views.HistorialFacturasClienteWindow>();
        await ventana.CargarAsync(ClienteSeleccionado);
        ventana.Owner = System.Windows.Application.Current.MainWindow;
        ventana.ShowDialog();
    }

    [RelayCommand]
    private async Task TraspasarVehiculoAsync()
    {
        // Both the vehicle being edited and a destination client must be chosen.
        if (VehiculoIdEdicion == 0 || ClienteDestinoTraspaso is null)
        {
            Mensaje = "Selecciona un vehículo y un cliente destino.";
            return;
        }

        bool ok;
        try
        {
            // The loaded version lets the repository reject a transfer of a vehicle someone else
            // changed. A false result means the transfer was not done, without an exception.
            ok = await _vehiculoRepo.TraspasarAsync(VehiculoIdEdicion, ClienteDestinoTraspaso!.Id, _vehiculoVersionCargada);
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
        {
            Mensaje = "Otro puesto modificó este vehículo mientras tanto. Se recarga: revisa y repite el traspaso.";
            await CargarClientesAsync();
            return;
        }
        // Only a successful transfer is logged.
        if (ok) await _actividad.RegistrarAsync("Traspasó vehículo", $"#{VehiculoIdEdicion} → cliente #{ClienteDestinoTraspaso!.Id}");
        Mensaje = ok ? "Vehículo traspasado correctamente." : "No se pudo traspasar el vehículo.";
        // Reloading and clearing the selection removes the moved vehicle from the list shown for
        // the old owner.
        await CargarClientesAsync();
        ClienteSeleccionado = null;
    }

    // Flujo de recepción: crear un presupuesto para el cliente/vehículo actual.
    [RelayCommand]
    private void CrearPresupuestoParaVehiculo()
    {
        if (ClienteSeleccionado is null)
        {
            Mensaje = "Selecciona (o crea) primero un cliente.";
            return;
        }
        // The vehicle Id is optional. If no handler has been set, nothing happens.
        NavegarANuevoPresupuesto?.Invoke(ClienteSeleccionado.Id, VehiculoSeleccionado?.Id);
    }

    // Recarga la lista y deja seleccionado el cliente con ese id.
    public async Task SeleccionarClienteIdAsync(int id)
    {
        // Reloads first so a client created elsewhere can be found. If no client has this Id, the
        // selection becomes null and the form is cleared.
        await CargarClientesAsync();
        ClienteSeleccionado = Clientes.FirstOrDefault(c => c.Id == id);
    }

    public async Task SeleccionarVehiculoIdAsync(int vehiculoId)
    {
        // The vehicle is read directly to find its owner. An unknown Id leaves the screen
        // untouched.
        var v = await _vehiculoRepo.ObtenerAsync(vehiculoId);
        if (v is null) return;

        await CargarClientesAsync();
        // The client must be selected before the vehicle, because its change handler fills
        // Vehiculos, which is where the vehicle is then looked up.
        ClienteSeleccionado = Clientes.FirstOrDefault(c => c.Id == v.ClienteId);
        VehiculoSeleccionado = Vehiculos.FirstOrDefault(x => x.Id == vehiculoId);
    }

    private async Task RecargarClienteSeleccionadoAsync()
    {
        // The Id is read before reloading because the reload replaces the Cliente objects. The
        // form Id is the fallback when nothing is selected.
        var clienteId = ClienteSeleccionado?.Id ?? ClienteIdEdicion;
        await CargarClientesAsync();
        // Selecting the fresh object again refreshes the form, the vehicle list and the stored
        // version.
        ClienteSeleccionado = Clientes.FirstOrDefault(c => c.Id == clienteId);
    }

    private void LimpiarFormularioCliente()
    {
        ClienteIdEdicion = 0;
        ClienteNombre = string.Empty;
        ClienteNif = null;
        ClienteDireccion = null;
        ClienteTelefono = null;
        ClienteEmail = null;
        // The reset defaults: communications accepted, immediate payment (Contado) with 0 days,
        // and no discount or IRPF.
        ClienteAceptaComunicaciones = true;
        ClienteFormaPago = FormaPago.Contado;
        ClientePlazoPagoDias = 0;
        ClienteDescuentoPorcentaje = 0;
        ClientePorcentajeIRPF = 0;
        ClienteIBAN = null;
        ClienteMandatoSEPA = null;
        ClienteFechaMandatoSEPA = null;
    }

    [RelayCommand]
    private async Task ConsultarDgtAsync()
    {
        if (string.IsNullOrWhiteSpace(VehiculoMatricula))
        {
            Mensaje = "Introduce primero la matrícula.";
            return;
        }

        Mensaje = "Consultando datos del vehículo...";
        // The plate is sent as typed, without Matriculas.Normalizar. A null result covers both an
        // unknown plate and a service without a configured endpoint.
        var datos = await _dgtService.ConsultarAsync(VehiculoMatricula);

        if (datos is null)
        {
            Mensaje = "No se encontraron datos. Comprueba que la matrícula es correcta y que la URL de la API está configurada en Ajustes.";
            return;
        }

        // Only fields the service returned are overwritten, so values the user already typed
        // survive gaps in the response. Km, insurance and dates are never touched.
        if (datos.Marca is not null) VehiculoMarca = datos.Marca;
        if (datos.Modelo is not null) VehiculoModelo = datos.Modelo;
        if (datos.Anio.HasValue) VehiculoAnio = datos.Anio;
        if (datos.Bastidor is not null) VehiculoBastidor = datos.Bastidor;

        Mensaje = $"Datos obtenidos: {datos.Marca} {datos.Modelo} ({datos.Anio})";
    }

    private void LimpiarFormularioVehiculo()
    {
        // An Id of 0 makes the next save create a vehicle instead of updating one.
        VehiculoIdEdicion = 0;
        VehiculoMatricula = string.Empty;
        VehiculoMarca = string.Empty;
        VehiculoModelo = string.Empty;
        VehiculoAnio = null;
        VehiculoBastidor = null;
        VehiculoKm = 0;
        VehiculoSeguro = null;
        VehiculoGarantiaHasta = null;
        VehiculoFechaITV = null;
        VehiculoFechaProximaRevision = null;
    }

    private void AsignarMensaje(string fallo) => Mensaje = fallo;

    /// <summary>Clave del NIF sin espacios ni guiones y en mayúsculas, para que la
    /// comprobación de NIF repetido salte entre distintas grafías.</summary>
    internal static string ClaveNif(string s) =>
        s.Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");
}
