using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Microsoft.Extensions.Configuration;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using Taller.App.Services;

namespace Taller.App.ViewModels;

public partial class ConfiguracionTallerViewModel : ObservableObject
{
    // Lista de entornos admitidos: preproducción (pruebas) y producción (real).
    public List<string> EntornosVerifactu { get; } = new() { "Preproduccion", "Produccion" };
    private readonly ConfiguracionTallerService _service;
    private readonly SessionService _session;
    private readonly CitasPublicasHttpService _citasPublicas;
    private readonly LicenciaService _licencia;
    private readonly BackupService _backup;
    // Repositorio de facturas: para comprobar si ya hay facturas emitidas con registro Veri*Factu al cambiar el NIF (B33).
    private readonly Taller.Data.FacturaRepository? _facturaRepo;
    private readonly string _appUrlBase;
    [ObservableProperty] private string nombreTaller = string.Empty;
    [ObservableProperty] private string? nifCif;
    [ObservableProperty] private string? direccion;
    [ObservableProperty] private string? telefono;
    [ObservableProperty] private string? email;
    [ObservableProperty] private string? logoPath;
    [ObservableProperty] private string? smtpHost;
    /// <summary>
    /// The field defaults only apply until Cargar overwrites them with the stored values.
    /// </summary>
    [ObservableProperty] private int smtpPort = 587;
    [ObservableProperty] private string? smtpUsuario;
    [ObservableProperty] private string? smtpPassword;
    [ObservableProperty] private bool smtpUsarSsl = true;
    // Tarifa de mano de obra: precio por hora que se aplica a los trabajos.
    [ObservableProperty] private decimal tarifaManoObra = 45m;
    [ObservableProperty] private string? ibanTaller;
    [ObservableProperty] private string? bicTaller;
    [ObservableProperty] private string? creditorIdSEPA;
    [ObservableProperty] private string? dgtApiUrl;
    [ObservableProperty] private string? dgtApiKey;
    [ObservableProperty] private string? ipPublicaAprobacion;
    [ObservableProperty] private int puertoAprobacion = 8547;
    [ObservableProperty] private string verifactuModo = "Local";
    // "Preproduccion" (pruebas contra AEAT) o "Produccion" (real). Por defecto pruebas (B32).
    [ObservableProperty] private string verifactuEntorno = "Preproduccion";
    [ObservableProperty] private string? verifactuCertificadoPath;
    [ObservableProperty] private string? verifactuNifFabricante;
    [ObservableProperty] private bool notificarClienteAlFinalizar = true;
    [ObservableProperty] private string? twilioAccountSid;
    [ObservableProperty] private string? twilioAuthToken;
    [ObservableProperty] private string? twilioWhatsAppFrom;
    [ObservableProperty] private string prefijoTelefono = "+34";
    [ObservableProperty] private bool whatsAppNotificarAlFinalizar = true;
    [ObservableProperty] private bool whatsAppRecordatoriosRevision = true;
    [ObservableProperty] private bool emailRecordatoriosRevision = true;
    [ObservableProperty] private string? twilioContentSidFactura;
    [ObservableProperty] private string cuentaClientes = "430000";
    [ObservableProperty] private string cuentaVentas = "705000";
    [ObservableProperty] private string cuentaIvaRepercutido = "477000";
    [ObservableProperty] private string cuentaRetencionesIRPF = "473000";
    [ObservableProperty] private string? verifactuCertificadoPassword;
    [ObservableProperty] private bool appMovilActiva;
    [ObservableProperty] private bool requiereAprobacionOT;
    [ObservableProperty] private string? enlaceApp;
    [ObservableProperty] private ImageSource? qrApp;
    [ObservableProperty] private bool resumenJefeActivo;
    [ObservableProperty] private string resumenJefeFrecuencia = "Diario";
    /// <summary>
    /// Valid values are 0 to 23, and this is only enforced in GuardarAsync.
    /// </summary>
    [ObservableProperty] private int resumenJefeHora = 20;
    [ObservableProperty] private string resumenJefeCanal = "Email";
    [ObservableProperty] private string? resumenJefeEmail;
    [ObservableProperty] private string? resumenJefeTelefono;
    // Reserva de citas desde otra web.
    [ObservableProperty] private bool citasOnlineActivas;
    [ObservableProperty] private string citasHoraApertura = "09:00";
    [ObservableProperty] private string citasHoraCierre = "19:00";
    [ObservableProperty] private int citasDuracionMinutos = 60;
    [ObservableProperty] private int citasDiasAntelacion = 14;
    [ObservableProperty] private bool citasLunes = true;
    [ObservableProperty] private bool citasMartes = true;
    [ObservableProperty] private bool citasMiercoles = true;
    [ObservableProperty] private bool citasJueves = true;
    [ObservableProperty] private bool citasViernes = true;
    [ObservableProperty] private bool citasSabado;
    [ObservableProperty] private bool citasDomingo;
    [ObservableProperty] private string? citasUrlPublica;
    [ObservableProperty] private string? mensaje;
	/// <summary>
	/// "AEAT" is compared literally when saving and when setting RemiteAAeat, so the list values
	/// must match exactly.
	/// </summary>
	public List<string> ModosVerifactu { get; } = new() { "Local", "AEAT" };

