/*
 * Hosts the main shell: a side menu of sections, a central content area, a global search box and
 * banners for time clocking, updates and licence. The constructor restores the saved menu width,
 * builds the menu from the session's permissions, starts the licence, update, clocking and
 * inactivity checks, and then opens the first section. Every section change goes through
 * MostrarVista, which can refuse to leave a view that has unsaved work. Navigation callbacks are
 * wired into the view models so that they can open other sections through this window. The
 * Activated event and two dispatcher timers keep the permissions, the menu and the clocking banner
 * up to date.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Taller.App.ViewModels;
using Taller.App.Views;
using Taller.Data;

namespace Taller.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Replaced on every keystroke in the search box; cancelling the previous source aborts that
    /// search's pending 300 ms delay, so only the latest text reaches the search service.
    /// </summary>
    private CancellationTokenSource? _busquedaCts;
    /// <summary>
    /// Fallback download link, used by the banner button only when _infoActualizacion is null.
    /// </summary>
    private string? _urlDescargaActualizacion;
    /// <summary>
    /// Ticks every 30 seconds to refresh the clocking banner; stopped when the window closes.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _fichajeTimer;
    /// <summary>
    /// Ticks every minute to check for session expiry; stopped when the window closes or when
    /// expiry is detected.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _sesionTimer;
    // Datos completos de la actualización disponible (para el instalador en un clic); null si solo se conoce la URL.
    private Taller.App.Services.InfoActualizacion? _infoActualizacion;

    // Comprueba el permiso de acceso a una sección. Si no tiene permiso, avisa y no
    // abre nada (la sección ya está oculta en el menú, pero esto lo refuerza ante algún atajo).
    private bool PuedePermiso(Taller.Domain.Permiso permiso)
    {
        // Each section opener calls this before creating its view, so a blocked attempt never
        // builds the view model.
        if (App.Services.GetRequiredService<Taller.App.Services.SessionService>().Puede(permiso))
            return true;
        MessageBox.Show("No tienes permiso para acceder a esta sección.",
            "Acceso denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    public MainWindow()
    {
        // The order matters: the menu width and the role-based menu must be applied before the
        // first section is shown, and the first section depends on the Dashboard permission
        // checked at the end.
        InitializeComponent();
        CargarAnchoMenu();
        AplicarRol();
        AplicarBannerLicencia();
        ComprobarActualizacion();
        IniciarSeguimientoFichaje();
        IniciarVigilanciaDeSesion();

        // Un mecánico entra directo a Órdenes de Trabajo (su puesto de faena); el resto, al Panel.
        if (App.Services.GetRequiredService<Taller.App.Services.SessionService>().Puede(Taller.Domain.Permiso.Dashboard))
            MostrarDashboard();
        else
            MostrarOrdenesTrabajo();
    }

    /// <summary>
    /// Wires three things to the shared SessionService: input activity resets the idle counter,
    /// window activation reloads permissions, and a one-minute timer logs the user out once
    /// SesionCaducada reports true.
    /// </summary>
    private void IniciarVigilanciaDeSesion()
    {
        // A single instance, resolved once and captured by all the lambdas below.
        var sesion = App.Services.GetRequiredService<Taller.App.Services.SessionService>();

        // Cualquier clic o tecla renueva la sesión (tope de inactividad en minutos, configurable).
        PreviewMouseDown += (_, _) => sesion.RegistrarActividad();
        // Preview events are tunnelling events, so they fire even when a child control handles the
        // click or key.
        PreviewKeyDown += (_, _) => sesion.RegistrarActividad();

        // Al volver al programa, se recargan los permisos del usuario (por si un administrador
        // ha cambiado su rol o sus permisos individuales desde el último uso).
        Activated += (_, _) => _ = RefrescarPermisosAsync();

        // With a one-minute interval, expiry is noticed up to a minute after the idle limit is
        // reached.
        _sesionTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _sesionTimer.Tick += (_, _) =>
        {
            if (!sesion.SesionCaducada) return;
            // Stopped before the modal message, so no further tick can show a second dialog while
            // this one is open.
            _sesionTimer.Stop();
            MessageBox.Show("La sesión se ha cerrado por inactividad. Vuelve a entrar con tu usuario.",
                "Sesión caducada", MessageBoxButton.OK, MessageBoxImage.Information);
            App.ReiniciarConLogin(this);
        };
        _sesionTimer.Start();
        Closed += (_, _) => _sesionTimer?.Stop();
    }

    // Recarga el usuario y los permisos desde la base de datos y vuelve a pintar el menú lateral.
    private async Task RefrescarPermisosAsync()
    {
        try
        {
            var sesion = App.Services.GetRequiredService<Taller.App.Services.SessionService>();
            // The repository comes from a fresh scope that is disposed at the end of the method,
            // while the SessionService itself stays the one resolved from the root.
            using var scope = App.Services.CreateScope();
            await sesion.RefrescarPermisosAsync(scope.ServiceProvider.GetRequiredService<Taller.Data.UsuarioRepository>());
            // If the refresh leaves no current user, the shell restarts at the login screen
            // instead of repainting the menu.
            if (sesion.UsuarioActual == null) { App.ReiniciarConLogin(this); return; }
            // Repaints the menu visibility with the reloaded permissions; a section that is
            // already open stays open.
            AplicarRol();
        }
        catch { /* sin conexión de red: se queda como está y se vuelve a intentar más tarde */ }
    }

    // Refresco de la banda de fichaje: al entrar/activar el programa y cada 30 s mientras
    // está abierto, consulta la BD y, si el usuario tiene un fichaje de jornada abierto en un
    // coche, lo muestra en la ventana.
    private void IniciarSeguimientoFichaje()
    {
        // Activation, the 30-second tick and the initial call each start a refresh without
        // awaiting it, so two refreshes can overlap; each one sets the banner on its own.
        Activated += (_, _) => _ = RefrescarBannerFichajeAsync();
        _fichajeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _fichajeTimer.Tick += (_, _) => _ = RefrescarBannerFichajeAsync();
        _fichajeTimer.Start();
        Closed += (_, _) => _fichajeTimer?.Stop();
        _ = RefrescarBannerFichajeAsync();
    }

    /// <summary>
    /// Hides the banner when the current user has no linked operator or no open clocking. Otherwise
    /// it shows the work order, the plate when the vehicle was loaded, and the time elapsed since
    /// the clocking started.
    /// </summary>
    private async Task RefrescarBannerFichajeAsync()
    {
        int? operarioId = App.Services.GetRequiredService<Taller.App.Services.SessionService>().UsuarioActual?.OperarioId;
        if (operarioId is not int opid) { BannerFichaje.Visibility = Visibility.Collapsed; return; }
        try
        {
            using var scope = App.Services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<Taller.Data.ControlTiemposRepository>();
            var fichaje = await repo.ObtenerFichajeAbiertoDeOperarioAsync(opid);
            if (fichaje == null) { BannerFichaje.Visibility = Visibility.Collapsed; return; }

            // The start is the clocking date plus its start time; a null HoraInicio counts from
            // midnight of that date.
            var inicio = fichaje.Fecha.Date + (fichaje.HoraInicio ?? TimeSpan.Zero);
            var transcurrido = DateTime.Now - inicio;
            // A start time later than the present is shown as 0 min rather than as a negative
            // duration.
            if (transcurrido < TimeSpan.Zero) transcurrido = TimeSpan.Zero;
            // Example: a start at 08:15, read at 10:40 on the same day, gives 2.42 total hours, so
            // the text is "2 h 25 min". A 45-minute span shows only "45 min". Whole hours are
            // truncated, not rounded.
            string tiempo = transcurrido.TotalHours >= 1
                ? $"{(int)transcurrido.TotalHours} h {transcurrido.Minutes} min"
                : $"{transcurrido.Minutes} min";
            var matricula = fichaje.OrdenTrabajo?.Vehiculo?.Matricula;
            var donde = matricula != null
                ? $"OT #{fichaje.OrdenTrabajoId} · {matricula}"
                : $"OT #{fichaje.OrdenTrabajoId}";
            TxtBannerFichaje.Text = $"⏱ Fichado en {donde} — llevas {tiempo}";
            BannerFichaje.Visibility = Visibility.Visible;
        }
        catch
        {
            // Error puntual al consultar la BD: no mostramos el banner (mejor que aparezca solo si hay certeza).
            BannerFichaje.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Looks up the operator's open clocking again rather than trusting what the banner shows,
    /// clocks out of that work order, then refreshes the banner so that it hides.
    /// </summary>
    private async void TerminarFichaje_Click(object sender, RoutedEventArgs e)
    {
        int? operarioId = App.Services.GetRequiredService<Taller.App.Services.SessionService>().UsuarioActual?.OperarioId;
        if (operarioId is not int opid) return;

        using var scope = App.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<Taller.Data.ControlTiemposRepository>();
        var fichaje = await repo.ObtenerFichajeAbiertoDeOperarioAsync(opid);
        if (fichaje != null)
            await repo.FicharSalidaAsync(fichaje.OrdenTrabajoId, opid);
        await RefrescarBannerFichajeAsync();
    }

    // El ancho del menú lateral se recuerda entre sesiones (arrastrar la línea de separación
    // entre el menú y el panel de trabajo y, al salir, el ancho queda guardado).
    // Es una preferencia de cada equipo/usuario, no de la base de datos del taller.
    private static string RutaAnchoMenu => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OrdenMotor", "ui-menu.txt");

    /// <summary>
    /// The saved text is parsed with the invariant culture, matching the way
    /// MenuSplitter_DragCompleted writes it. A value outside the column's MinWidth to MaxWidth
    /// range is ignored, so the layout default stays.
    /// </summary>
    private void CargarAnchoMenu()
    {
        try
        {
            if (System.IO.File.Exists(RutaAnchoMenu) &&
                double.TryParse(System.IO.File.ReadAllText(RutaAnchoMenu).Trim(),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var ancho) &&
                ancho >= ColMenu.MinWidth && ancho <= ColMenu.MaxWidth)
            {
                ColMenu.Width = new GridLength(ancho);
            }
        }
        catch { /* preferencia perdida o ilegible: se queda el ancho por defecto */ }
    }

    /// <summary>
    /// Saves ActualWidth, the width actually rendered after the drag, creating the folder first
    /// because WriteAllText does not create missing directories.
    /// </summary>
    private void MenuSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RutaAnchoMenu)!);
            System.IO.File.WriteAllText(RutaAnchoMenu,
                ColMenu.ActualWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { /* no se puede guardar la preferencia: da igual, el ancho vale solo para esta sesión */ }
    }

    private void ComprobarActualizacion()
    {
        // La comprobación (red + BD) en segundo plano; el banner se pinta en el hilo de la interfaz.
        // Una actualización marcada como obligatoria muestra además un aviso de que el programa
        // se cerrará al aplicarla.
        var actualizaciones = App.Services.GetRequiredService<Taller.App.Services.ActualizacionService>();
        // The check runs on a thread-pool thread; nothing is shown when ComprobarAsync returns
        // null.
        Task.Run(async () =>
        {
            var info = await actualizaciones.ComprobarAsync();
            if (info is null) return;
            // Fields and controls are only touched inside Dispatcher.Invoke, on the UI thread.
            Dispatcher.Invoke(() =>
            {
                // Storing the full info makes the banner button use the one-click installer
                // instead of only opening the link.
                _infoActualizacion = info;
                _urlDescargaActualizacion = info.UrlDescarga;
                BannerActualizacion.Visibility = Visibility.Visible;
                TxtBannerActualizacion.Text = info.Obligatoria
                    ? $"⚠ Actualización obligatoria disponible: versión {info.Version}. {info.Notas}"
                    : $"ℹ Hay una nueva versión disponible ({info.Version}). {info.Notas}";
                if (info.Obligatoria)
                {
                    var r = MessageBox.Show(
                        $"Hay una actualización OBLIGATORIA de OrdenMotor (versión {info.Version}).\n\n" +
                        (string.IsNullOrWhiteSpace(info.Notas) ? "" : info.Notas + "\n\n") +
                        "¿Descargarla e instalarla ahora? El programa se cerrará y se volverá a abrir actualizado.",
                        "Actualización obligatoria", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    // Declining a mandatory update only closes the dialog; the banner stays
                    // visible with the warning text.
                    if (r == MessageBoxResult.Yes) _ = DescargarEInstalarAsync(info);
                }
            });
        });
    }

    /// <summary>
    /// With full update info it downloads and installs; with only a URL it opens that URL through
    /// the shell, but only after EnlaceDescarga.EsSeguro accepts it.
    /// </summary>
    private void DescargarActualizacion_Click(object sender, RoutedEventArgs e)
    {
        if (_infoActualizacion is not null)
        {
            _ = DescargarEInstalarAsync(_infoActualizacion);
            return;
        }
        if (!Taller.App.Services.EnlaceDescarga.EsSeguro(_urlDescargaActualizacion))
        {
            MessageBox.Show("El enlace de descarga de la actualización no es válido. Descárgala desde la web oficial o contacta con soporte.",
                "Actualización", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = _urlDescargaActualizacion,
            UseShellExecute = true
        });
    }

    // Instalador en un clic: descarga el instalador en
    // segundo plano y ofrece cerrar el programa y ejecutarlo en modo silencioso.
    private async Task DescargarEInstalarAsync(Taller.App.Services.InfoActualizacion info)
    {
        TxtBannerActualizacion.Text = $"⬇ Descargando la versión {info.Version}…";

        var actualizaciones = App.Services.GetRequiredService<Taller.App.Services.ActualizacionService>();
        // On failure the second tuple value is an error message, shown in the banner and the
        // dialog. On success it is passed as the FileName of the installer process.
        var (ok, resultado) = await Task.Run(() => actualizaciones.DescargarInstaladorAsync(info));
        if (!ok)
        {
            TxtBannerActualizacion.Text = "⚠ " + resultado;
            if (MessageBox.Show(
                    resultado + "\n\n¿Abrir la página de descarga en el navegador?",
                    "Actualización", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes
                && Taller.App.Services.EnlaceDescarga.EsSeguro(info.UrlDescarga))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    { FileName = info.UrlDescarga, UseShellExecute = true });
            }
            return;
        }

        if (MessageBox.Show(
                $"Descargada la versión {info.Version}. El programa se cerrará para instalarla " +
                "(tarda menos de un minuto) y podrás volver a abrirlo actualizado.\n\n¿Instalar ahora?",
                "Instalar actualización", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // Declining leaves the banner pointing at the button; pressing it calls this method
            // again with the same info.
            TxtBannerActualizacion.Text = $"ℹ Actualización {info.Version} descargada y lista: pulsa Descargar cuando quieras instalarla.";
            return;
        }

        // The installer starts with /SILENT through the shell, and then the application shuts
        // down.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = resultado,
            Arguments = "/SILENT",
            UseShellExecute = true
        });
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Public entry point for other windows to repaint the licence banner after the licence state
    /// changes.
    /// </summary>
    public void RefrescarBannerLicencia() => AplicarBannerLicencia();

    private void AplicarBannerLicencia()
    {
        var licencias = App.Services.GetRequiredService<Taller.App.Services.LicenciaService>();
        if (!licencias.MostrarBanner)
        {
            BannerLicencia.Visibility = Visibility.Collapsed;
            return;
        }
        BannerLicencia.Visibility = Visibility.Visible;
        TxtBannerLicencia.Text = licencias.MensajeBanner;
        // The grace state gets a salmon background; every other state that shows the banner uses a
        // fixed light colour.
        BannerLicencia.Background = licencias.Info.Estado == Taller.App.Services.EstadoLicencia.EnGracia
            ? System.Windows.Media.Brushes.LightSalmon
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 243, 205));
    }

    private void AbrirActivacion_Click(object sender, RoutedEventArgs e)
    {
        var win = new Taller.App.Views.ActivacionWindow(App.CrearParaPantalla<Taller.App.ViewModels.ActivacionViewModel>()) { Owner = this };
        win.ShowDialog();
        // Reapplied after the modal closes, so an activation done in the dialog shows up in the
        // banner at once.
        AplicarBannerLicencia();
    }

    private void CambiarMiPassword_Click(object sender, RoutedEventArgs e)
    {
        var usuario = App.Services.GetRequiredService<Taller.App.Services.SessionService>().UsuarioActual;
        if (usuario is null) return;
        // The dialog is built with contraActualObligatoria set to false and the repository
        // resolved from the root provider.
        var vm = new CambiarPasswordViewModel(App.Services.GetRequiredService<UsuarioRepository>(), usuario.Id, contraActualObligatoria: false, nombreUsuario: usuario.NombreUsuario);
        if (new CambiarPasswordWindow(vm) { Owner = this }.ShowDialog() == true)
            MessageBox.Show("Contraseña cambiada.", "OrdenMotor", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// On success it updates the in-memory user's PinRecuperacionHash, so later reads of the user
    /// in this session see that a PIN is set.
    /// </summary>
    private void CambiarPin_Click(object sender, RoutedEventArgs e)
    {
        var usuario = App.Services.GetRequiredService<Taller.App.Services.SessionService>().UsuarioActual;
        if (usuario is null) return;
        var win = new PinRecuperacionWindow(new PinRecuperacionViewModel(
            App.Services.GetRequiredService<UsuarioRepository>(), usuario.Id, usuario.NombreUsuario)) { Owner = this };
        if (win.ShowDialog() == true)
        {
            usuario.PinRecuperacionHash = "puesto"; // refleja el cambio sin recargar
            MessageBox.Show("PIN de recuperación guardado. Apúntalo fuera del ordenador.", "PIN de recuperación", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Soporte_Click(object sender, RoutedEventArgs e)
    {
        // Opens UrlSoporteConClave; if the shell cannot start it, the message shows UrlSoporte for
        // the user to enter by hand.
        var licencias = App.Services.GetRequiredService<Taller.App.Services.LicenciaService>();
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = licencias.UrlSoporteConClave, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                $"No se ha podido abrir el navegador.\n\nEntra a mano en:\n{licencias.UrlSoporte}\n\n({ex.Message})",
                "Ayuda y soporte", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void RenovarLicencia_Click(object sender, RoutedEventArgs e)
    {
        var licencias = App.Services.GetRequiredService<Taller.App.Services.LicenciaService>();
        // Opens the purchase URL through the shell, with no error handling around the call.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = licencias.UrlCompra,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Shows the user's name and role, then sets each menu button's visibility from one permission.
    /// Section headers appear when at least one of their permissions is granted. With no current
    /// user it returns before touching the menu.
    /// </summary>
    private void AplicarRol()
    {
        // Control de acceso por permisos individuales. El Administrador los tiene todos.
        static Visibility V(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
        var session = App.Services.GetRequiredService<Taller.App.Services.SessionService>();
        bool P(Taller.Domain.Permiso permiso) => session.Puede(permiso);
        var usuario = session.UsuarioActual;
        if (usuario is null) return;
        TxtUsuarioNombre.Text = usuario.NombreCompleto;
        // Role names outside the three known roles fall back to the enum's own name.
        TxtUsuarioRol.Text = usuario.Rol switch
        {
            Taller.Domain.RolUsuario.Jefe => "Jefe / Administrador",
            Taller.Domain.RolUsuario.Mecanico => "Mecánico",
            Taller.Domain.RolUsuario.Recepcionista => "Recepcionista",
            _ => usuario.Rol.ToString()
        };
        BtnDashboard.Visibility = V(P(Taller.Domain.Permiso.Dashboard));
        BtnEntradaRapida.Visibility = V(P(Taller.Domain.Permiso.EntradaRapida));
        BtnClientes.Visibility = V(P(Taller.Domain.Permiso.Clientes));
        BtnPresupuestosFacturas.Visibility = V(P(Taller.Domain.Permiso.Facturacion));
        BtnTpv.Visibility = V(P(Taller.Domain.Permiso.Tpv));
        BtnStock.Visibility = V(P(Taller.Domain.Permiso.Stock));
        BtnCompras.Visibility = V(P(Taller.Domain.Permiso.Compras));
        BtnAgenda.Visibility = V(P(Taller.Domain.Permiso.Agenda));
        BtnSustitucion.Visibility = V(P(Taller.Domain.Permiso.VehiculosSustitucion));
        BtnControlTiempos.Visibility = V(P(Taller.Domain.Permiso.ControlTiempos));
        BtnCaja.Visibility = V(P(Taller.Domain.Permiso.Caja));
        BtnInformes.Visibility = V(P(Taller.Domain.Permiso.Informes));
        // Las herramientas de sistema solo aparecen con el permiso de administración.
        BtnMigracion.Visibility = V(P(Taller.Domain.Permiso.HerramientasSistema));
        BtnCopias.Visibility = V(P(Taller.Domain.Permiso.HerramientasSistema));
        BtnPuestos.Visibility = V(P(Taller.Domain.Permiso.HerramientasSistema));
        BtnDiagnostico.Visibility = V(P(Taller.Domain.Permiso.HerramientasSistema));
        BtnConfiguracion.Visibility = V(P(Taller.Domain.Permiso.Configuracion));
        BtnPersonal.Visibility = V(P(Taller.Domain.Permiso.Operarios));
        // El PIN de recuperación solo tiene sentido para jefe/admin o usuarios con permiso de
        // administración (Permisos.EsCuentaConMando); oculto para mecánicos y recepcionistas.
        BtnPinRecuperacion.Visibility = V(Taller.Domain.Permisos.EsCuentaConMando(usuario));
        // Main and workshop headers are always visible, whatever the permissions.
        LblSeccionPrincipal.Visibility = V(true);
        LblSeccionTaller.Visibility = V(true);
        // Example: a user with Informes but not Caja still sees the management header.
        LblSeccionGestion.Visibility = V(P(Taller.Domain.Permiso.Caja) || P(Taller.Domain.Permiso.Informes));
        bool seccionSistema = P(Taller.Domain.Permiso.HerramientasSistema) || P(Taller.Domain.Permiso.Configuracion) || P(Taller.Domain.Permiso.Operarios);
        LblSeccionSistema.Visibility = V(seccionSistema);
        ExpanderMasSistema.Visibility = V(P(Taller.Domain.Permiso.HerramientasSistema));
    }

    private void CerrarSesion_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the session happens only after confirmation, and before the login restart.
        if (MessageBox.Show("¿Cerrar sesión?", "Cerrar sesión", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        App.Services.GetRequiredService<Taller.App.Services.SessionService>().CerrarSesion();
        App.ReiniciarConLogin(this);
    }

    /// <summary>
    /// Debounced search: fewer than two characters closes the popup. Otherwise it waits 300 ms; a
    /// newer keystroke in that time cancels the wait. The search itself does not receive the token,
    /// so the check after it drops stale results.
    /// </summary>
    private async void TxtBusqueda_TextChanged(object sender, TextChangedEventArgs e)
    {
        _busquedaCts?.Cancel();
        _busquedaCts = new CancellationTokenSource();
        var token = _busquedaCts.Token;

        var texto = TxtBusqueda.Text;
        if (texto.Length < 2)
        {
            PopupResultados.IsOpen = false;
            return;
        }

        try
        {
            // Example: typing "ab" and then "abc" within 300 ms cancels the first delay; the
            // OperationCanceledException is caught silently and only "abc" is searched.
            await Task.Delay(300, token);
            using var scope = App.Services.CreateScope();
            var busqueda = scope.ServiceProvider.GetRequiredService<Taller.App.Services.BusquedaGlobalService>();
            var resultados = await busqueda.BuscarAsync(texto);

            if (token.IsCancellationRequested) return;

            ListaResultados.ItemsSource = resultados;
            // The popup opens only when there is at least one result.
            PopupResultados.IsOpen = resultados.Count > 0;
        }
        catch (OperationCanceledException) { }
        catch
        {
            PopupResultados.IsOpen = false;
        }
    }

    private void TxtBusqueda_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            PopupResultados.IsOpen = false;
            // Clearing the text also fires TextChanged, which cancels any pending search and, with
            // length 0, closes the popup again.
            TxtBusqueda.Clear();
        }
        // The Down arrow moves focus into the result list so that the keyboard can pick an entry.
        if (e.Key == Key.Down && ListaResultados.Items.Count > 0)
        {
            ListaResultados.Focus();
        }
    }

    private void LimpiarBusqueda_Click(object sender, RoutedEventArgs e)
    {
        TxtBusqueda.Clear();
        PopupResultados.IsOpen = false;
    }

    /// <summary>
    /// Handled is set so that Ctrl+F does not go on to the focused control.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+F enfoca el campo de búsqueda y selecciona lo que hubiera escrito.
        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            TxtBusqueda.Focus();
            TxtBusqueda.SelectAll();
            e.Handled = true;
        }
    }

    private void ListaResultados_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection below raises this event again with no item, which ends at this
        // type check.
        if (ListaResultados.SelectedItem is not Taller.App.Services.ResultadoBusqueda resultado) return;
        if (resultado.EsAvisoDeCorte)
        {
            // Aviso informativo de cobertura: no navega a ningún sitio.
            ListaResultados.SelectedItem = null;
            return;
        }
        // The popup is closed and the text cleared before navigating, so the search does not stay
        // open over the new section.
        PopupResultados.IsOpen = false;
        TxtBusqueda.Clear();

        NavegarASeccionConId(resultado.Seccion, resultado.Tipo, resultado.Id);
    }

    /// <summary>
    /// The section and type strings from the search result pick the target; an unknown section does
    /// nothing. This is async void, so errors from the awaited opens are not caught here.
    /// </summary>
    private async void NavegarASeccionConId(string seccion, string tipo, int id)
    {
        switch (seccion)
        {
            case "Clientes":
                if (tipo == "Vehículo")
                    await MostrarVehiculoConId(id);
                else
                    await MostrarClienteConId(id);
                break;
            case "OT":
                await MostrarOTConId(id);
                break;
            case "PresupuestosFacturas":
                if (tipo == "Factura")
                    await MostrarFacturaConId(id);
                else
                    await MostrarPresupuestoConId(id);
                break;
        }
    }

    private async Task MostrarClienteConId(int id)
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Clientes)) return;
        var vm = CrearClientesVm();
        // If the user stays on a view with unsaved work, the view model is discarded and the
        // record is not selected.
        if (!MostrarVista(new ClientesView { DataContext = vm })) return;
        await vm.SeleccionarClienteIdAsync(id);
    }

    private async Task MostrarVehiculoConId(int id)
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Clientes)) return;
        var vm = CrearClientesVm();
        if (!MostrarVista(new ClientesView { DataContext = vm })) return;
        await vm.SeleccionarVehiculoIdAsync(id);
    }

    /// <summary>
    /// Every OT view is created with AsignarCallbacksOT, so that its invoice links can open the
    /// invoicing section.
    /// </summary>
    private async Task MostrarOTConId(int id)
    {
        // Navegación a una OT: no exige el permiso de facturación.
        var vm = App.CrearParaPantalla<OrdenesTrabajoViewModel>();
        AsignarCallbacksOT(vm);
        if (!MostrarVista(new OrdenesTrabajoView { DataContext = vm })) return;
        await vm.SeleccionarOTIdAsync(id);
    }

    private async Task MostrarFacturaConId(int id)
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Facturacion)) return;
        var vista = CrearPresupuestosFacturas();
        if (!MostrarVista(vista)) return;
        await vista.SeleccionarFacturaAsync(id);
    }

    private async Task MostrarPresupuestoConId(int id)
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Facturacion)) return;
        var vista = CrearPresupuestosFacturas();
        if (!MostrarVista(vista)) return;
        await vista.SeleccionarPresupuestoAsync(id);
    }

    private PresupuestosFacturasView CrearPresupuestosFacturas()
    {
        // The view is resolved from the root container, and its OT navigation is wired back to
        // MostrarOTConId before each use.
        var vista = App.Services.GetRequiredService<PresupuestosFacturasView>();
        vista.ConfigurarNavegacionOT(id => MostrarOTConId(id));
        return vista;
    }

    private ClientesViewModel CrearClientesVm()
    {
        var vm = App.CrearParaPantalla<ClientesViewModel>();
        // Lets the clients screen open a new quote for a client, with or without a vehicle,
        // through the same permission and unsaved-work checks.
        vm.NavegarANuevoPresupuesto = (clienteId, vehiculoId) => MostrarNuevoPresupuestoPara(clienteId, vehiculoId);
        return vm;
    }

    private async Task MostrarNuevoPresupuestoPara(int clienteId, int? vehiculoId)
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Facturacion)) return;
        var vista = CrearPresupuestosFacturas();
        if (!MostrarVista(vista)) return;
        await vista.IniciarNuevoPresupuestoAsync(clienteId, vehiculoId);
    }

    /// <summary>
    /// Buttons that have no string Tag are ignored.
    /// </summary>
    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        // Identifica la sección leyendo el Tag del botón, en vez de comparar objetos de botones:
        // así los botones dentro del "Más" no chocan con los del menú principal.
        if (sender is Button { Tag: string clave })
            NavegarPorClave(clave);
    }

    // Abre una sección por su clave, como el menú lateral.
    private void NavegarPorClave(string clave)
    {
        switch (clave)
        {
            case "Dashboard": MostrarDashboard(); break;
            case "EntradaRapida": AbrirEntradaRapida(); break;
            case "Clientes": MostrarClientes(); break;
            case "OT": MostrarOrdenesTrabajo(); break;
            case "PresupuestosFacturas": MostrarPresupuestosFacturas(); break;
            case "Stock": MostrarStock(); break;
            case "ControlTiempos": MostrarControlTiempos(); break;
            case "Informes": MostrarInformes(); break;
            case "Compras": MostrarCompras(); break;
            case "Agenda": MostrarAgenda(); break;
            case "Sustitucion": MostrarSustitucion(); break;
            case "Caja": MostrarCaja(); break;
            case "Configuracion": AbrirConfiguracion(); break;
            case "Personal": MostrarPersonal(); break;
            case "Tpv": MostrarTpv(); break;
            case "Migracion": AbrirMigracion(); break;
            case "Copias": AbrirCopias(); break;
            case "Puestos": AbrirPuestos(); break;
            case "Diagnostico": AbrirDiagnostico(); break;
        }
    }

    /// <summary>
    /// The view model is initialised before the leave check, so that work is done even if the user
    /// then chooses to stay on the current view.
    /// </summary>
    private async void MostrarPersonal()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Operarios)) return;
        var vm = App.CrearParaPantalla<PersonalViewModel>();
        await vm.InicializarAsync();
        MostrarVista(new PersonalView { DataContext = vm });
    }

    private void AbrirEntradaRapida()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.EntradaRapida)) return;
        var win = App.CrearParaPantalla<EntradaRapidaWindow>();
        win.Owner = this;
        // The new OT opens only when the dialog returns true and reports a created id; that OT's
        // open task is not awaited.
        if (win.ShowDialog() == true && win.OrdenTrabajoCreadaId is { } otId)
            MostrarOTConId(otId);  // abrir al momento la OT recién creada
    }

    private void AbrirDiagnostico()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.HerramientasSistema)) return;
        var win = App.CrearParaPantalla<DiagnosticoSistemaWindow>();
        win.Owner = this;
        win.ShowDialog();
    }

    private void AbrirPuestos()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.HerramientasSistema)) return;
        var win = App.CrearParaPantalla<ConfiguracionPuestosWindow>();
        win.Owner = this;
        win.ShowDialog();
    }

    private void AbrirMigracion()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.HerramientasSistema)) return;
        var win = App.CrearParaPantalla<MigracionWindow>();
        win.Owner = this;
        win.ShowDialog();
        // Tras restaurar una copia, la BD ha cambiado: refrescar el panel si está abierto.
        if (MainContent.Content is DashboardView) MostrarDashboard();
    }

    private void AbrirCopias()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.HerramientasSistema)) return;
        var win = App.CrearParaPantalla<CopiasSeguridadWindow>();
        win.Owner = this;
        win.ShowDialog();
    }

    private void MostrarTpv()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Tpv)) return;
        var vm = App.CrearParaPantalla<TpvViewModel>();
        MostrarVista(new TpvView { DataContext = vm });
    }

    // Cambia la sección del panel de trabajo. Antes de irse de una sección que tenga
    // trabajo a medias, pregunta si descartarlo.
    // Devuelve false si el usuario se queda donde está.
    private bool MostrarVista(object vista)
    {
        // Asks only when the current content's DataContext implements IAvisaAntesDeSalir and
        // reports unsaved work. No is the default button, so pressing Enter keeps the current
        // view.
        if (MainContent.Content is FrameworkElement actual
            && actual.DataContext is IAvisaAntesDeSalir aviso
            && aviso.HayTrabajoSinGuardar
            && MessageBox.Show(this, aviso.AvisoAlSalir, "Hay trabajo sin guardar",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return false;
        }
        MainContent.Content = vista;
        return true;
    }

    private void MostrarDashboard()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Dashboard)) return;
        var vm = App.CrearParaPantalla<DashboardViewModel>();
        // These callbacks let the dashboard's tiles open filtered work orders, invoices or any
        // menu key, through this window's checks.
        vm.NavegarAOT = filtro => MostrarOrdenesTrabajoCon(filtro);
        vm.NavegarAFacturas = () => MostrarPresupuestosFacturas();
        vm.NavegarAClave = clave => NavegarPorClave(clave);
        MostrarVista(new DashboardView { DataContext = vm });
    }
    private void AsignarCallbacksOT(OrdenesTrabajoViewModel vm)
    {
        vm.NavegarAFacturaId = id => MostrarFacturaConId(id);
    }

    private void MostrarOrdenesTrabajoCon(string? filtroEstado)
    {
        var vm = App.CrearParaPantalla<OrdenesTrabajoViewModel>();
        AsignarCallbacksOT(vm);
        // A filter that does not parse as EstadoOT leaves the list unfiltered. Parsing and then
        // calling ToString turns a numeric string into the state's name when that value is
        // defined.
        if (filtroEstado is not null && Enum.TryParse<Taller.Domain.EstadoOT>(filtroEstado, out var estado))
            vm.FiltroEstadoSeleccionado = estado.ToString();
        MostrarVista(new OrdenesTrabajoView { DataContext = vm });
    }

    private void MostrarClientes()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Clientes)) return;
        var vm = CrearClientesVm();
        MostrarVista(new ClientesView { DataContext = vm });
    }

    private void MostrarOrdenesTrabajo()
    {
        var vm = App.CrearParaPantalla<OrdenesTrabajoViewModel>();
        AsignarCallbacksOT(vm);
        MostrarVista(new OrdenesTrabajoView { DataContext = vm });
    }

    private void MostrarPresupuestosFacturas()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Facturacion)) return;
        MostrarVista(CrearPresupuestosFacturas());
    }

    private void MostrarStock()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Stock)) return;
        // These sections are resolved straight from the container; the ones above are built with a
        // view model from CrearParaPantalla.
        MostrarVista(App.Services.GetRequiredService<StockView>());
    }

    private void MostrarControlTiempos()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.ControlTiempos)) return;
        MostrarVista(App.Services.GetRequiredService<ControlTiemposView>());
    }

    private void MostrarInformes()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Informes)) return;
        MostrarVista(App.Services.GetRequiredService<InformesView>());
    }

    private void MostrarCompras()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Compras)) return;
        MostrarVista(App.Services.GetRequiredService<ComprasView>());
    }

    private void MostrarAgenda()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Agenda)) return;
        var vm = App.CrearParaPantalla<AgendaViewModel>();
        MostrarVista(new AgendaView { DataContext = vm });
    }

    private void MostrarSustitucion()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.VehiculosSustitucion)) return;
        var vm = App.CrearParaPantalla<VehiculosSustitutoViewModel>();
        MostrarVista(new VehiculosSustitutoView { DataContext = vm });
    }

    private void MostrarCaja()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Caja)) return;
        var vm = App.CrearParaPantalla<ControlCajaViewModel>();
        MostrarVista(new ControlCajaView { DataContext = vm });
    }

    private void AbrirConfiguracion()
    {
        if (!PuedePermiso(Taller.Domain.Permiso.Configuracion)) return;
        // Una ventana modal no puede vivir en un scope ya liberado.
        var win = App.CrearParaPantalla<ConfiguracionTallerWindow>();
        win.Owner = this;
        win.ShowDialog();
    }
}
