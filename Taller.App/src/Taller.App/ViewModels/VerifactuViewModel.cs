/*
 * Shows the fiscal submission status of the workshop's invoices and runs the commands that send
 * them, check the setup or export their XML. Settings are read again from
 * ConfiguracionTallerService on every property get, so the texts follow the current configuration.
 * CargarAsync builds one FilaVerifactu per invoice, joined with its latest submission attempt. The
 * sending commands call VerifactuService and then reload the list so the rows show the new state.
 * Progress and results go to Mensaje, and Cargando is set at the start of each command and cleared
 * at its end.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// VeriFactu — cumplimiento fiscal (RD 1007/2023).
/// Muestra el estado SIF de las facturas y permite reintentar las que no
/// se hayan podido enviar ya a la AEAT.
/// </summary>
public partial class VerifactuViewModel : ObservableObject
{
    private readonly TallerDbContext _db;
    private readonly VerifactuService _verifactu;
    private readonly ConfiguracionTallerService _cfg;
    private readonly LicenciaService _licencia;

    /// <summary>"Local" o "AEAT" según la configuración del taller.</summary>
    public string Modo => _cfg.Obtener().VerifactuModo;

    /// <summary>¿De verdad se está enviando a la AEAT?</summary>
    public bool ModoAEAT => Modo == "AEAT";

    /// <summary>Qué modo y por qué (clave para no llevarse una sorpresa).</summary>
    public string EstadoConfig
    {
        get
        {
            // The checks run in a fixed order: any mode other than "AEAT" returns the local text
            // first, and a missing NIF is named before a missing certificate. For example, AEAT
            // mode with no NIF and no certificate file gives only the NIF message.
            var c = _cfg.Obtener();
            var tieneNif = !string.IsNullOrWhiteSpace(c.NifCif);
            var tieneCert = !string.IsNullOrWhiteSpace(c.VerifactuCertificadoPath)
                            && System.IO.File.Exists(c.VerifactuCertificadoPath);
            if (Modo != "AEAT")
                return "Modo LOCAL (recomendado para empezar): cada factura se firma con su huella encadenada " +
                       "y se guarda, pero NO se envía a la AEAT. Cuando tengas el certificado y lo hayas probado, " +
                       "cambia a modo AEAT en Configuración.";
            if (!tieneNif || !tieneCert)
                return "Modo AEAT seleccionado, pero falta " + (!tieneNif ? "el NIF del taller" : "el certificado digital") +
                       ". Complétalo en Configuración.";
            return "Modo AEAT: las facturas se firman y se envían automáticamente a la AEAT. " +
                   "Usa “Probar preproducción” antes de confiar en el envío real.";
        }
    }

    /// <summary>El productor (AlneNix) debe declarar responsablemente que
    /// el software cumple el art. 29.2.j) LGT y el Reglamento (RD 1007/2023
    /// y Orden HAC/1177/2024). Ese NIF se configura antes de facturar.</summary>
    public bool FaltaNifFabricante => string.IsNullOrWhiteSpace(_cfg.Obtener().VerifactuNifFabricante)
                                      || _cfg.Obtener().VerifactuNifFabricante == "00000000T";

    /// <summary>Versión del software embebida en la declaración.</summary>
    private static string VersionSoftware =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0";

    /// <summary>Declaración responsable que el productor pondrá en cada factura.</summary>
    public string DeclaracionResponsable
    {
        get
        {
            // When FaltaNifFabricante is true (the value is empty or equals the fixed value it
            // checks), the declaration shows a placeholder instead of the stored value.
            var nif = _cfg.Obtener().VerifactuNifFabricante;
            var nifMostrar = FaltaNifFabricante ? "«pendiente de configurar»" : nif;
            return "DECLARACIÓN RESPONSABLE DEL PRODUCTOR\n" +
                   "(art. 13 del RD 1007/2023 y Orden HAC/1177/2024)\n\n" +
                   "AlneNix, con NIF " + nifMostrar + ", como productor del sistema informático de " +
                   "facturación «AlneNix Gestión» (versión " + VersionSoftware + "), declara bajo su " +
                   "responsabilidad que dicho sistema cumple lo dispuesto en el artículo 29.2.j) de la Ley " +
                   "58/2003 General Tributaria, en el Reglamento aprobado por el Real Decreto 1007/2023 y en " +
                   "la Orden HAC/1177/2024 que lo desarrolla, garantizando la integridad, conservación, " +
                   "trazabilidad e inalterabilidad de los registros de facturación.";
        }
    }

    /// <summary>¿Está todo listo para probar/operar contra la AEAT?</summary>
    public bool PuedeProbar
    {
        get
        {
            // Only the certificate is checked here: its path must be set and the file must exist.
            // Mode and NIF are not checked, unlike in EstadoConfig.
            var c = _cfg.Obtener();
            return !string.IsNullOrWhiteSpace(c.VerifactuCertificadoPath)
                   && System.IO.File.Exists(c.VerifactuCertificadoPath);
        }
    }

    public ObservableCollection<FilaVerifactu> Filas { get; } = new();
    public ObservableCollection<ChequeoVerifactu> Chequeos { get; } = new();

    /// <summary>
    /// The toolkit generates public ResumenDiagnostico, FilaSeleccionada, Mensaje and Cargando
    /// properties with change notification from these fields.
    /// </summary>
    [ObservableProperty] private string resumenDiagnostico = "";
    [ObservableProperty] private FilaVerifactu? filaSeleccionada;
    [ObservableProperty] private string mensaje = "";
    [ObservableProperty] private bool cargando;

    public VerifactuViewModel(TallerDbContext db, VerifactuService verifactu,
        ConfiguracionTallerService cfg, LicenciaService licencia)
    {
        _db = db;
        _verifactu = verifactu;
        _cfg = cfg;
        _licencia = licencia;

        // The first load is queued through CargaDatos rather than awaited in the constructor, and
        // a failure text from it is put into Mensaje.
        Services.CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    }

    /// <summary>
    /// Loads at most the 300 most recent invoices by issue date, leaving out cancelled ones. The
    /// latest attempt per invoice is fetched in one grouped query and keyed by FacturaId, which is
    /// unique because the attempts were grouped on it.
    /// </summary>
    [RelayCommand]
    private async Task CargarAsync()
    {
        Cargando = true;
        // Facturas con estado SIF. Anuladas quedan fuera.
        var facturas = await _db.Facturas.AsNoTracking()
            .Include(f => f.Cliente)
            .Where(f => f.Estado != EstadoFactura.Anulada)
            .OrderByDescending(f => f.FechaEmision)
            .Take(300)
            .ToListAsync();

        // Último intento por cada factura, en una sola pasada.
        var ultimos = (await _db.VerifacturaIntentos.AsNoTracking()
                .GroupBy(i => i.FacturaId)
                .Select(g => g.OrderByDescending(i => i.Fecha).First())
                .ToListAsync())
            .ToDictionary(i => i.FacturaId);

        // The rows are rebuilt from scratch on each load. An invoice with no attempts gets a null
        // attempt and so shows no last-attempt date or detail.
        Filas.Clear();
        foreach (var f in facturas)
            Filas.Add(new FilaVerifactu(f,
                ultimos.TryGetValue(f.Id, out var i) ? i : null));

        // The sending commands set Cargando themselves and count on this reload to clear it.
        Cargando = false;
    }

    [RelayCommand]
    private async Task RegistrarSeleccionadaAsync()
    {
        // Nothing happens when no row is selected. The licence is checked before anything is sent.
        if (FilaSeleccionada == null) return;
        if (!_licencia.TieneFuncion(Funcionalidad.Verifactu))
        {
            Mensaje = "Tu licencia no incluye el add-on Veri*Factu. Contacta con soporte para activarlo.";
            return;
        }
        Cargando = true;
        // The retry returns a success flag and a text. The text is prefixed with a tick or a
        // cross, and the list is then reloaded so the row shows its new state.
        var (ok, msg) = await _verifactu.ReintentarAsync(FilaSeleccionada.FacturaId);
        Mensaje = (ok ? "✓ " : "✗ ") + msg;
        await CargarAsync();
    }

    [RelayCommand]
    private async Task RegistrarTodasPendientesAsync()
    {
        if (!_licencia.TieneFuncion(Funcionalidad.Verifactu))
        {
            Mensaje = "Tu licencia no incluye el add-on Veri*Factu. Contacta con soporte para activarlo.";
            return;
        }
        // Only Pendiente and Error rows are sent. Enviado and NoConfigurado (stored locally) are
        // skipped. The list is copied first, so the reloads inside the loop do not change what is
        // iterated.
        var pendientes = Filas.Where(f =>
            f.EstadoEnvio == EstadoEnvioAEAT.Pendiente ||
            f.EstadoEnvio == EstadoEnvioAEAT.Error).ToList();

        if (pendientes.Count == 0) { Mensaje = "No hay facturas pendientes."; return; }

        Cargando = true;
        // seguidos counts consecutive failures and goes back to zero on every success. For
        // example, fail, fail, ok, fail leaves it at 1 and the loop goes on; only three failures
        // in a row stop the batch.
        int ok = 0, err = 0, seguidos = 0;
        foreach (var (f, i) in pendientes.Select((f, i) => (f, i)))
        {
            // The index is zero-based, so the progress text adds one to it.
            Mensaje = $"Enviando a la AEAT… {i + 1} de {pendientes.Count} ({ok} registradas, {err} con error)";
            bool todoOk = (await _verifactu.ReintentarAsync(f.FacturaId)).ok;
            if (todoOk) { ok++; seguidos = 0; continue; }

            err++; seguidos++;
            // Varios fallos seguidos = no hay conexión: paramos y avisamos
            // en vez de colgar la app reintentando contra un muro.
            if (seguidos >= 3)
            {
                // The rows not yet tried are the total minus successes and errors. For example, 10
                // pending with 2 registered and 3 errors leaves 5 unprocessed.
                Mensaje = $"Detenido tras {seguidos} fallos seguidos (¿sin conexión?). " +
                          $"Registradas {ok}, con error {err}, sin procesar {pendientes.Count - ok - err}.";
                await CargarAsync();
                return;
            }
        }
        Mensaje = $"Procesadas: {ok} registradas, {err} con error.";
        await CargarAsync();
    }

    [RelayCommand]
    private async Task AutodiagnosticoAsync()
    {
        Cargando = true;
        var resultados = await _verifactu.AutodiagnosticoAsync();
        Chequeos.Clear();
        foreach (var c in resultados) Chequeos.Add(c);

        // Check states are compared as the plain strings "error" and "aviso". Any error outweighs
        // warnings in the summary, and only a list with neither gives the all-clear.
        var errores = resultados.Count(c => c.Estado == "error");
        var avisos = resultados.Count(c => c.Estado == "aviso");
        ResumenDiagnostico = errores > 0
            ? $"✗ {errores} problema(s) que corregir antes de facturar ante Hacienda."
            : avisos > 0
                ? "⚠ Sin errores graves. Revisa los avisos para poder enviar a la AEAT."
                : "✓ Todo correcto. Listo para probar contra la preproducción de la AEAT.";
        Cargando = false;
    }

    [RelayCommand]
    private async Task ProbarPreproduccionAsync()
    {
        Cargando = true;
        Mensaje = "Enviando una factura de prueba a la preproducción de la AEAT…";
        // The service's own text is appended after the fixed success or failure sentence.
        var (ok, msg) = await _verifactu.ProbarPreproduccionAsync();
        Mensaje = (ok
            ? "✓ La AEAT (preproducción) aceptó el envío. Ya puedes pasar a modo AEAT con confianza.\n"
            : "✗ La prueba no pasó. Revisa certificado, NIF y conexión.\n") + msg;
        Cargando = false;
    }

    [RelayCommand]
    private async Task ExportarXmlAsync()
    {
        if (FilaSeleccionada == null) return;
        try
        {
            // The export and the Explorer launch share one try, so a failure in either is shown in
            // Mensaje instead of being thrown. Explorer opens with the exported file selected.
            var path = await _verifactu.ExportarXmlAsync(FilaSeleccionada.FacturaId);
            Mensaje = "XML guardado en: " + path;
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
        }
        catch (Exception ex)
        {
            Mensaje = "Error al exportar: " + ex.Message;
        }
    }
}

/// <summary>
/// One read-only row per invoice for the grid, with values copied from the invoice and its latest
/// attempt when the row is built.
/// </summary>
public class FilaVerifactu
{
    public int FacturaId { get; }
    public string Numero { get; }
    public DateTime Fecha { get; }
    public string Cliente { get; }
    public decimal Total { get; }
    public EstadoEnvioAEAT EstadoEnvio { get; }
    public string? UltimoIntento { get; }
    public string? DetalleIntento { get; }
    public string HashActual { get; }

    /// <summary>
    /// Values outside these four show their enum name. In ColorEstado, Pendiente and any other
    /// unlisted state fall to gray.
    /// </summary>
    public string EstadoTexto => EstadoEnvio switch
    {
        EstadoEnvioAEAT.Enviado   => "✓ Enviado",
        EstadoEnvioAEAT.NoConfigurado => "⏳ Registrado (local)",
        EstadoEnvioAEAT.Error      => "✗ Error",
        EstadoEnvioAEAT.Pendiente  => "— Pendiente",
        _                          => EstadoEnvio.ToString()
    };

    public System.Windows.Media.Brush ColorEstado => EstadoEnvio switch
    {
        EstadoEnvioAEAT.Enviado   => System.Windows.Media.Brushes.DarkGreen,
        EstadoEnvioAEAT.NoConfigurado => System.Windows.Media.Brushes.DarkOrange,
        EstadoEnvioAEAT.Error      => System.Windows.Media.Brushes.DarkRed,
        _                          => System.Windows.Media.Brushes.Gray
    };

    public FilaVerifactu(Factura f, VerifacturaIntento? intento)
    {
        FacturaId     = f.Id;
        Numero        = f.Numero;
        Fecha         = f.FechaEmision;
        // When no client was loaded, the invoice's Destinatario text is used instead.
        Cliente       = f.Cliente?.Nombre ?? f.Destinatario;
        Total         = f.Total;
        EstadoEnvio   = f.EstadoEnvioAEAT;
        // Only the first 16 characters of the hash are kept, followed by an ellipsis. A
        // 64-character hash shows 16 characters plus "…", a shorter one is kept whole, and a null
        // hash shows only "…".
        HashActual    = (f.HashActual?[..Math.Min(16, f.HashActual.Length)] ?? "") + "…";
        // This stays null when the invoice has no recorded attempt, and so does DetalleIntento.
        UltimoIntento = intento?.Fecha.ToString("dd/MM/yyyy HH:mm");
        DetalleIntento = intento?.Detalle;
    }
}
