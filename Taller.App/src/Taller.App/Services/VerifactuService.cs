using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

/// <summary>
/// Generación de registros Veri*Factu (RD 1007/2023)
/// Genera registros Veri*Factu (huella encadenada y XML de envío), estén o no
/// activados; el envío a la AEAT se activa en Configuración cuando haya NIF y certificado.
///
/// Para activar el envío a la AEAT:
///   1. Configuración → Taller → NIF/CIF (obligatorio)
///   2. Configuración → Veri*Factu → NIF fabricante OrdenMotor
///   3. Entorno: Preproduccion (pruebas) o Produccion (real)
///   4. Subir certificado FNMT (.pfx/.p12)
/// </summary>
public class VerifactuService
{
    private const string Version = "1.0";
    private const string NombreSistema = "OrdenMotor Gestión";
    private const string IdSistema = "OM"; // 2 chars
    private const string TipoHuella = "01"; // SHA-256

    private static readonly XNamespace NsLR = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd";
    private static readonly XNamespace NsSF = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd";

    private readonly string EndpointProd = "https://www1.agenciatributaria.gob.es/wlpl/TIKE-CONT/ws/SistemaFacturacion";
    private readonly string EndpointPre  = "https://prewww1.aeat.es/wlpl/TIKE-CONT/ws/SistemaFacturacion";

    private readonly TallerDbContext _db;
    private readonly ConfiguracionTallerService _cfg;
    private readonly string _carpetaVerifactu;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public VerifactuService(TallerDbContext db, ConfiguracionTallerService cfg, string? carpetaLocalBase = null,
        Microsoft.Extensions.Configuration.IConfiguration? configuracion = null)
    {
        // appsettings «Verifactu:Url»: otro servicio SOAP en lugar del de la AEAT (pruebas en este equipo).
        if (configuracion?["Verifactu:Url"] is { Length: > 0 } url) EndpointProd = EndpointPre = url;
        _db = db;
        _cfg = cfg;
        var baseFolder = carpetaLocalBase
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OrdenMotor");
        // All local XML files, altas and anulaciones, go to this one folder.
        _carpetaVerifactu = Path.Combine(baseFolder, "Verifactu");
    }

    // -----------------------------------------------------------------
    // PUNTO DE ENTRADA PRINCIPAL — llamado al facturar
    // -----------------------------------------------------------------

    public async Task<VerifacturaIntento> RegistrarAsync(Factura factura)
    {
        var cfg = _cfg.Obtener();
        var intento = new VerifacturaIntento { FacturaId = factura.Id, Fecha = DateTime.Now };

        // Idempotencia: nunca reenviar una factura que la AEAT ya tiene registrada.
        if (factura.EstadoEnvioAEAT == EstadoEnvioAEAT.Enviado
            || factura.EstadoEnvioAEAT == EstadoEnvioAEAT.AceptadoConErrores)
        {
            intento.Resultado = "Enviado";
            intento.Detalle = "La factura ya estaba registrada en la AEAT: no se reenvía.";
            _db.VerifacturaIntentos.Add(intento);
            // An attempt is still logged so the history shows the skipped call.
            await _db.SaveChangesAsync();
            return intento;
        }

        // Si la factura se facturó antes de que existiera la generación offline y no tiene
        // el sello de tiempo guardado, no podemos rearmar el mismo XML: lo señalamos claro
        // en vez de fallar con un error críptico o enviar un XML incoherente.
        if (factura.HashActual != null && factura.FechaGeneracionRegistro == null)
        {
            intento.Resultado = "Error";
            intento.Detalle = "Registro antiguo sin sello de tiempo guardado: el XML no cuadraría con la huella. Contacta con soporte para regularizarlo.";
            factura.EstadoEnvioAEAT = EstadoEnvioAEAT.Error;
            _db.VerifacturaIntentos.Add(intento);
            await _db.SaveChangesAsync();
            return intento;
        }

        try
        {
            // Built before the mode check. In AEAT mode a missing NIF for the workshop or the
            // client throws here and lands in the catch as Error.
            var xml = GenerarXmlRegistroAlta(factura, cfg);

            // AEAT mode without a certificate path falls through to the local branch and leaves
            // the invoice as NoConfigurado, not Error.
            if (cfg.VerifactuModo == "AEAT" && !string.IsNullOrWhiteSpace(cfg.VerifactuCertificadoPath))
            {
                var endpoint = cfg.VerifactuEntorno == "Produccion"
                    ? EndpointProd : EndpointPre;
                // CargarCertificado throws on an expired certificate. That ends in the catch
                // below, not in a response.
                var r = await EnviarAEATAsync(xml, endpoint, CargarCertificado(cfg));
                intento.Detalle = r.Detalle;
                intento.Csv = r.Csv;
                intento.EstadoAEAT = r.Estado;

                // Checked before Ok because InterpretarRespuesta always reports a duplicate with
                // Ok = false. Without this branch a re-sent record would be marked Error forever.
                if (r.Duplicado)
                {
                    intento.Resultado = "Enviado";
                    intento.Detalle = "La AEAT ya tenía este registro (duplicado): se da por aceptado. " + r.Detalle;
                    factura.EstadoEnvioAEAT = EstadoEnvioAEAT.Enviado;
                }
                else if (r.Ok && r.ConErrores)
                {
                    // RespuestaLinea "AceptadoConErrores" (código 2xxx): la factura se
                    // registró pero con avisos formales. No es un error del sistema ni un
                    // rechazo; se marca distinto para no confundir al usuario.
                    intento.Resultado = "AceptadoConErrores";
                    factura.EstadoEnvioAEAT = EstadoEnvioAEAT.AceptadoConErrores;
                }
                else
                {
                    intento.Resultado = r.Ok ? "Enviado" : "Error";
                    factura.EstadoEnvioAEAT = r.Ok ? EstadoEnvioAEAT.Enviado : EstadoEnvioAEAT.Error;
                }
            }
            else
            {
                // Modo local: guardar XML y marcar como lista para presentar en AEAT
                var ruta = GuardarXmlLocal(factura.Numero, xml);
                intento.Resultado = "Registrado localmente";
                intento.Detalle = ruta;
                // NoConfigurado with a hash is what ReintentarPendientesAsync re-sends once the
                // mode changes to AEAT.
                factura.EstadoEnvioAEAT = EstadoEnvioAEAT.NoConfigurado; // lista para entregar
            }
        }
        catch (Exception ex)
        {
            intento.Resultado = "Error";
            intento.Detalle = ex.Message;
            factura.EstadoEnvioAEAT = EstadoEnvioAEAT.Error;
        }

        _db.VerifacturaIntentos.Add(intento);
        try
        {
            await _db.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            // Re-leer el registro y guardar otra vez con los valores que manda el código
            // (incluido el estado de envío anotado arriba).
            var e = _db.Entry(factura);
            // ReloadAsync overwrites every tracked property with the database values. The send
            // state is captured first and written back, so only that field survives from this run.
            // Any other in-memory change to the invoice is dropped.
            var estadoDelEnvio = factura.EstadoEnvioAEAT;
            await e.ReloadAsync();
            factura.EstadoEnvioAEAT = estadoDelEnvio;
            // The attempt added above is still pending, so this second save inserts it together
            // with the restored state. A second concurrency failure propagates to the caller.
            await _db.SaveChangesAsync();
        }
        return intento;
    }