    public ConfiguracionTallerViewModel(ConfiguracionTallerService service,
        SessionService session, CitasPublicasHttpService citasPublicas, LicenciaService licencia,
        BackupService backup, IConfiguration config,
        Taller.Data.FacturaRepository? facturaRepo = null)
    {
        _service = service;
        _session = session;
        _citasPublicas = citasPublicas;
        _licencia = licencia;
        _backup = backup;
        _facturaRepo = facturaRepo;
        _appUrlBase = (config["App:UrlBase"] ?? "https://api.servidor-app.example").TrimEnd('/');
        // Cargar runs last, after every field is assigned. Setting AppMovilActiva fires
        // ActualizarEnlaceApp, which reads _licencia.
        Cargar();
    }

    partial void OnAppMovilActivaChanged(bool value) => ActualizarEnlaceApp();

    private void ActualizarEnlaceApp()
    {
        string? clave = _licencia.Info.Clave;
        // The link and the QR are cleared together when the app is off or there is no license key,
        // so the view never shows one without the other.
        if (!AppMovilActiva || string.IsNullOrWhiteSpace(clave))
        {
            EnlaceApp = null;
            QrApp = null;
            return;
        }
        // The license key goes into the query string as it is.
        EnlaceApp = $"{_appUrlBase}/app.html?clave={clave}";
        QrApp = GenerarQr(EnlaceApp);
    }

