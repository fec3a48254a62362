using System.IO;
using System.Text.Json.Serialization;

namespace Taller.App.Services;

/// <summary>
/// Configuración del taller (datos de los documentos, correo, SEPA, DGT, aprobaciones, Veri*Factu,
/// avisos, cuentas contables, app móvil, resumen del jefe, citas online y copias). La guarda
/// <see cref="ConfiguracionTallerService"/>; los valores por defecto son los de la pantalla de configuración.
/// </summary>
public class ConfiguracionTaller
{
    // Taller
    public string NombreTaller { get; set; } = string.Empty;
    /// <summary>
    /// Properties are saved to JSON under these exact names. Renaming one makes existing files lose
    /// that value, which then reverts to its default.
    /// </summary>
    public string? NifCif { get; set; }
    public string? Direccion { get; set; }
    public string? Telefono { get; set; }
    public string? Email { get; set; }
    public string? LogoPath { get; set; }
    /// <summary>Precio por hora de la mano de obra.</summary>
    public decimal TarifaManoObra { get; set; } = 45m;

    /// <summary>El logo del taller si está puesto y existe el fichero; si no, ninguno.</summary>
    [JsonIgnore]
    public string? LogoPathODefecto =>
        !string.IsNullOrWhiteSpace(LogoPath) && File.Exists(LogoPath) ? LogoPath : null;

    // Correo (SMTP)
    public string? SmtpHost { get; set; }
    /// <summary>
    /// The default pairs port 587 with SSL enabled.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public string? SmtpUsuario { get; set; }
    public string? SmtpPassword { get; set; }
    public bool SmtpUsarSsl { get; set; } = true;

    // SEPA
    public string? IBANTaller { get; set; }
    public string? BICTaller { get; set; }
    public string? CreditorIdSEPA { get; set; }

    // Consulta de matrículas (DGT)
    public string? DgtApiUrl { get; set; }
    public string? DgtApiKey { get; set; }

    // Aprobación de presupuestos por enlace
    public string? IpPublicaAprobacion { get; set; }
    /// <summary>
    /// This is the default port of the link approval service when none is configured.
    /// </summary>
    public int PuertoAprobacion { get; set; } = 8547;
    public bool RequiereAprobacionOT { get; set; }

    // Veri*Factu
    /// <summary>"Local" o "AEAT".</summary>
    public string VerifactuModo { get; set; } = "Local";
    /// <summary>"Preproduccion" o "Produccion".</summary>
    public string VerifactuEntorno { get; set; } = "Preproduccion";
    public string? VerifactuCertificadoPath { get; set; }
    public string? VerifactuCertificadoPassword { get; set; }
    public string? VerifactuNifFabricante { get; set; } = "00000000T";

    // Avisos al cliente
    public bool NotificarClienteAlFinalizar { get; set; } = true;
    public bool WhatsAppNotificarAlFinalizar { get; set; } = true;
    public bool WhatsAppRecordatoriosRevision { get; set; } = true;
    public bool EmailRecordatoriosRevision { get; set; } = true;
    public string? TwilioAccountSid { get; set; }
    public string? TwilioAuthToken { get; set; }
    public string? TwilioWhatsAppFrom { get; set; }
    public string? TwilioContentSidFactura { get; set; }
    public string PrefijoTelefono { get; set; } = "+34";

    // Cuentas contables
    public string CuentaClientes { get; set; } = "430000";
    public string CuentaVentas { get; set; } = "705000";
    public string CuentaIvaRepercutido { get; set; } = "477000";
    public string CuentaRetencionesIRPF { get; set; } = "473000";

    // App móvil
    public bool AppMovilActiva { get; set; }

    // Resumen del jefe
    public bool ResumenJefeActivo { get; set; }
    public string ResumenJefeFrecuencia { get; set; } = "Diario";
    /// <summary>Hora del envío (0-23).</summary>
    public int ResumenJefeHora { get; set; } = 20;
    public string ResumenJefeCanal { get; set; } = "Email";
    public string? ResumenJefeEmail { get; set; }
    public string? ResumenJefeTelefono { get; set; }

    // Citas online
    public bool CitasOnlineActivas { get; set; }
    /// <summary>
    /// Opening and closing times are kept as "HH:mm" text, not as TimeSpan.
    /// </summary>
    public string CitasHoraApertura { get; set; } = "09:00";
    public string CitasHoraCierre { get; set; } = "19:00";
    /// <summary>
    /// The length of each appointment slot, in minutes. With 09:00–19:00 and 60, that is ten slots
    /// a day.
    /// </summary>
    public int CitasDuracionMinutos { get; set; } = 60;
    /// <summary>
    /// How many days ahead an appointment can be booked.
    /// </summary>
    public int CitasDiasAntelacion { get; set; } = 14;
    /// <summary>CSV de días (0=domingo, como DayOfWeek). Por defecto de lunes a viernes.</summary>
    public string CitasDiasLaborables { get; set; } = "1,2,3,4,5";

    // Copias de seguridad
    /// <summary>Segunda carpeta (otro disco, NAS…) donde se replica cada copia.</summary>
    public string? CarpetaCopiasSecundaria { get; set; }
}