    /// <summary>
    /// Reintenta enviar a la AEAT una factura cuyo envío quedó fallado (sin internet, AEAT caída, etc.).
    /// </summary>
    public async Task<(bool ok, string detalle)> ReintentarAsync(int facturaId)
    {
        var factura = await _db.Facturas
            .Include(f => f.Cliente)
            .Include(f => f.Lineas)
            .FirstOrDefaultAsync(f => f.Id == facturaId);
        if (factura == null) return (false, "Factura no encontrada.");

        var intento = await RegistrarAsync(factura);
        // Anything but "Error" counts as success, including "Registrado localmente" and
        // "AceptadoConErrores".
        return (intento.Resultado != "Error", intento.Detalle ?? "");
    }

    /// <summary>
    /// Reintenta el envío a la AEAT de todas las facturas y anulaciones que quedaron con error
    /// y, en modo AEAT, de las que siguen pendientes de envío.
    /// Devuelve cuántas se regularizaron en esta pasada.
    /// </summary>
    public async Task<int> ReintentarPendientesAsync()
    {
        // Los pendientes de envío solo se reintentan en modo AEAT: en modo local no tiene sentido.
        var modoAeat = _cfg.Obtener().VerifactuModo == "AEAT";
        // Historical invoices never enter. Error ones are retried in any mode. In local mode they
        // end up saved to disk as NoConfigurado. Pending and NoConfigurado ones need a stored hash
        // and AEAT mode.
        var pendientes = await _db.Facturas
            .Where(f => !f.EsHistorica
                        && (f.EstadoEnvioAEAT == EstadoEnvioAEAT.Error
                            || (modoAeat && f.HashActual != null
                                && (f.EstadoEnvioAEAT == EstadoEnvioAEAT.Pendiente
                                    || f.EstadoEnvioAEAT == EstadoEnvioAEAT.NoConfigurado))))
            .Select(f => new { f.Id, f.SecuenciaCadena })
            .ToListAsync();

        // Los registros de cadena van en orden: no los mezcles al reenviar.
        var ordenados = pendientes
            .Select(p => (p.Id, p.SecuenciaCadena, esAnulacion: false))
            .Concat(await _db.RegistrosAnulacion
                .Where(r => r.EstadoEnvioAEAT == EstadoEnvioAEAT.Error
                            || (modoAeat && r.EstadoEnvioAEAT == EstadoEnvioAEAT.NoConfigurado))
                .Select(r => new { r.Id, r.SecuenciaCadena })
                .ToListAsync()
                .ContinueWith(t2 => t2.Result.Select(x => (x.Id, x.SecuenciaCadena, esAnulacion: true))))
            .OrderBy(p => p.SecuenciaCadena)
            .ToList();
        var regularizadas = 0;
        foreach (var p in ordenados)
        {
            // Items are processed one by one, and each saves on its own. A failed item doesn't
            // stop the loop unless it throws.
            var (regularizada, _) = p.esAnulacion ? await ReintentarAnulacionAsync(p.Id) : await ReintentarAsync(p.Id);
            if (regularizada) regularizadas++;
        }
        return regularizadas;
    }

    /// <summary>
    /// Reintenta enviar a la AEAT el registro de ANULACIÓN de una factura cuyo envío falló
    /// (con internet de nuevo, AEAT caída, etc.).
    /// </summary>
    public async Task<(bool ok, string detalle)> ReintentarAnulacionAsync(int anulacionId)
    {
        var reg = await _db.RegistrosAnulacion.FirstOrDefaultAsync(r => r.Id == anulacionId);
        if (reg == null) return (false, "Registro de anulación no encontrado.");

        var cfg = _cfg.Obtener();
        var xml = GenerarXmlRegistroAnulacion(reg, cfg);
        // The "ANULA-" prefix keeps the local file apart from the alta's file. GuardarXmlLocal
        // names files only by this text.
        var (ok, detalle, nuevoEstado, csv) = await EnviarRegistroAsync(xml, "ANULA-" + reg.NumSerieFacturaAnulada, cfg);
        reg.EstadoEnvioAEAT = nuevoEstado;
        // A null CSV keeps the one stored by an earlier send.
        if (csv != null) reg.Csv = csv;
        await _db.SaveChangesAsync();
        return (ok, detalle);
    }