    /// <summary>
    /// ECC level M is used, with 8 pixels per module. OnLoad decodes the whole image before the
    /// MemoryStream is disposed. Freeze makes the image usable from other threads. Any failure
    /// returns null, so no QR is shown.
    /// </summary>
    private static ImageSource? GenerarQr(string texto)
    {
        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(texto, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(data).GetGraphic(8);
            var img = new BitmapImage();
            using var ms = new MemoryStream(png);
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    [RelayCommand]
    private void CopiarEnlaceApp()
    {
        if (string.IsNullOrWhiteSpace(EnlaceApp)) return;
        try
        {
            // Any exception is treated as the clipboard being held by another program.
            Clipboard.SetText(EnlaceApp);
            Mensaje = "Enlace de la app copiado al portapapeles.";
        }
        catch
        {
            Mensaje = "No se pudo copiar (otro programa está usando el portapapeles). Inténtalo de nuevo.";
        }
    }

    [RelayCommand]
    private void AbrirEnlaceApp()
    {
        if (string.IsNullOrWhiteSpace(EnlaceApp)) return;
        // UseShellExecute must be true so the URL opens in the default browser instead of being
        // started as an executable.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(EnlaceApp) { UseShellExecute = true }); }
        catch (Exception ex) { Mensaje = $"No se pudo abrir el enlace ({ex.Message}). Cópialo y ábrelo en tu navegador."; }
    }

    /// <summary>Convierte los seis CheckBox en CSV "0,1,...,6" (0=domingo, coincidiendo con DayOfWeek).</summary>
    private string ComponerDiasLaborables()
    {
        // Days are added in ascending order from 0 to 6, so the CSV is always sorted. For example,
        // Monday to Friday gives "1,2,3,4,5", and no days gives an empty string.
        var dias = new List<int>();
        if (CitasDomingo) dias.Add(0);
        if (CitasLunes) dias.Add(1);
        if (CitasMartes) dias.Add(2);
        if (CitasMiercoles) dias.Add(3);
        if (CitasJueves) dias.Add(4);
        if (CitasViernes) dias.Add(5);
        if (CitasSabado) dias.Add(6);
        return string.Join(",", dias);
    }

    private void CargarDiasLaborables(string csv)
    {
        // Entries that cannot be parsed become -1 and match no day. Duplicates collapse into one,
        // and an empty string unchecks every day.
        var dias = new HashSet<int>(
            csv.Split(',', StringSplitOptions.RemoveEmptyEntries)
               .Select(s => int.TryParse(s, out int n) ? n : -1));
        CitasDomingo = dias.Contains(0);
        CitasLunes = dias.Contains(1);
        CitasMartes = dias.Contains(2);
        CitasMiercoles = dias.Contains(3);
        CitasJueves = dias.Contains(4);
        CitasViernes = dias.Contains(5);
        CitasSabado = dias.Contains(6);
    }

    private void Cargar()
    {
        var config = _service.Obtener();
        NombreTaller = config.NombreTaller;
        NifCif = config.NifCif;
        Direccion = config.Direccion;
        Telefono = config.Telefono;
        Email = config.Email;
        LogoPath = config.LogoPath;
        TarifaManoObra = config.TarifaManoObra;
        SmtpHost = config.SmtpHost;
        SmtpPort = config.SmtpPort;
        SmtpUsuario = config.SmtpUsuario;
        SmtpPassword = config.SmtpPassword;
        SmtpUsarSsl = config.SmtpUsarSsl;
        IbanTaller = config.IBANTaller;
        BicTaller = config.BICTaller;
        CreditorIdSEPA = config.CreditorIdSEPA;
        DgtApiUrl = config.DgtApiUrl;
        DgtApiKey = config.DgtApiKey;
        IpPublicaAprobacion = config.IpPublicaAprobacion;
        PuertoAprobacion = config.PuertoAprobacion;
        VerifactuModo = config.VerifactuModo;
        VerifactuEntorno = config.VerifactuEntorno;
        VerifactuCertificadoPath = config.VerifactuCertificadoPath;
        VerifactuCertificadoPassword = config.VerifactuCertificadoPassword;
        VerifactuNifFabricante = config.VerifactuNifFabricante;
        NotificarClienteAlFinalizar = config.NotificarClienteAlFinalizar;
        TwilioAccountSid = config.TwilioAccountSid;
        TwilioAuthToken = config.TwilioAuthToken;
        TwilioWhatsAppFrom = config.TwilioWhatsAppFrom;
        PrefijoTelefono = config.PrefijoTelefono;
        WhatsAppNotificarAlFinalizar = config.WhatsAppNotificarAlFinalizar;
        WhatsAppRecordatoriosRevision = config.WhatsAppRecordatoriosRevision;
        EmailRecordatoriosRevision = config.EmailRecordatoriosRevision;
        TwilioContentSidFactura = config.TwilioContentSidFactura;
        CuentaClientes = config.CuentaClientes;
        CuentaVentas = config.CuentaVentas;
        CuentaIvaRepercutido = config.CuentaIvaRepercutido;
        CuentaRetencionesIRPF = config.CuentaRetencionesIRPF;
        AppMovilActiva = config.AppMovilActiva;
        RequiereAprobacionOT = config.RequiereAprobacionOT;
        ResumenJefeActivo = config.ResumenJefeActivo;
        ResumenJefeFrecuencia = config.ResumenJefeFrecuencia;
        ResumenJefeHora = config.ResumenJefeHora;
        ResumenJefeCanal = config.ResumenJefeCanal;
        ResumenJefeEmail = config.ResumenJefeEmail;
        ResumenJefeTelefono = config.ResumenJefeTelefono;
        CitasOnlineActivas = config.CitasOnlineActivas;
        CitasHoraApertura = config.CitasHoraApertura;
        CitasHoraCierre = config.CitasHoraCierre;
        CitasDuracionMinutos = config.CitasDuracionMinutos;
        CitasDiasAntelacion = config.CitasDiasAntelacion;
        CargarDiasLaborables(config.CitasDiasLaborables);
    }

    /// <summary>
    /// Every check and confirmation comes before anything is stored, so any return up to
    /// _service.Guardar leaves the saved configuration untouched. Publishing to the network comes
    /// after the save, so a network failure never loses data.
    /// </summary>
    [RelayCommand]
    private async Task GuardarAsync()
    {
        // Solo el jefe puede modificar la configuración del taller: sin la protección del propio comando,
        // un empleado podía guardarla invocándolo directamente (campos habilitados + Enter o el botón).
        if (_session.UsuarioActual?.Rol != Taller.Domain.RolUsuario.Jefe)
        {
            Mensaje = "Solo el jefe puede modificar la configuración del taller.";
            return;
        }

        if (string.IsNullOrWhiteSpace(NombreTaller))
        {
            Mensaje = "El nombre del taller es obligatorio.";
            return;
        }

        // La tarifa de mano de obra es el precio por hora que se aplica en los trabajos: no puede ser cero ni negativa,
        // porque dejaría la mano de obra sin coste. De paso se redondea a euros-céntimos, igual que el resto de importes.
        if (TarifaManoObra <= 0m)
        {
            Mensaje = "La tarifa de mano de obra tiene que ser mayor que cero: es el precio por hora que se aplica a los trabajos.";
            return;
        }
        // The rounded value is written back to the property, even if a later check aborts the
        // save. For example, 45.456 ends up as 45.46.
        TarifaManoObra = Taller.Domain.Impuestos.Redondear(TarifaManoObra);

        if (ResumenJefeHora is < 0 or > 23)
        {
            Mensaje = "La hora del resumen del jefe tiene que estar entre 0 y 23.";
            return;
        }

        // Validar el horario de citas antes de persistir nada, si la función está activa.
        if (CitasOnlineActivas)
        {
            // The schedule is only checked while the feature is active. A disabled schedule can be
            // saved with out-of-range values.
            string? errorCitas = ValidarHorarioCitas();
            if (errorCitas != null)
            {
                Mensaje = errorCitas;
                return;
            }
        }

        // Si las citas online estaban activas antes y ahora se desactivan, hay que despublicar del widget.
        bool citasTeniaActivas = _service.Obtener().CitasOnlineActivas;

        // NIF/CIF validado con el algoritmo oficial: es el NIF del taller en TODAS las facturas y,
        // en Veri*Factu, en cada registro (el identificador del emisor) y en el QR. Un NIF mal escrito no se puede
        // corregir de verdad, porque las facturas ya emitidas firmaron el que tenían (B33).
        if (!string.IsNullOrWhiteSpace(NifCif) && !Taller.Domain.ValidadorNif.EsValido(NifCif))
        {
            Mensaje = $"El NIF/CIF «{NifCif}» no es válido. Revísalo: va en todas tus facturas y en el registro Veri*Factu.";
            return;
        }

        // El IBAN solo se valida si se ha escrito algo: hasta ahora se guardaba tal cual lo tecleara el usuario
        // y después se pintaba en la factura del cliente sin comprobar nada.
        if (!string.IsNullOrWhiteSpace(IbanTaller) && !Taller.Domain.ValidadorIban.EsValido(IbanTaller))
        {
            Mensaje = "El IBAN del taller no es válido: revisa que no falte ni sobre ninguna cifra.";
            return;
        }

        // Se guarda normalizado, no como venga: si el usuario escribe el IBAN en minúsculas o con espacios, la factura
        // (y cualquier pago SEPA que se genere a partir de él) llevará una cuenta válida, no el texto crudo.
        IbanTaller = Taller.Domain.ValidadorIban.Normalizar(IbanTaller);

        // The certificate is only checked in "AEAT" mode. In "Local" mode any path or password is
        // saved unchecked.
        if (VerifactuModo == "AEAT")
        {
            string? problemaCertificado = ValidarCertificado(VerifactuCertificadoPath, VerifactuCertificadoPassword);
            if (problemaCertificado != null)
            {
                Mensaje = problemaCertificado;
                return;
            }
        }

        // Cambiar el NIF con facturas emitidas rompe la trazabilidad: las facturas viejas llevan el NIF viejo en el
        // cuerpo firmado y en el QR, así que al reimprimirlas salen con uno y con otro (hallazgo B33). Se avisa y se
        // puede abortar; el NIF se sigue pudiendo cambiar (corregir una errata es legítimo), pero el aviso no se salta.
        var antesConfig = _service.Obtener();
        bool cambiaNif = !string.Equals(antesConfig.NifCif, NifCif, StringComparison.OrdinalIgnoreCase)
                         && !string.IsNullOrWhiteSpace(antesConfig.NifCif);
        // The invoice query only runs when the NIF actually changes. It does not run on every
        // save.
        if (cambiaNif && await HayFacturasEmitidasAsync())
        {
            var res = MessageBox.Show(
                $"Vas a cambiar el NIF/CIF del taller de «{antesConfig.NifCif}» a «{NifCif}», y ya hay " +
                "facturas emitidas con registro Veri*Factu.\n\n" +
                "Esas facturas se registraron con el NIF anterior: al reimprimirlas, la cabecera llevará el nuevo y el QR seguirá validando contra el viejo.\n\n" +
                "Solo debes hacerlo si el NIF estaba mal escrito. ¿Continuar?",
                "Cambiar el NIF con facturas emitidas", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (res != MessageBoxResult.Yes) return;
        }

        // Pasar a producción es irreversible de hecho: desde entonces cada factura registra de verdad en la AEAT y no se
        // puede deshacer (anular, sí). Se avisa solo al pasar de Preproducción a Producción, no en cada guardado (B32).
        if (VerifactuEntorno == "Produccion" && antesConfig.VerifactuEntorno != "Produccion")
        {
            var resEntorno = MessageBox.Show(
                "Vas a pasar Veri*Factu a PRODUCCIÓN.\n\n" +
                "A partir de ahora, cada factura que emitas se registrará de verdad en la Agencia Tributaria y no se podrá deshacer (solo anular).\n\n" +
                "Hazlo solo cuando la prueba en preproducción haya dado «aceptado». ¿Continuar?",
                "Activar el envío real a Hacienda", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (resEntorno != MessageBoxResult.Yes) return;
        }

        // The stored config is reread and modified in place, so any field this form does not
        // assign keeps its stored value.
        var config = _service.Obtener();
        config.NombreTaller = NombreTaller;
        config.NifCif = NifCif;
        config.Direccion = Direccion;
        config.Telefono = Telefono;
        config.Email = Email;
        config.LogoPath = LogoPath;
        config.TarifaManoObra = TarifaManoObra;
        config.SmtpHost = SmtpHost;
        config.SmtpPort = SmtpPort;
        config.SmtpUsuario = SmtpUsuario;
        config.SmtpPassword = SmtpPassword;
        config.SmtpUsarSsl = SmtpUsarSsl;
        config.IBANTaller = IbanTaller;
        config.BICTaller = BicTaller;
        config.CreditorIdSEPA = CreditorIdSEPA;
        config.DgtApiUrl = DgtApiUrl;
        config.DgtApiKey = DgtApiKey;
        config.IpPublicaAprobacion = IpPublicaAprobacion;
        config.PuertoAprobacion = PuertoAprobacion;
        config.VerifactuModo = VerifactuModo;
        config.VerifactuEntorno = VerifactuEntorno;
        config.VerifactuCertificadoPath = VerifactuCertificadoPath;
        config.VerifactuCertificadoPassword = VerifactuCertificadoPassword;
        // Only null is replaced by the fixed default. An empty string is stored as it is.
        config.VerifactuNifFabricante = VerifactuNifFabricante ?? "00000000T";
        config.NotificarClienteAlFinalizar = NotificarClienteAlFinalizar;
        config.TwilioAccountSid = TwilioAccountSid;
        config.TwilioAuthToken = TwilioAuthToken;
        config.TwilioWhatsAppFrom = TwilioWhatsAppFrom;
        config.PrefijoTelefono = PrefijoTelefono;
        config.WhatsAppNotificarAlFinalizar = WhatsAppNotificarAlFinalizar;
        config.WhatsAppRecordatoriosRevision = WhatsAppRecordatoriosRevision;
        config.EmailRecordatoriosRevision = EmailRecordatoriosRevision;
        config.TwilioContentSidFactura = TwilioContentSidFactura;
        // Horario de citas online. Los datos se guardan aunque luego falle la publicación
        // (se vuelve a intentar al guardar de nuevo o con el botón de publicar).
        config.CitasOnlineActivas = CitasOnlineActivas;
        config.CitasHoraApertura = CitasHoraApertura;
        config.CitasHoraCierre = CitasHoraCierre;
        config.CitasDuracionMinutos = CitasDuracionMinutos;
        config.CitasDiasAntelacion = CitasDiasAntelacion;
        config.CitasDiasLaborables = ComponerDiasLaborables();
        config.CuentaClientes = CuentaClientes;
        config.CuentaVentas = CuentaVentas;
        config.CuentaIvaRepercutido = CuentaIvaRepercutido;
        config.CuentaRetencionesIRPF = CuentaRetencionesIRPF;
        config.AppMovilActiva = AppMovilActiva;
        config.RequiereAprobacionOT = RequiereAprobacionOT;
        config.ResumenJefeActivo = ResumenJefeActivo;
        config.ResumenJefeFrecuencia = ResumenJefeFrecuencia;
        config.ResumenJefeHora = ResumenJefeHora;
        config.ResumenJefeCanal = ResumenJefeCanal;
        config.ResumenJefeEmail = ResumenJefeEmail;
        config.ResumenJefeTelefono = ResumenJefeTelefono;
        _service.Guardar(config);
        Mensaje = "Configuración guardada correctamente.";
        // Aplicar en caliente el entorno y el modo Veri*Factu recién guardados.
        var guardada = _service.Obtener();
        Taller.Domain.Verifactu.UsarCotejoPruebas = guardada.VerifactuEntorno != "Produccion";
        Taller.Domain.Verifactu.RemiteAAeat = guardada.VerifactuModo == "AEAT" && !string.IsNullOrWhiteSpace(guardada.VerifactuCertificadoPath);
        // Publicar (o retirar) el horario de citas online.
        if (!string.IsNullOrWhiteSpace(_licencia.Info.Clave))
        {
            if (CitasOnlineActivas)
            {
                string? url = await _citasPublicas.PublicarDisponibilidadAsync(
                    _licencia.Info.Clave, NombreTaller, CitasHoraApertura, CitasHoraCierre,
                    CitasDuracionMinutos, ComponerDiasLaborables(), CitasDiasAntelacion);
                if (url == null)
                    Mensaje = "Configuración guardada, pero no se pudo actualizar el horario del widget de citas (sin conexión). Vuelve a guardar cuando haya red.";
            }
            else if (citasTeniaActivas)
            {
                bool ok = await _citasPublicas.DespublicarDisponibilidadAsync(_licencia.Info.Clave);
                Mensaje = ok
                    ? "Configuración guardada. La reserva de citas online queda despublicada."
                    : "Configuración guardada, pero no se pudo despublicar el widget de citas (sin conexión): los clientes aún podrían pedir cita. Vuelve a guardar cuando haya red.";
            }
        }
        // Al activar la app móvil, el secreto de sincronización (que firma los webhooks,
        // B5) vive en la licencia, no en la configuración: hay que obtenerlo del servidor enseguida,
        // sin esperar a la próxima revalidación periódica, o los avisos al móvil no llegarían.
        if (AppMovilActiva && string.IsNullOrEmpty(_licencia.Info.SyncSecret)
            && !string.IsNullOrWhiteSpace(_licencia.Info.Clave))
        {
            Mensaje = "Configuración guardada. Obteniendo el secreto de sincronización de la app…";
            bool ok = await _licencia.RevalidarOnlineAsync();
            Mensaje = ok
                ? "Configuración guardada. La app móvil ya puede sincronizar."
                : "Configuración guardada, pero no se pudo validar la licencia online: la app móvil no sincronizará hasta que haya conexión con el servidor de licencias.";
        }
    }

    private string? ValidarHorarioCitas()
    {
        // Both times must be exactly two-digit "hh:mm" after trimming. "09:00" passes, but "9:00",
        // "24:00" and null fail.
        if (!TimeSpan.TryParseExact(CitasHoraApertura?.Trim(), "hh\\:mm", null, out var apertura)
            || !TimeSpan.TryParseExact(CitasHoraCierre?.Trim(), "hh\\:mm", null, out var cierre))
            return "Formato de hora no válido en las citas online (usa HH:mm, por ejemplo 09:00).";

        // Equal times are rejected, and a schedule cannot cross midnight. For example, 22:00 to
        // 02:00 fails.
        if (cierre <= apertura)
            return "La hora de cierre de las citas online debe ser posterior a la de apertura.";

        // Both limits are inclusive: 5 and 480 minutes are accepted.
        if (CitasDuracionMinutos is < 5 or > 480)
            return "La duración de la cita online debe estar entre 5 y 480 minutos.";

        // Both limits are inclusive: 1 and 90 days are accepted.
        if (CitasDiasAntelacion is < 1 or > 90)
            return "Los días de antelación de las citas online deben estar entre 1 y 90.";

        return null;
    }

    /// <summary>
    /// True si ya hay alguna factura con registro de facturación Veri*Factu. Se usa para avisar antes de cambiar el NIF,
    /// porque esas facturas se registraron (y se firman) con el NIF anterior: cambiar el NIF las deja inconsistentes (B33).
    /// </summary>
    private async Task<bool> HayFacturasEmitidasAsync()
    {
        // When no repository was injected, the method reports no invoices, so no warning is shown.
        if (_facturaRepo == null) return false;
        try
        {
            return await _facturaRepo.HayFacturasConRegistroAsync();
        }
        catch
        {
            return false; // Si no se puede consultar, no se bloquea el guardado: el aviso es una protección extra, no un requisito.
        }
    }

    [RelayCommand]
    private void SeleccionarCertificado()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Selecciona el certificado digital del taller",
            Filter = "Certificado (*.pfx;*.p12)|*.pfx;*.p12|Todos los archivos|*.*"
        };
        // When the dialog is cancelled, the current path is left unchanged.
        if (dialog.ShowDialog() != true) return;

        VerifactuCertificadoPath = dialog.FileName;
        Mensaje = "Certificado seleccionado. Escribe su contraseña y guarda la configuración.";
    }

    [RelayCommand]
    private void QuitarCertificado()
    {
        // The password is cleared together with the path, so an old certificate's password is
        // never used with a new file.
        VerifactuCertificadoPath = null;
        VerifactuCertificadoPassword = null;
    }

    /// <summary>
    /// Comprueba que el p12 abre con esa contraseña y que no está caducado ni le falta la clave privada.
    /// Una vez firmado el registro de alta, un certificado caducado significa que todos los registros siguientes se rechazan.
    /// </summary>
    /// <returns>El problema a mostrar al usuario, o null si está bien.</returns>
    private static string? ValidarCertificado(string? ruta, string? password)
    {
        if (string.IsNullOrWhiteSpace(ruta))
            return "En modo AEAT hace falta un certificado digital (.pfx).";

        if (!File.Exists(ruta))
            return "No se encuentra el certificado: " + ruta;

        try
        {
            // A null password is tried as an empty string. EphemeralKeySet loads the private key
            // without persisting it to a key store, and the certificate is disposed on return.
            using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                ruta, password ?? "", System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);

            // NotAfter is returned in local time, so it is compared against DateTime.Now and not
            // UtcNow.
            if (cert.NotAfter < DateTime.Now)
                return $"El certificado caducó el {cert.NotAfter:dd/MM/yyyy}: renuévalo antes de remitir a la AEAT.";

            if (!cert.HasPrivateKey)
                return "Ese certificado no lleva clave privada: no sirve para firmar. Exporta el .pfx con la clave.";

            return null;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return "No se pudo abrir el certificado: ¿la contraseña es correcta?";
        }
    }

    /// <summary>Publica el horario de citas online y copia el enlace público al portapapeles.</summary>
    [RelayCommand]
    private async Task PublicarCitasOnlineAsync()
    {
        if (string.IsNullOrWhiteSpace(_licencia.Info.Clave))
        {
            Mensaje = "Activa la licencia antes de publicar la reserva de citas online.";
            return;
        }

        string? errorCitas = ValidarHorarioCitas();
        if (errorCitas != null)
        {
            Mensaje = errorCitas;
            return;
        }

        string? url = await _citasPublicas.PublicarDisponibilidadAsync(
            _licencia.Info.Clave, NombreTaller, CitasHoraApertura, CitasHoraCierre,
            CitasDuracionMinutos, ComponerDiasLaborables(), CitasDiasAntelacion);
        if (url == null)
        {
            Mensaje = "No se pudo publicar el horario (sin conexión con el servidor). Inténtalo de nuevo.";
            return;
        }

        // The URL is shown before the clipboard attempt, so it stays visible even if the copy
        // fails.
        CitasUrlPublica = url;
        try
        {
            Clipboard.SetText(url);
        }
        catch
        {
            // Portapapeles ocupado: el enlace sigue visible en pantalla.
        }
        Mensaje = "Enlace publicado y copiado al portapapeles. Compártelo con tus clientes o ponlo en tu web.";
    }

    [RelayCommand]
    private void SeleccionarLogo()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp",
            Title = "Seleccionar logotipo del taller"
        };
        if (dialog.ShowDialog() == true)
        {
            LogoPath = dialog.FileName;
        }
    }

    [RelayCommand]
    private void EliminarLogo()
    {
        LogoPath = null;
    }

    /// <summary>Solo el jefe —o un perfil con la utilidad Herramientas del sistema— puede sacar o restaurar una copia.</summary>
    private bool PuedeTocarLaBase =>
        _session.Puede(Taller.Domain.Permiso.HerramientasSistema)
        || _session.UsuarioActual?.Rol == Taller.Domain.RolUsuario.Jefe;

    [RelayCommand]
    private void HacerBackup()
    {
        if (!PuedeTocarLaBase)
        {
            Mensaje = "Solo el jefe (o quien tenga Herramientas del sistema) puede sacar una copia de la base.";
            return;
        }

        // En SQL Server la copia la hace el servidor; copiar un .db que no existe
        // generaría un falso positivo de copia "correcta".
        if (_backup.EsModoSqlServer)
        {
            Mensaje = "Este equipo trabaja contra SQL Server: la copia la hace el servidor. Usa la pantalla de Copias de seguridad o contacta con soporte.";
            return;
        }

        // Si no hay base de datos todavía, no se genera un "backup" vacío.
        if (!File.Exists(Taller.Data.TallerDbContext.DefaultDbPath()))
        {
            Mensaje = "No se encuentra la base de datos.";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Guardar copia de seguridad",
            Filter = "Copia de seguridad de OrdenMotor|*.zip",
            FileName = $"OrdenMotor_{DateTime.Now:yyyyMMdd_HHmm}.zip"
        };

        if (dialog.ShowDialog() == true)
        {
            var (correcto, detalle) = _backup.GuardarCopiaEn(dialog.FileName);
            Mensaje = correcto
                ? detalle + " ⚠ La copia contiene datos personales sin cifrar: si la llevas en un USB o la envías, guárdala en un sitio seguro."
                : detalle;
        }
    }

    /// <summary>
    /// Restaura una copia. Como la propia herramienta tiene abierta la base de datos, la restauración no puede hacerse
    /// en caliente: se deja preparada y la aplicación se cierra; al volver a arrancar, antes de abrir la base, reemplaza la copia.
    /// Antes queda guardado automáticamente un rescate de la base actual.
    /// </summary>
    [RelayCommand]
    private void RestaurarBackup()
    {
        if (!PuedeTocarLaBase)
        {
            Mensaje = "Solo el jefe (o quien tenga Herramientas del sistema) puede restaurar una copia.";
            return;
        }

        if (_backup.EsModoSqlServer)
        {
            Mensaje = "Este equipo trabaja contra SQL Server: la restauración se hace desde el propio motor. Contacta con soporte.";
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Seleccionar copia de seguridad a restaurar",
            Filter = "Copias de OrdenMotor (*.zip;*.db)|*.zip;*.db|Todos los archivos|*.*"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            // The file is validated before the confirmation, so an unusable file never leads to a
            // shutdown.
            Taller.Data.RestauracionAlArranque.ValidarCandidata(dialog.FileName);
        }
        catch (Exception ex)
        {
            Mensaje = "Ese archivo no es una copia de seguridad utilizable: " + ex.Message;
            return;
        }

        var res = MessageBox.Show(
            "Se reemplazará la base de datos actual con la copia seleccionada.\n" +
            "Antes se guardará automáticamente un rescate de la base actual.\n" +
            "La aplicación se cerrará para aplicar el cambio. ¿Continuar?",
            "Restaurar copia de seguridad", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (res != MessageBoxResult.Yes) return;

        // The restore is only marked as pending and is applied at the next start. The shutdown
        // must follow it so the database is released.
        Taller.Data.RestauracionAlArranque.DejarPendiente(dialog.FileName, Taller.Data.TallerDbContext.DefaultDbPath());
        System.Windows.Application.Current.Shutdown();
    }
}
