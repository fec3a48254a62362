/*
 * Applies the actions that the mobile app queues against the workshop database: a password change,
 * edits to an OT header, creating an OT, adding notes, marking an invoice as paid and sending a
 * WhatsApp payment reminder. Each applier reads its fields from the action's JSON payload, changes
 * entities through the TallerDbContext or a repository, and then saves. Failures that the
 * technician should see are thrown as AccionAppException with a readable message. The JSON helpers
 * return null instead of throwing when the payload is malformed. AplicadasStore keeps the keys of
 * actions that have already been applied, backed by the AccionAplicada table, in memory.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

public partial class AppSyncService
{
    private static readonly TimeSpan IntervaloPush = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan IntervaloPull = TimeSpan.FromSeconds(45);
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly Dictionary<string, DateTime> _ultimoAviso = new();
    private static readonly Dictionary<string, bool> _esCredencialPorDefecto = new();

    /// <summary>
    /// Aplica la acción del técnico "cambiar su propia contraseña": guarda el hash que llega
    /// desde la app y quita la obligación de cambiarla.
    /// </summary>
    internal static async Task AplicarCambiarPasswordAsync(TallerDbContext db, AccionPendiente a)
    {
        // A missing or blank hash makes the action a silent no-op. The value is stored exactly as
        // it arrives.
        var hash = LeerCampo(a.DatosJson, "passwordHash");
        if (string.IsNullOrWhiteSpace(hash)) return;

        // Loads every user and matches the name in memory with OrdinalIgnoreCase, so "Pepe" and
        // "pepe" find the same account whatever collation the database uses.
        var usuario = (await db.Usuarios.ToListAsync())
            .FirstOrDefault(x => string.Equals(x.NombreUsuario, a.NombreUsuario, StringComparison.OrdinalIgnoreCase));
        if (usuario is null)
            throw new AccionAppException("Tu usuario ya no existe en el taller.");

        usuario.PasswordHash = hash;
        // Ya no necesita cambiarla en el próximo acceso.
        usuario.DebeCambiarPassword = false;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Aplica la acción del técnico de editar la cabecera de una OT: solo cambian los campos
    /// que llegan en el JSON.
    /// </summary>
    internal static async Task AplicarEditarCabeceraAsync(TallerDbContext db, int otId, string datosJson)
    {
        // A field that is absent, or present with the wrong JSON kind, leaves that column
        // unchanged. For example, {"kmEntrada":"120"} is ignored because the value is a string,
        // not a number.
        if (string.IsNullOrWhiteSpace(datosJson)) return;
        using var doc = JsonDocument.Parse(datosJson);
        var r = doc.RootElement;

        var ot = await db.OrdenesTrabajo.FirstOrDefaultAsync(o => o.Id == otId);
        if (ot is null) return;

        // descripcion keeps its old value if GetString yields null, while notasInternas below is
        // assigned directly.
        if (r.TryGetProperty("descripcion", out var d) && d.ValueKind == JsonValueKind.String)
            ot.Descripcion = d.GetString() ?? ot.Descripcion;
        if (r.TryGetProperty("notasInternas", out var n) && n.ValueKind == JsonValueKind.String)
            ot.NotasInternas = n.GetString();
        // A non-integer or out-of-range number such as 12.5 makes GetInt32 throw, so nothing from
        // this payload is saved.
        if (r.TryGetProperty("kmEntrada", out var k) && k.ValueKind == JsonValueKind.Number)
            ot.KmEntrada = k.GetInt32();
        if (r.TryGetProperty("esGarantia", out var g)
            && (g.ValueKind == JsonValueKind.True || g.ValueKind == JsonValueKind.False))
            ot.EsGarantia = g.GetBoolean();
        // The text must parse as a TipoTrabajoOT value (case-sensitive); unknown text leaves the
        // type as it was.
        if (r.TryGetProperty("tipoTrabajo", out var tt) && tt.ValueKind == JsonValueKind.String
            && Enum.TryParse<TipoTrabajoOT>(tt.GetString(), out var tipo))
            ot.TipoTrabajo = tipo;
        // An explicit JSON null clears the estimated date. An unparseable string, or a missing
        // property, keeps the current date. Parsing uses the current culture.
        if (r.TryGetProperty("fechaEntregaEstimada", out var f))
        {
            if (f.ValueKind == JsonValueKind.Null) ot.FechaEntregaEstimada = null;
            else if (f.ValueKind == JsonValueKind.String && DateTime.TryParse(f.GetString(), out var fecha))
                ot.FechaEntregaEstimada = fecha;
        }

        await db.SaveChangesAsync();
    }

    /// <summary>Crea una OT nueva desde la app para el vehículo indicado.</summary>
    internal static async Task AplicarCrearOtAsync(OrdenTrabajoRepository otRepo, string datosJson, string usuario)
    {
        if (string.IsNullOrWhiteSpace(datosJson)) return;
        using var doc = JsonDocument.Parse(datosJson);
        var r = doc.RootElement;

        // Without a numeric vehiculoId no OT is created.
        if (!r.TryGetProperty("vehiculoId", out var v) || v.ValueKind != JsonValueKind.Number) return;
        var descripcion = r.TryGetProperty("descripcion", out var d) && d.ValueKind == JsonValueKind.String
            ? d.GetString() : null;

        // A missing description becomes an empty string. The new OT always starts as Pendiente,
        // and the user name is passed on to the repository.
        await otRepo.CrearAsync(new OrdenTrabajo
        {
            VehiculoId = v.GetInt32(),
            Descripcion = (descripcion ?? "").Trim(),
            Estado = EstadoOT.Pendiente
        }, usuario);
    }

    private static async Task AnotarEnLaOrdenAsync(TallerDbContext db, int ordenTrabajoId, string texto)
    {
        var ot = await db.OrdenesTrabajo.FindAsync(ordenTrabajoId);
        if (ot is null) return;

        // Each note goes on its own line. Blank notes are replaced rather than appended to, so an
        // existing "A" becomes "A\n[dd/MM HH:mm] texto".
        var linea = $"[{DateTime.Now:dd/MM HH:mm}] {texto}";
        ot.NotasInternas = string.IsNullOrWhiteSpace(ot.NotasInternas)
            ? linea : ot.NotasInternas + "\n" + linea;
        await db.SaveChangesAsync();
    }

    private static async Task AnadirNotaAsync(TallerDbContext db, AccionPendiente a)
    {
        var texto = LeerCampo(a.DatosJson, "texto");
        if (string.IsNullOrWhiteSpace(texto)) return;

        // For this action, OrdenTrabajoId holds the OT id. A missing OT drops the note without an
        // error.
        var ot = await db.OrdenesTrabajo.FindAsync(a.OrdenTrabajoId);
        if (ot is null) return;

        // Besides the time, the line records the author and the "(app)" origin, and the text is
        // trimmed.
        var linea = $"[{DateTime.Now:dd/MM HH:mm} · {a.NombreUsuario} (app)] {texto.Trim()}";
        ot.NotasInternas = string.IsNullOrWhiteSpace(ot.NotasInternas)
            ? linea : ot.NotasInternas + "\n" + linea;
        await db.SaveChangesAsync();
    }

    /// <summary>Registra el cobro completo de una factura (el id de la acción es el de la factura).</summary>
    private static async Task MarcarFacturaCobradaAsync(TallerDbContext db, IServiceProvider sp, AccionPendiente a)
    {
        // A missing invoice is reported back to the technician instead of being skipped.
        var factura = await db.Facturas.FindAsync(a.OrdenTrabajoId);
        if (factura is null)
            throw new AccionAppException("Esa factura ya no existe en el taller.");

        // Charges the whole invoice total at the current time, under the user name plus " (app)".
        // The repository decides whether to accept the charge and reports its decision as a
        // ResultadoCobro.
        var resultado = await sp.GetRequiredService<FacturaRepository>().RegistrarCobroAsync(
            factura.Id, DateTime.Now, factura.Total, a.NombreUsuario + " (app)", null);

        string mensaje;
        // Only Registrado returns normally. Every other outcome, including any value not listed
        // here, is turned into a message and thrown after the switch.
        switch (resultado)
        {
            case ResultadoCobro.Registrado:
                return;
            case ResultadoCobro.FacturaAnulada:
                mensaje = "Esa factura está anulada: no admite cobros.";
                break;
            case ResultadoCobro.YaEstabaSaldada:
                mensaje = "Esa factura ya estaba cobrada del todo.";
                break;
            case ResultadoCobro.ImporteNoValido:
                mensaje = "El importe de esa factura no admite este cobro (¿es un abono?).";
                break;
            default:
                mensaje = "No se pudo registrar el cobro.";
                break;
        }
        throw new AccionAppException(mensaje);
    }

    /// <summary>Envía al cliente por WhatsApp el recordatorio de una factura pendiente.</summary>
    private static async Task EnviarRecordatorioPagoAsync(TallerDbContext db, IServiceProvider sp, AccionPendiente a)
    {
        // Include loads the client, so its name and phone number are available for the message.
        var factura = await db.Facturas.Include(f => f.Cliente)
            .FirstOrDefaultAsync(f => f.Id == a.OrdenTrabajoId);
        if (factura is null)
            throw new AccionAppException("Esa factura ya no existe en el taller.");

        var telefono = factura.Cliente?.Telefono;
        if (string.IsNullOrWhiteSpace(telefono))
            throw new AccionAppException("El cliente no tiene teléfono registrado: no se pudo enviar el recordatorio.");

        var wa = sp.GetRequiredService<WhatsAppService>();
        // Checking configuration before building the text gives an unconfigured taller a specific
        // message instead of a generic send failure.
        if (!wa.EstaConfigurado())
            throw new AccionAppException("WhatsApp no está configurado en el taller: el recordatorio NO se ha enviado.");

        var config = sp.GetRequiredService<ConfiguracionTallerService>().Obtener();
        // The total is formatted with two decimals in the current culture, so 123.4 shows as
        // "123,40" under Spanish settings.
        var texto = $"Hola {factura.Cliente!.Nombre} 👋, te recordamos que tienes pendiente la factura "
            + $"*{factura.Numero}* de *{config.NombreTaller}* por *{factura.Total:0.00} €*. Gracias.";
        // A false return is thrown with the service's last failure reason, or "error desconocido"
        // if it has none.
        if (!await wa.EnviarMensajeAsync(telefono, texto))
            throw new AccionAppException("No se pudo enviar el recordatorio por WhatsApp: "
                + (wa.UltimoMotivoDeFallo ?? "error desconocido") + ".");
    }

    /// <summary>Un campo del JSON como texto (los no textuales, en su forma JSON); null si no está.</summary>
    private static string? LeerCampo(string? datosJson, string campo)
    {
        if (string.IsNullOrWhiteSpace(datosJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(datosJson);
            if (!doc.RootElement.TryGetProperty(campo, out var v)) return null;
            // Non-string values come back as JSON text: {"n":5} gives "5", true gives "True", and
            // a JSON null gives an empty string, not null.
            return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
        }
        catch
        {
            // Malformed JSON, or a root that is not an object, lands here as null.
            return null;
        }
    }

    private static bool FaltaMarcaOModelo(string? datosJson)
    {
        // Returns true when the payload is empty, or when marca or modelo is missing, not a
        // string, or blank. Malformed JSON returns false instead.
        if (string.IsNullOrWhiteSpace(datosJson)) return true;
        try
        {
            using var doc = JsonDocument.Parse(datosJson);
            var r = doc.RootElement;
            bool Vacio(string k) =>
                !r.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(v.GetString());
            return Vacio("marca") || Vacio("modelo");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Un campo de texto del JSON; null si no está o no es texto.</summary>
    private static string? LeerCampoJson(string? datosJson, string campo)
    {
        if (string.IsNullOrWhiteSpace(datosJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(datosJson);
            // Unlike LeerCampo, any value that is not a string gives null, so {"n":5} yields null.
            return doc.RootElement.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    internal record TrabajoAnterior(int Id, int VehiculoId, DateTime Fecha, string Descripcion,
        string Estado, decimal Total);

    /// <summary>
    /// Las acciones ya aplicadas en el taller. Vive en SQLite (tabla AccionAplicada) con
    /// importación única del JSON legado y poda de > 7 días.
    /// </summary>
    internal sealed class AplicadasStore
    {
        private readonly TallerDbContext _db;
        /// <summary>
        /// An in-memory mirror of the table's keys, so Contiene never queries the database.
        /// </summary>
        private readonly HashSet<string> _claves;

        private AplicadasStore(TallerDbContext db, HashSet<string> claves)
        {
            _db = db;
            _claves = claves;
        }

        /// <summary>
        /// Order matters. Pruning runs first so that expired keys are not loaded, then the keys are
        /// read, and the legacy import runs last so that its keys go through Anadir.
        /// </summary>
        public static AplicadasStore Cargar(TallerDbContext db, string? rutaJsonLegado = null)
        {
            // Poda de > 7 días.
            try
            {
                var limite = DateTime.UtcNow.AddDays(-7);
                var viejos = db.AccionesAplicadas.Where(a => a.AplicadaEn < limite).ToList();
                if (viejos.Count > 0)
                {
                    db.AccionesAplicadas.RemoveRange(viejos);
                    db.SaveChanges();
                }
            }
            catch { db.ChangeTracker.Clear(); }

            // Keys are compared case-sensitively. If reading fails, the store starts empty.
            var claves = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (var c in db.AccionesAplicadas.AsNoTracking().Select(a => a.Clave))
                    claves.Add(c);
            }
            catch { }

            var store = new AplicadasStore(db, claves);
            // With no explicit path, the legacy file is looked for under CarpetaDatos.Raiz().
            store.ImportarJsonLegado(rutaJsonLegado
                ?? Path.Combine(CarpetaDatos.Raiz(), "acciones-aplicadas.json"));
            return store;
        }

        /// <summary>
        /// Importa el acciones-aplicadas.json de una versión anterior: sus claves pasan a la BD
        /// y el archivo se borra. Si falla la lectura, el archivo se deja y se reintenta en la
        /// próxima apertura.
        /// </summary>
        private void ImportarJsonLegado(string ruta)
        {
            if (!File.Exists(ruta)) return;
            try
            {
                // The legacy file maps each key to a number. Only the keys are kept, and each one
                // is persisted through Anadir.
                var viejo = JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(ruta));
                if (viejo is not null)
                    foreach (var clave in viejo.Keys)
                        Anadir(clave);
                // The file is deleted only after every key has been added. Any exception before
                // this point keeps the file for a later retry.
                File.Delete(ruta);
            }
            catch { /* se reintenta en la próxima apertura */ }
        }

        public bool Contiene(string clave) => _claves.Contains(clave);

        public void Anadir(string clave)
        {
            // A false return from HashSet.Add means the key is already known, so the database is
            // not touched.
            if (!_claves.Add(clave)) return;
            try
            {
                // This check avoids inserting a duplicate row when the table already has the key
                // but the in-memory set did not.
                if (!_db.AccionesAplicadas.Any(a => a.Clave == clave))
                {
                    _db.AccionesAplicadas.Add(new AccionAplicada { Clave = clave, AplicadaEn = DateTime.UtcNow });
                    _db.SaveChanges();
                }
            }
            catch { _db.ChangeTracker.Clear(); }
        }
    }

    // Un registro de la cola de acciones pendientes.
    internal partial record AccionPendiente(int Id, string Tipo, int OrdenTrabajoId,
        string DatosJson, string NombreUsuario, int? OperarioId, DateTime CreadoEn);
}