    /// <summary>Envía un registro ya armado (alta o anulación) a la AEAT o lo guarda en local.</summary>
    private async Task<(bool ok, string detalle, Taller.Domain.EstadoEnvioAEAT nuevoEstado, string? csv)> EnviarRegistroAsync(
        string xml, string nombreLocal, ConfiguracionTaller cfg)
    {
        try
        {
            if (cfg.VerifactuModo == "AEAT" && !string.IsNullOrWhiteSpace(cfg.VerifactuCertificadoPath))
            {
                var endpoint = cfg.VerifactuEntorno == "Produccion" ? EndpointProd : EndpointPre;
                var r = await EnviarAEATAsync(xml, endpoint, CargarCertificado(cfg));
                if (r.Duplicado)
                    return (true, "La AEAT ya tenía este registro (duplicado): se da por aceptado. " + r.Detalle, Taller.Domain.EstadoEnvioAEAT.Enviado, r.Csv);
                // Ok with warnings maps to AceptadoConErrores, plain Ok to Enviado, anything else
                // to Error. The CSV is passed through as received.
                return (r.Ok, r.Detalle, r.Ok ? (r.ConErrores ? Taller.Domain.EstadoEnvioAEAT.AceptadoConErrores : Taller.Domain.EstadoEnvioAEAT.Enviado) : Taller.Domain.EstadoEnvioAEAT.Error, r.Csv);
            }
            var ruta = GuardarXmlLocal(nombreLocal, xml);
            // Local save counts as success and leaves the record ready for a later send.
            return (true, ruta, Taller.Domain.EstadoEnvioAEAT.NoConfigurado, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message, Taller.Domain.EstadoEnvioAEAT.Error, null);
        }
    }

    // -----------------------------------------------------------------
    // ANULACIÓN: registro de anulación encadenado (RD 1007/2023)
    // -----------------------------------------------------------------

    /// <summary>
    /// Anula el registro de una factura: cuando no debe cobrarse (mal emitida, cancelada).
    /// La ley obliga a anular el registro ANTES que la factura original — por eso NO se
    /// modifica ni se borra la factura: se marca como Anulada y se envía un registro de anulación.
    /// Para una corrección comercial, lo correcto es emitir una factura rectificativa.
    /// </summary>
    public async Task<(bool ok, string detalle)> AnularRegistroAsync(int facturaId, string usuario = "sistema")
    {
        var factura = await _db.Facturas.FirstOrDefaultAsync(f => f.Id == facturaId);
        if (factura == null) return (false, "Factura no encontrada.");

        // Only records the AEAT already holds can be annulled. Pending, local or failed ones are
        // rejected.
        if (factura.EstadoEnvioAEAT != EstadoEnvioAEAT.Enviado
            && factura.EstadoEnvioAEAT != EstadoEnvioAEAT.AceptadoConErrores)
            return (false, "Solo se puede anular el registro de una factura cuyo registro se ENVIÓ a la AEAT. Para una corrección comercial, emite una factura rectificativa.");
        if (factura.Estado == EstadoFactura.Anulada)
            return (false, "El registro de esta factura ya está anulado.");

        var cfg = _cfg.Obtener();
        // Only a null NIF falls back to this fixed value. A blank one is kept as is.
        var nif = cfg.NifCif ?? "00000000T";
        var ahora = DateTimeOffset.Now;
        // Must use the same format string as GenerarXmlRegistroAnulacion uses on
        // FechaGeneracionRegistro, with the offset as "+01:00" style. Otherwise the hash computed
        // here won't match the one the AEAT recomputes from the XML.
        var fechaGen = ahora.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);

        var reg = new RegistroAnulacion
        {
            FacturaId = factura.Id,
            IDEmisorFacturaAnulada = nif,
            NumSerieFacturaAnulada = factura.Numero,
            FechaExpedicionFacturaAnulada = factura.FechaEmision,
            FechaGeneracionRegistro = ahora,
            EstadoEnvioAEAT = EstadoEnvioAEAT.NoConfigurado
        };

        // Esta anulación es un eslabón del MISMO encadenamiento de huellas, así lo
        // liga CadenaVerifactu: se anota en RegistrosCadena en la misma transacción.
        var eslabon = new RegistroCadena { Tipo = TipoRegistroCadena.Anulacion };
        _db.RegistrosAnulacion.Add(reg);
        _db.RegistrosCadena.Add(eslabon);

        // Anulamos la factura por separado (no se modifica la original): se marca
        // Anulada, con traza en el historial, y se sigue el encadenamiento normal.
        factura.Estado = EstadoFactura.Anulada;
        factura.HistorialEstados.Add(new CambioEstadoFactura
        {
            Estado = EstadoFactura.Anulada,
            Fecha = DateTime.Now,
            Usuario = usuario
        });
        // La huella encadena con el último eslabón de la cadena. Si una emisión
        // concurrente toma la misma secuencia, la restricción de unicidad lo detecta
        // y se vuelve a leer el último eslabón (hasta ocho intentos).
        const int maxIntentosCadena = 8;
        // Each pass rereads the chain tip and recomputes sequence and hash. The entities are still
        // pending, so the retry saves them with the new values. Waits are 40, 80 … 280 ms for
        // attempts 1–7. A collision on the eighth attempt, or any other DbUpdateException,
        // propagates.
        for (var intento = 1; ; intento++)
        {
            var ultimoEslabon = await CadenaVerifactu.ObtenerTipAsync(_db);
            reg.HuellaAnterior = ultimoEslabon?.Huella;
            reg.NumeroAnterior = ultimoEslabon?.Numero;
            reg.FechaAnterior = ultimoEslabon?.Fecha;
            reg.SecuenciaCadena = (ultimoEslabon?.Secuencia ?? 0) + 1;
            reg.Huella = Verifactu.CalcularHuellaAnulacion(
                nif, factura.Numero, factura.FechaEmision,
                ultimoEslabon?.Huella, fechaGen);
            eslabon.Secuencia = reg.SecuenciaCadena;
            try
            {
                // Anulación, chain link and the invoice's Anulada state are committed in one save.
                // Either all three are stored or none.
                await _db.SaveChangesAsync();
                break;
            }
            catch (DbUpdateException ex) when (ColisionBd.EsColisionUnicidad(ex) && intento < maxIntentosCadena)
            {
                await Task.Delay(40 * intento);
            }
        }

        // Con NIF + certificado configurados, se envía el registro de anulación a la AEAT.
        var xml = GenerarXmlRegistroAnulacion(reg, cfg);
        var (ok, detalle, nuevoEstado, csv) = await EnviarRegistroAsync(xml, "ANULA-" + factura.Numero, cfg);
        reg.EstadoEnvioAEAT = nuevoEstado;
        reg.Csv = csv;
        await _db.SaveChangesAsync();
        return (ok, detalle);
    }

    /// <summary>Construye el XML del RegistroAnulacion Veri*Factu (RD 1007/2023).</summary>
    internal string GenerarXmlRegistroAnulacion(RegistroAnulacion reg, ConfiguracionTaller cfg)
    {
        var nif = cfg.NifCif;
        if (string.IsNullOrWhiteSpace(nif))
        {
            if (cfg.VerifactuModo == "AEAT")
                throw new InvalidOperationException("Configura el NIF/CIF del taller (Configuración) antes de anular registros Veri*Factu.");
            nif = "";
        }
        var fechaGen = reg.FechaGeneracionRegistro.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
        var fechaExpedicionStr = reg.FechaExpedicionFacturaAnulada.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

        var registroAnulacion = new XElement(NsSF + "RegistroAnulacion",
            new XElement(NsSF + "IDVersion", Version),
            new XElement(NsSF + "IDFactura",
                new XElement(NsSF + "IDEmisorFacturaAnulada", reg.IDEmisorFacturaAnulada),
                new XElement(NsSF + "NumSerieFacturaAnulada", reg.NumSerieFacturaAnulada),
                new XElement(NsSF + "FechaExpedicionFacturaAnulada", fechaExpedicionStr)),
            GenerarEncadenamiento(reg.HuellaAnterior, reg.NumeroAnterior, reg.FechaAnterior ?? reg.FechaExpedicionFacturaAnulada, nif),
            GenerarSistemaInformatico(cfg),
            new XElement(NsSF + "FechaHoraHusoGenRegistro", fechaGen),
            new XElement(NsSF + "TipoHuella", TipoHuella),
            new XElement(NsSF + "Huella", reg.Huella));

        var doc = new XDocument(
            new XDeclaration(Version, "UTF-8", null),
            new XElement(NsLR + "RegFactuSistemaFacturacion",
                new XElement(NsLR + "Cabecera",
                    new XElement(NsSF + "ObligadoEmision",
                        new XElement(NsSF + "NombreRazon", cfg.NombreTaller),
                        new XElement(NsSF + "NIF", nif))),
                new XElement(NsLR + "RegistroFactura", registroAnulacion)));

        return doc.ToString();
    }

    // -----------------------------------------------------------------
    // AUTOEVALUACIÓN Y PRUEBA POR ENTORNO DE PRUEBAS
    // -----------------------------------------------------------------

    /// <summary>
    /// Comprueba que esta instalación está lista para un alta real en Veri*Factu y devuelve
    /// el estado de cada requisito. No habla con la AEAT: solo revisa lo que está en local.
    /// </summary>
    public async Task<List<ChequeoVerifactu>> AutodiagnosticoAsync()
    {
        var cfg = _cfg.Obtener();
        var res = new List<ChequeoVerifactu>();

        // 1. Datos del emisor
        res.Add(string.IsNullOrWhiteSpace(cfg.NifCif)
            ? new("NIF del taller", "error", "Falta el NIF/CIF del taller. Ponlo en Configuración: sin él las facturas no son válidas.")
            : new("NIF del taller", "ok", $"Configurado ({cfg.NifCif})."));

        // Compared against the same fixed value AnularRegistroAsync uses as a NIF fallback.
        res.Add(string.IsNullOrWhiteSpace(cfg.VerifactuNifFabricante) || cfg.VerifactuNifFabricante == "00000000T"
            ? new("NIF del fabricante del software", "aviso", "Usa el valor por defecto. Debería ser el NIF del desarrollador del programa.")
            : new("NIF del fabricante del software", "ok", "Configurado."));

        // 2. Cadena de registros por huella
        var (validadas, problemas) = await CadenaVerifactu.VerificarAsync(_db);
        if (validadas == 0)
            res.Add(new("Cadena de huellas", "aviso", "Todavía no hay facturas reales que comprobar."));
        else if (problemas.Count == 0)
            res.Add(new("Cadena de huellas", "ok", $"Intacta en {validadas} registro(s)."));
        else
            res.Add(new("Cadena de huellas", "error", $"{problemas.Count} problema(s): " + string.Join(" ", problemas.Take(3))));

        // 3. Certificado digital
        if (cfg.VerifactuModo != "AEAT")
            res.Add(new("Certificado digital", "aviso", "Estás en modo LOCAL (no se envía a la AEAT). Para enviar, consigue un certificado y pasa a modo AEAT."));
        else if (string.IsNullOrWhiteSpace(cfg.VerifactuCertificadoPath) || !File.Exists(cfg.VerifactuCertificadoPath!))
            res.Add(new("Certificado digital", "error", "Modo AEAT pero no hay certificado válido configurado."));
        else
        {
            try
            {
                // Opened only to read the expiry date. No key flags are needed since nothing is
                // signed.
                var cert = new X509Certificate2(cfg.VerifactuCertificadoPath!, cfg.VerifactuCertificadoPassword ?? "");
                res.Add(cert.NotAfter < DateTime.Now
                    ? new("Certificado digital", "error", $"El certificado caducó el {cert.NotAfter:dd/MM/yyyy}.")
                    : new("Certificado digital", "ok", $"Válido hasta {cert.NotAfter:dd/MM/yyyy}."));
            }
            catch (Exception ex)
            {
                res.Add(new("Certificado digital", "error", $"No se pudo abrir el certificado (¿contraseña incorrecta?): {ex.Message}"));
            }
        }

        // 4. Generación del XML con la última factura real
        var ultima = await _db.Facturas.AsNoTracking()
            .Include(f => f.Cliente).Include(f => f.Lineas)
            .Where(f => !f.EsHistorica)
            .OrderByDescending(f => f.Id)
            .FirstOrDefaultAsync();
        if (ultima == null)
        {
            res.Add(new("XML de registro", "aviso", "No hay facturas para generar el XML de prueba."));
        }
        else
        {
            try
            {
                var xml = GenerarXmlRegistroAlta(ultima, cfg);
                var campos = new[] { "IDEmisorFactura", "NumSerieFactura", "TipoFactura", "CuotaTotal", "ImporteTotal", "Encadenamiento", "Huella" };
                // Checks only that each element name appears somewhere in the document, at any
                // depth, not its value.
                var presentes = XDocument.Parse(xml).Descendants().Select(e => e.Name.LocalName).ToHashSet();
                var faltan = campos.Where(t => !presentes.Contains(t)).ToList();
                res.Add(faltan.Count == 0
                    ? new("XML de registro", "ok", "Se genera correctamente y lleva todos los campos obligatorios.")
                    : new("XML de registro", "error", "Faltan campos: " + string.Join(", ", faltan)));
            }
            catch (Exception ex)
            {
                res.Add(new("XML de registro", "error", $"No se pudo generar el XML: {ex.Message}"));
            }
        }

        return res;
    }

    /// <summary>
    /// Envía una factura al ENTORNO DE PRUEBAS de la AEAT para comprobar punta a punta el
    /// certificado, el XML y la conexión. Devuelve qué ha respondido la AEAT.
    /// </summary>
    public async Task<(bool ok, string detalle)> ProbarPreproduccionAsync()
    {
        var cfg = _cfg.Obtener();
        if (string.IsNullOrWhiteSpace(cfg.NifCif))
            return (false, "Configura primero el NIF/CIF del taller en Configuración.");
        if (string.IsNullOrWhiteSpace(cfg.VerifactuCertificadoPath) || !File.Exists(cfg.VerifactuCertificadoPath!))
            return (false, "Necesitas un certificado digital válido configurado para probar el envío a la AEAT.");

        var factura = await _db.Facturas
            .Include(f => f.Cliente).Include(f => f.Lineas)
            .Where(f => !f.EsHistorica)
            .OrderByDescending(f => f.Id)
            .FirstOrDefaultAsync();
        // Uses the latest real invoice, so the XML carries its actual chain data.
        if (factura == null) return (false, "Crea al menos una factura para poder hacer la prueba.");

        try
        {
            var xml = GenerarXmlRegistroAlta(factura, cfg);
            // Always the test endpoint, whatever the configured environment or mode, unless
            // appsettings overrides both. The invoice state is not changed.
            var r = await EnviarAEATAsync(xml, EndpointPre, CargarCertificado(cfg));
            return (r.Ok, r.Detalle);
        }
        catch (Exception ex)
        {
            return (false, $"No se pudo completar la prueba: {ex.Message}");
        }
    }

    // -----------------------------------------------------------------
    // EXPORTAR XML
    // -----------------------------------------------------------------

    public async Task<string> ExportarXmlAsync(int facturaId)
    {
        var factura = await _db.Facturas
            .Include(f => f.Cliente)
            .Include(f => f.Lineas)
            .FirstOrDefaultAsync(f => f.Id == facturaId)
            ?? throw new InvalidOperationException("Factura no encontrada.");

        var cfg = _cfg.Obtener();
        var xml = GenerarXmlRegistroAlta(factura, cfg);
        return GuardarXmlLocal(factura.Numero, xml);
    }

    /// <summary>
    /// No original is passed, so a rectificativa's code is resolved without the original's type.
    /// </summary>
    public static string ObtenerTipoFactura(Factura f)
        => Verifactu.TipoFacturaCodigo(f.TipoFactura, null);

    // -----------------------------------------------------------------
    // GENERAR XML RegistroAlta
    // -----------------------------------------------------------------

    internal string GenerarXmlRegistroAlta(Factura factura, ConfiguracionTaller cfg)
    {
        var modoAeat = cfg.VerifactuModo == "AEAT";
        var nif = cfg.NifCif;
        if (string.IsNullOrWhiteSpace(nif))
        {
            if (modoAeat)
                throw new InvalidOperationException("Configura el NIF/CIF del taller (Configuración) antes de registrar en Veri*Factu.");
            nif = "";
        }

        // Factura original (necesaria para una rectificativa).
        Factura? original = null;
        // If the original is not found, the type is computed without it and the
        // FacturasRectificadas block below is left out.
        if (factura.TipoFactura == TipoFactura.Rectificativa && factura.FacturaRectificadaId is { } origId)
            original = _db.Facturas.AsNoTracking().FirstOrDefault(f => f.Id == origId);

        // El XML y la huella se hacen siempre con el MISMO sello de tiempo y la misma
        // cabecera de factura: la AEAT vuelve a calcular la huella a partir de lo que
        // le mandamos, y tiene que salir exactamente la que guardamos.
        var tipo = Verifactu.TipoFacturaCodigo(factura.TipoFactura, original?.TipoFactura);
        // When the invoice has no stored timestamp, the current time is used, and the hash below
        // is computed from that same string, so XML and hash agree only within this one call.
        // Calling this twice for such an invoice yields two different timestamps and hashes.
        var fechaGen = (factura.FechaGeneracionRegistro ?? DateTimeOffset.Now);
        var fechaGenStr = fechaGen.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
        var fechaEmisionStr = factura.FechaEmision.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

        // Huella: la persistida en la factura o, si no la hay, calculada con los mismos datos.
        var cuotaTotalStr = factura.TotalIVA.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // The same sum goes into ImporteTotal and into the hash. Total 106.00 and TotalIRPF 15.00
        // give "121.00", always with a dot and two decimals whatever the culture.
        var importeTotalStr = (factura.Total + factura.TotalIRPF).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        var huella = factura.HashActual
                     ?? Verifactu.CalcularHuella(nif, factura.Numero, factura.FechaEmision,
                         tipo, factura.TotalIVA, factura.Total + factura.TotalIRPF, factura.HashAnterior, fechaGenStr);

        // Only the first three line descriptions are used, joined with "; ", and the result is cut
        // to 500 characters.
        var descripcion = factura.Lineas.Count > 0
            ? string.Join("; ", factura.Lineas.Take(3).Select(l => l.Descripcion))
            : "Servicio de taller";
        if (descripcion.Length > 500) descripcion = descripcion[..500];

        var registroAlta = new XElement(NsSF + "RegistroAlta",
            new XElement(NsSF + "IDVersion", Version),
            new XElement(NsSF + "IDFactura",
                new XElement(NsSF + "IDEmisorFactura", nif),
                new XElement(NsSF + "NumSerieFactura", factura.Numero),
                new XElement(NsSF + "FechaExpedicionFactura", fechaEmisionStr)),
            new XElement(NsSF + "NombreRazonEmisor", cfg.NombreTaller),
            new XElement(NsSF + "TipoFactura", tipo),
            tipo.StartsWith('R') && original != null
                ? new object[]
                {
                    new XElement(NsSF + "TipoRectificativa", "I"), // por diferencias
                    new XElement(NsSF + "FacturasRectificadas",
                        new XElement(NsSF + "IDFacturaRectificada",
                            new XElement(NsSF + "IDEmisorFactura", nif),
                            new XElement(NsSF + "NumSerieFactura", original.Numero),
                            new XElement(NsSF + "FechaExpedicionFactura", original.FechaEmision.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture))))
                }
                : Array.Empty<object>(),
            new XElement(NsSF + "DescripcionOperacion", descripcion),
            GenerarDestinatario(factura, modoAeat),
            GenerarDesglose(factura),
            new XElement(NsSF + "CuotaTotal", cuotaTotalStr),
            new XElement(NsSF + "ImporteTotal", importeTotalStr),
            GenerarEncadenamiento(factura, nif),
            GenerarSistemaInformatico(cfg),
            new XElement(NsSF + "FechaHoraHusoGenRegistro", fechaGenStr),
            new XElement(NsSF + "TipoHuella", TipoHuella),
            new XElement(NsSF + "Huella", huella));

        var doc = new XDocument(
            new XDeclaration(Version, "UTF-8", null),
            new XElement(NsLR + "RegFactuSistemaFacturacion",
                new XElement(NsLR + "Cabecera",
                    new XElement(NsSF + "ObligadoEmision",
                        new XElement(NsSF + "NombreRazon", cfg.NombreTaller),
                        new XElement(NsSF + "NIF", nif))),
                new XElement(NsLR + "RegistroFactura", registroAlta)));

        return doc.ToString();
    }

    private static XElement GenerarSistemaInformatico(ConfiguracionTaller cfg)
        => new(NsSF + "SistemaInformatico",
            new XElement(NsSF + "NombreRazon", "OrdenMotor"),
            new XElement(NsSF + "NIF", cfg.VerifactuNifFabricante),
            new XElement(NsSF + "NombreSistemaInformatico", NombreSistema),
            new XElement(NsSF + "IdSistemaInformatico", IdSistema),
            new XElement(NsSF + "Version", Version),
            new XElement(NsSF + "NumeroInstalacion", ObtenerIdInstalacion()),
            new XElement(NsSF + "TipoUsoPosibleSoloVerifactu", "N"),
            new XElement(NsSF + "TipoUsoPosibleMultiOT", "N"),
            new XElement(NsSF + "IndicadorMultiplesOT", "N"));

    private static XElement GenerarDestinatario(Factura factura, bool esModoAeat)
    {
        // Destinatario opcional (RD 1007/2023): las facturas simplificadas (ticket,
        // sin cliente identificado) no llevan destinatario, solo la marca
        // FacturaSimplificadaArt7273. Incluirlo con NIF vacío haría que la AEAT
        // rechazara el registro, bloqueando el ticket.
        var esSimplificada = factura.Cliente == null && string.IsNullOrWhiteSpace(factura.Destinatario);
        if (esSimplificada)
            return new XElement(NsSF + "FacturaSimplificadaArt7273", "S");

        var nifCliente = factura.Cliente?.NifCif;
        if (string.IsNullOrWhiteSpace(nifCliente))
        {
            // Sin NIF la AEAT rechaza el registro (error 1129) y la factura se queda
            // bloqueada en «error de envío» para siempre. En modo AEAT mejor fallar
            // pronto y con un mensaje claro que generar un registro inservible.
            if (esModoAeat)
                throw new InvalidOperationException(
                    $"El cliente «{factura.Cliente?.Nombre ?? factura.Destinatario}» no tiene NIF/CIF: " +
                    "rellénalo en su ficha para poder registrar la factura en Veri*Factu (o emite un ticket simplificado si no procede identificarlo).");
            nifCliente = "";
        }
        return new XElement(NsSF + "Destinatarios",
            new XElement(NsSF + "IDDestinatario",
                new XElement(NsSF + "NombreRazon", factura.Cliente?.Nombre ?? factura.Destinatario),
                new XElement(NsSF + "NIF", nifCliente)));
    }

    private static XElement GenerarDesglose(Factura factura)
    {
        // Agrupa por tipo de IVA (Desglose permite varios DetalleDesglose).
        var grupos = Impuestos.Desglosar(factura.Lineas, factura.PorcentajeIVA).Select(d =>
        {
            // Rate 0 is written as exempt E1 with no TipoImpositivo or CuotaRepercutida.
            if (d.Tipo == 0m)
            {
                // «E1»: art. 20 LIVA, operaciones exentas.
                return new XElement(NsSF + "DetalleDesglose",
                    new XElement(NsSF + "Impuesto", TipoHuella),
                    new XElement(NsSF + "ClaveRegimen", TipoHuella),
                    new XElement(NsSF + "OperacionExenta", "E1"),
                    new XElement(NsSF + "BaseImponibleOimporteNoSujeto", d.BaseImponible.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            }
            return new XElement(NsSF + "DetalleDesglose",
                new XElement(NsSF + "Impuesto", TipoHuella),           // 01 = IVA
                new XElement(NsSF + "ClaveRegimen", TipoHuella),       // 01 = Régimen General
                new XElement(NsSF + "CalificacionOperacion", "S1"),    // Operación sujeta y no exenta
                new XElement(NsSF + "TipoImpositivo", d.Tipo.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)),
                new XElement(NsSF + "BaseImponibleOimporteNoSujeto", d.BaseImponible.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)),
                new XElement(NsSF + "CuotaRepercutida", d.Cuota.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
        });
        return new XElement(NsSF + "Desglose", grupos);
    }

    private static XElement GenerarEncadenamiento(Factura factura, string nif)
        => GenerarEncadenamiento(factura.HashAnterior, factura.NumeroAnterior,
            factura.FechaAnterior ?? factura.FechaEmision, nif);

    private static XElement GenerarEncadenamiento(string? huellaAnterior, string? numeroAnterior,
                                                   DateTime fechaAnterior, string nif)
    {
        // Null and an empty string both mean no previous record.
        if (string.IsNullOrEmpty(huellaAnterior))
            return new XElement(NsSF + "Encadenamiento",
                new XElement(NsSF + "PrimerRegistro", "S"));

        return new XElement(NsSF + "Encadenamiento",
            new XElement(NsSF + "RegistroAnterior",
                new XElement(NsSF + "IDEmisorFactura", nif),
                new XElement(NsSF + "NumSerieFactura", numeroAnterior ?? ""),
                new XElement(NsSF + "FechaExpedicionFactura", fechaAnterior.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture)),
                new XElement(NsSF + "Huella", huellaAnterior)));
    }

    // -----------------------------------------------------------------
    // FIRMA XML-DSig con certificado FNMT
    // -----------------------------------------------------------------

    private static X509Certificate2 CargarCertificado(ConfiguracionTaller cfg)
    {
        var cert = new X509Certificate2(cfg.VerifactuCertificadoPath!,
            cfg.VerifactuCertificadoPassword ?? "",
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

        // Expiry is compared with local time.
        if (cert.NotAfter < DateTime.Now)
            throw new InvalidOperationException(
                $"El certificado digital caducó el {cert.NotAfter:dd/MM/yyyy}. Renuévalo (FNMT) y " +
                "vuelve a seleccionarlo en Configuración → Veri*Factu.");
        return cert;
    }

    private static string FirmarXml(string xmlSinFirmar, string certPath, string certPassword)
    {
        var cert = new X509Certificate2(certPath, certPassword,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

        // Whitespace is kept so the signed content stays byte for byte what was loaded.
        var xmlDoc = new XmlDocument { PreserveWhitespace = true };
        xmlDoc.LoadXml(xmlSinFirmar);

        var signedXml = new SignedXml(xmlDoc)
        {
            SigningKey = cert.GetRSAPrivateKey(),
            SignedInfo = {
                CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl,
                SignatureMethod = SignedXml.XmlDsigRSASHA256Url
            }
        };

        // An empty Uri signs the whole document. The enveloped transform leaves the Signature
        // element itself out of the digest.
        var reference = new Reference { Uri = "" };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigExcC14NTransform());
        reference.DigestMethod = SignedXml.XmlDsigSHA256Url;
        signedXml.AddReference(reference);

        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new KeyInfoX509Data(cert));
        signedXml.KeyInfo = keyInfo;

        signedXml.ComputeSignature();
        var signature = signedXml.GetXml();
        // The signature is appended as the last child of the root element.
        xmlDoc.DocumentElement!.AppendChild(xmlDoc.ImportNode(signature, true));

        return xmlDoc.OuterXml;
    }

    // -----------------------------------------------------------------
    // ENVÍO SOAP A AEAT
    // -----------------------------------------------------------------

    private async Task<ResultadoAeat> EnviarAEATAsync(string xml, string endpoint, X509Certificate2? cert = null)
    {
        var soapBody = EnvolverEnSoap(xml);
        var content = new StringContent(soapBody, Encoding.UTF8, "text/xml");
        // The service expects an empty quoted SOAPAction header.
        content.Headers.Add("SOAPAction", "\"\"");

        var http = _http;
        HttpClientHandler? handler = null;
        // The shared client has no certificate, so a per-call client and handler carry it. Both
        // are disposed in the finally block.
        if (cert != null)
        {
            handler = new HttpClientHandler();
            handler.ClientCertificates.Add(cert);
            http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        }
        try
        {
            var response = await http.PostAsync(endpoint, content);
            var body = await response.Content.ReadAsStringAsync();
            return InterpretarRespuesta(response.IsSuccessStatusCode, (int)response.StatusCode, body);
        }
        catch (Exception ex)
        {
            // Transport failures carry no status and no duplicate flag, so callers mark them as
            // Error.
            return new ResultadoAeat(false, null, "", ex.Message);
        }
        finally
        {
            if (cert != null) { http.Dispose(); handler?.Dispose(); }
        }
    }

    /// <summary>
    /// Interpreta la respuesta del SF. Detecta <c>DuplicadoDeRegistro</c>: la AEAT ya tiene el
    /// alta (típico al reintentar tras una excepción en el transporte) y debe darse por aceptado.
    /// </summary>
    public static ResultadoAeat InterpretarRespuesta(bool httpOk, int httpStatus, string body)
    {
        // Recorta el cuerpo de la respuesta para el detalle.
        static string Recorta(string s) => s.Length > 600 ? s[..600] : s;

        if (!httpOk)
            return new ResultadoAeat(false, null, "", $"HTTP {httpStatus}: {Recorta(body)}");

        var aeat = RespuestaAeatParser.Parse(body);
        if (aeat.Aceptado)
        {
            var conErrores = aeat.EstadoEnvio == "ParcialmenteCorrecto" ||
                             aeat.Lineas.Any(l => l.EstadoRegistro == "AceptadoConErrores");
            return new ResultadoAeat(true, aeat.Csv, aeat.EstadoEnvio,
                $"Aceptado por la AEAT. CSV: {aeat.Csv}. Estado: {aeat.EstadoEnvio}.",
                Duplicado: false, ConErrores: conErrores);
        }

        var linea = aeat.Lineas.FirstOrDefault(l => l.CodigoError != null || l.EstadoRegistro == "Incorrecto");
        // Code 3000 or a description containing "duplicad" (duplicado, duplicada) counts as a
        // duplicate.
        var duplicado = linea != null &&
                        (linea.CodigoError == 3000 ||
                         (linea.DescripcionError?.Contains("duplicad", StringComparison.OrdinalIgnoreCase) ?? false));
        var motivo = linea != null
            ? $"Rechazado ({linea.CodigoError}): {linea.DescripcionError}".Trim()
            : "Rechazado por la AEAT (estado: " + (string.IsNullOrEmpty(aeat.EstadoEnvio) ? "desconocido" : aeat.EstadoEnvio) + ").";

        return new ResultadoAeat(false, null, aeat.EstadoEnvio, $"{motivo} · HTTP {httpStatus}: {Recorta(body)}", Duplicado: duplicado);
    }

    public record ResultadoAeat(bool Ok, string? Csv, string Estado, string Detalle, bool Duplicado = false, bool ConErrores = false);

    private static string EnvolverEnSoap(string xmlFirmado)
    {
        // El XML firmado ya incluye su propia declaración <?xml...?>.
        // Solo necesitamos la declaración externa del sobre SOAP.
        var fin = xmlFirmado.IndexOf("?>", StringComparison.Ordinal);
        var xmlSinDeclaracion = fin >= 0
            ? xmlFirmado[(fin + 2)..].TrimStart()
            : xmlFirmado;

        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body>" + xmlSinDeclaracion + "</soapenv:Body></soapenv:Envelope>";
    }

    // -----------------------------------------------------------------
    // ARCHIVOS LOCALES
    // -----------------------------------------------------------------

    private string GuardarXmlLocal(string numeroFactura, string xml)
    {
        Directory.CreateDirectory(_carpetaVerifactu);
        var ruta = Path.Combine(_carpetaVerifactu, $"{numeroFactura}.xml");
        // A file with the same number is overwritten, e.g. by ExportarXmlAsync after registration.
        File.WriteAllText(ruta, xml, Encoding.UTF8);
        return ruta;
    }

    /// <summary>
    /// Only the first 8 characters of the trimmed file are used. A missing file or a shorter id
    /// gives the same fixed fallback, shared by every such installation.
    /// </summary>
    private static string ObtenerIdInstalacion()
    {
        var p = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OrdenMotor", "machine.id");
        if (!File.Exists(p)) return "INST0001";
        var id = File.ReadAllText(p).Trim();
        return id.Length >= 8 ? id[..8] : "INST0001";
    }

    // -----------------------------------------------------------------
    // QR
    // Debe coincidir EXACTAMENTE con lo que comprueba la AEAT.
    // -----------------------------------------------------------------

    public static string GenerarUrlQR(string nif, string numeroFactura, DateTime fecha, decimal total)
        => Verifactu.UrlValidacionQR(nif, numeroFactura, fecha, total);
}
