// Sustituto (stand-in) de los servidores externos a los que llama el programa, escrito a partir de sus
// llamadas (Taller.App), en loopback: servidor de licencias (siempre rechaza), actualizaciones,
// informes de errores, sincronización de la app móvil, relay de PDF, portal de seguimiento, citas
// online, salud (/health), copias en la nube, consulta DGT, API de mensajes WhatsApp de Twilio y el
// servicio SOAP Veri*Factu de la AEAT. Lo que guarda vive en memoria y en la carpeta «Datos», donde
// también lee lo que tiene de antemano: instaladores/ (AlneNix-Setup-{versión}.exe),
// vehiculos.json ([{matricula, marca, modelo, anio, bastidor}]) y twilio.json ({cuentas:{sid:token}, bajas:[+E164]}).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Taller.Stubs.Hosts;

/// <summary>
/// Builds an ASP.NET Core app that answers the program's outside calls from one in-memory Estado
/// instance and from files in the data folder; Construir only maps the routes, so the caller must
/// run the WebApplication it returns.
/// </summary>
public static class Anfitriones
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Monta el servidor; <paramref name="certificado"/> sirve el https (si no, el certificado de desarrollo).</summary>
    public static WebApplication Construir(string[] args, X509Certificate2? certificado = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (certificado != null)
            builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificado));
        var app = builder.Build();
        var datos = Path.GetFullPath(app.Configuration["Datos"] ?? "datos");
        Directory.CreateDirectory(datos);
        var estado = new Estado();

        string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
        string BaseHttps(HttpRequest r) =>
            app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses
                .FirstOrDefault(a => a.StartsWith("https://")) ?? Base(r);

        // ── Licencias: nunca se concede ninguna (HTTP 200, valida:false) ──
        app.MapPost("/licencias/activar", (JsonObject c) =>
        {
            var clave = (string?)c["clave"];
            return Results.Ok(new
            {
                valida = false,
                mensaje = string.IsNullOrWhiteSpace(clave)
                    ? "Falta la clave de licencia."
                    : $"La clave {clave} no corresponde a ninguna licencia en vigor. Revisa que esté bien escrita o contacta con soporte.",
            });
        });
        app.MapPost("/licencias/validar", () => Results.Ok(new { valida = false, mensaje = "Licencia caducada" }));
        app.MapGet("/soporte.html", () => Results.Content("<h1>Soporte</h1><p>Escríbenos indicando tu clave.</p>", "text/html; charset=utf-8"));
        app.MapGet("/precios", () => Results.Content("<h1>Precios</h1><p>Aquí no se venden licencias.</p>", "text/html; charset=utf-8"));

        // ── Actualizaciones: la versión más nueva entre los instaladores de Datos/instaladores ──
        var instaladores = Path.Combine(datos, "instaladores");
        app.MapGet("/actualizaciones/ultima", (HttpRequest r) =>
        {
            var ultima = (Directory.Exists(instaladores) ? Directory.GetFiles(instaladores, "AlneNix-Setup-*.exe") : [])
                .Select(f => (f, v: Version.TryParse(Path.GetFileNameWithoutExtension(f)["AlneNix-Setup-".Length..], out var v) ? v : null))
                .Where(x => x.v != null).MaxBy(x => x.v);
            if (ultima.f == null) return Results.NotFound();
            var notas = Path.ChangeExtension(ultima.f, ".txt");
            return Results.Ok(new
            {
                version = ultima.v!.ToString(),
                urlDescarga = $"{BaseHttps(r)}/actualizaciones/descargas/{Path.GetFileName(ultima.f)}",
                notas = File.Exists(notas) ? File.ReadAllText(notas) : "",
                obligatoria = false,
                sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(ultima.f))).ToLowerInvariant(),
            });
        });
        app.MapGet("/actualizaciones/descargas/{nombre}", (string nombre) =>
        {
            var ruta = Path.Combine(instaladores, Path.GetFileName(nombre));
            return File.Exists(ruta) ? Results.File(ruta, "application/octet-stream") : Results.NotFound();
        });

        // ── Informes de errores: se guardan todos ──
        var rutaErrores = Path.Combine(datos, "errores.jsonl");
        app.MapPost("/errores", (JsonObject informe) =>
        {
            informe["recibido"] = DateTime.UtcNow;
            lock (estado) File.AppendAllText(rutaErrores, informe.ToJsonString() + "\n");
            return Results.NoContent();
        });
        app.MapGet("/errores", () => Results.Text(File.Exists(rutaErrores) ? File.ReadAllText(rutaErrores) : "", "application/x-ndjson"));

        // ── Salud (el diagnóstico compara la cabecera Date) ──
        app.MapMethods("/health", ["GET", "HEAD"], () => Results.Ok());

        // ── Sincronización de la app móvil, por clave ──
        var sync = app.MapGroup("/app-sync/{clave}");
        sync.MapPut("/{espejo:regex(^(usuarios|panel|catalogo|clientes|ordenes)$)}", async (string clave, string espejo, HttpRequest r) =>
        {
            estado.Espejos[(clave, espejo)] = await new StreamReader(r.Body).ReadToEndAsync();
            return Results.NoContent();
        });
        sync.MapGet("/{espejo:regex(^(usuarios|panel|catalogo|clientes|ordenes)$)}", (string clave, string espejo) =>
            estado.Espejos.TryGetValue((clave, espejo), out var j) ? Results.Text(j, "application/json") : Results.NotFound());
        // Fotos de las órdenes que el programa sube para verlas en el móvil.
        sync.MapGet("/ordenes-fotos", (string clave) => Results.Ok(estado.FotosOt(clave).Keys.Order()));
        sync.MapPost("/ordenes-fotos", (string clave, JsonObject lote) =>
        {
            var fotos = estado.FotosOt(clave);
            var vigentes = lote["idsVigentes"]!.AsArray().Select(i => (int)i!).ToHashSet();
            foreach (var id in fotos.Keys.Where(id => !vigentes.Contains(id))) fotos.TryRemove(id, out _);
            foreach (var f in lote["fotos"]!.AsArray())
                fotos[(int)f!["imagenId"]!] = ((int)f["ordenTrabajoId"]!, Convert.FromBase64String((string)f["fotoBase64"]!));
            return Results.NoContent();
        });
        sync.MapGet("/ordenes-fotos/{id:int}", (string clave, int id) =>
            estado.FotosOt(clave).TryGetValue(id, out var f) ? Results.File(f.Bytes, "image/jpeg") : Results.NotFound());
        // Cola de acciones: el móvil las apunta, el programa las recoge y confirma con [{id, error}].
        sync.MapPost("/acciones", (string clave, JsonObject a) =>
        {
            var id = Interlocked.Increment(ref estado.Siguiente);
            a["id"] = id;
            a["creadoEn"] = DateTime.UtcNow;
            estado.Acciones(clave)[id] = a;
            return Results.Created($"/app-sync/{clave}/acciones/{id}", new { id });
        });
        sync.MapGet("/acciones", (string clave) => Results.Ok(estado.Acciones(clave).Values.OrderBy(a => (int)a["id"]!)));
        sync.MapPost("/acciones/procesadas", (string clave, JsonArray hechas) =>
        {
            foreach (var h in hechas)
            {
                var id = (int)h!["id"]!;
                if (estado.Acciones(clave).TryRemove(id, out _)) estado.Resultados[(clave, id)] = (string?)h["error"];
            }
            return Results.NoContent();
        });
        sync.MapGet("/acciones/{id:int}", (string clave, int id) =>
            estado.Acciones(clave).ContainsKey(id) ? Results.Ok(new { id, estado = "pendiente" })
            : estado.Resultados.TryGetValue((clave, id), out var e) ? Results.Ok(new { id, estado = e == null ? "aplicada" : "error", error = e })
            : Results.NotFound());
        // Fotos y firmas que sube el móvil: el programa las lista, las descarga y las confirma.
        sync.MapPost("/fotos", async (string clave, HttpRequest r, int ordenTrabajoId, string? tipo, string? nombreUsuario, string? nombreFirmante) =>
        {
            using var ms = new MemoryStream();
            await r.Body.CopyToAsync(ms);
            var id = Interlocked.Increment(ref estado.Siguiente);
            estado.Fotos(clave)[id] = new Foto(id, ordenTrabajoId, r.ContentType ?? "image/jpeg", nombreUsuario ?? "",
                tipo ?? "foto", nombreFirmante ?? "", DateTime.UtcNow, ms.ToArray());
            return Results.Created($"/app-sync/{clave}/fotos/{id}", new { id });
        });
        sync.MapGet("/fotos", (string clave) => Results.Ok(estado.Fotos(clave).Values.OrderBy(f => f.Id)
            .Select(f => new { f.Id, f.OrdenTrabajoId, f.ContentType, f.NombreUsuario, f.Tipo, f.NombreFirmante, f.CreadoEn })));
        sync.MapGet("/fotos/{id:int}", (string clave, int id) =>
            estado.Fotos(clave).TryGetValue(id, out var f) ? Results.File(f.Bytes, f.ContentType) : Results.NotFound());
        sync.MapPost("/fotos/procesadas", (string clave, int[] ids) =>
        {
            foreach (var id in ids) estado.Fotos(clave).TryRemove(id, out _);
            return Results.NoContent();
        });

        // ── Relay de PDF: guarda el archivo y da su dirección pública ──
        var carpetaMedia = Path.Combine(datos, "media");
        app.MapPost("/media", async (HttpRequest r) =>
        {
            if (!r.HasFormContentType) return Results.BadRequest();
            var form = await r.ReadFormAsync();
            var archivo = form.Files["archivo"];
            if (archivo == null || string.IsNullOrWhiteSpace(form["clave"])) return Results.BadRequest();
            var nombre = $"{Guid.NewGuid():N}{Path.GetExtension(archivo.FileName)}";
            Directory.CreateDirectory(carpetaMedia);
            await using (var f = File.Create(Path.Combine(carpetaMedia, nombre))) await archivo.CopyToAsync(f);
            return Results.Ok(new { url = $"{Base(r)}/media/{nombre}" });
        });
        app.MapGet("/media/{nombre}", (string nombre) =>
        {
            var ruta = Path.Combine(carpetaMedia, Path.GetFileName(nombre));
            return File.Exists(ruta) ? Results.File(ruta, nombre.EndsWith(".pdf") ? "application/pdf" : "application/octet-stream") : Results.NotFound();
        });

        // ── Portal de seguimiento ──
        app.MapPut("/seguimiento/{token}", (string token, HttpRequest r, JsonObject info) =>
        {
            if (string.IsNullOrWhiteSpace((string?)info["clave"])) return Results.BadRequest();
            if (estado.Seguimientos.TryGetValue(token, out var previo) && (string?)previo["clave"] != (string?)info["clave"])
                return Results.Forbid();
            estado.Seguimientos[token] = info;
            return Results.Ok(new { url = $"{Base(r)}/s/{token}" });
        });
        app.MapDelete("/seguimiento/{token}", (string token, string clave) =>
            estado.Seguimientos.TryGetValue(token, out var i) && (string?)i["clave"] == clave && estado.Seguimientos.TryRemove(token, out _)
                ? Results.NoContent() : Results.NotFound());
        app.MapGet("/s/{token}", (string token) => estado.Seguimientos.TryGetValue(token, out var i)
            ? Results.Content($"<h1>{i["nombreTaller"]}</h1><p>{i["vehiculo"]} · OT {i["numero"]}</p><p>Estado: <b>{i["estado"]}</b></p>", "text/html; charset=utf-8")
            : Results.NotFound());

        // ── Citas online: el taller publica su horario, el público pide cita y el programa las recoge ──
        app.MapPut("/citas-publicas/{clave}/disponibilidad", (string clave, HttpRequest r, JsonObject d) =>
        {
            estado.Disponibilidad[clave] = d;
            return Results.Ok(new { url = $"{Base(r)}/citas/{clave}" });
        });
        app.MapDelete("/citas-publicas/{clave}/disponibilidad", (string clave) =>
            estado.Disponibilidad.TryRemove(clave, out _) ? Results.NoContent() : Results.NotFound());
        app.MapGet("/citas/{clave}", (string clave) =>
            estado.Disponibilidad.TryGetValue(clave, out var d) ? Results.Ok(d) : Results.NotFound());
        app.MapPost("/citas/{clave}/solicitudes", (string clave, JsonObject s) =>
        {
            if (!estado.Disponibilidad.TryGetValue(clave, out var d)) return Results.NotFound();
            if (string.IsNullOrWhiteSpace((string?)s["nombre"]) || string.IsNullOrWhiteSpace((string?)s["telefono"]))
                return Results.BadRequest(new { error = "Indica tu nombre y un teléfono." });
            if (!DateTime.TryParse((string?)s["fechaHoraLocal"], out var cuando))
                return Results.BadRequest(new { error = "Fecha y hora no válidas." });
            var dias = ((string?)d["diasLaborables"] ?? "").Split(',', StringSplitOptions.TrimEntries);
            var diaSemana = ((int)cuando.DayOfWeek).ToString();   // domingo = 0, como DayOfWeek
            var hora = TimeOnly.FromDateTime(cuando);
            if (!dias.Contains(diaSemana) || hora < TimeOnly.Parse((string)d["horaApertura"]!) || hora >= TimeOnly.Parse((string)d["horaCierre"]!))
                return Results.BadRequest(new { error = "El taller no atiende a esa hora." });
            if (cuando < DateTime.Now || cuando.Date > DateTime.Today.AddDays((int?)d["diasAntelacion"] ?? 30))
                return Results.BadRequest(new { error = "Esa fecha no se puede reservar." });
            var id = Interlocked.Increment(ref estado.Siguiente);
            s["id"] = id;
            s["fechaHoraLocal"] = cuando.ToString("yyyy-MM-ddTHH:mm");
            s["fechaHoraPropuesta"] = cuando.ToUniversalTime().ToString("O");
            estado.Solicitudes(clave)[id] = (s, false);
            return Results.Created($"/citas/{clave}/solicitudes/{id}", new { id });
        });
        app.MapGet("/citas-publicas/{clave}/solicitudes/pendientes", (string clave, bool borrar = false) =>
        {
            var pendientes = estado.Solicitudes(clave).Where(p => !p.Value.Procesada).OrderBy(p => p.Key).ToList();
            if (borrar) foreach (var p in pendientes) estado.Solicitudes(clave).TryRemove(p.Key, out _);
            return Results.Ok(pendientes.Select(p => p.Value.Datos));
        });
        app.MapPost("/citas-publicas/{clave}/solicitudes/procesadas", (string clave, int[] ids) =>
        {
            foreach (var id in ids)
                if (estado.Solicitudes(clave).TryGetValue(id, out var s)) estado.Solicitudes(clave)[id] = (s.Datos, true);
            return Results.NoContent();
        });

        // ── Copias en la nube (BackupService): la última de cada clave ──
        var carpetaCopias = Path.Combine(datos, "copias");
        app.MapPut("/copias/{clave}", async (string clave, HttpRequest r) =>
        {
            Directory.CreateDirectory(carpetaCopias);
            await using (var f = File.Create(Path.Combine(carpetaCopias, Uri.EscapeDataString(clave) + ".zip"))) await r.Body.CopyToAsync(f);
            return Results.NoContent();
        });
        app.MapGet("/copias/{clave}/ultima", (string clave) =>
        {
            var ruta = Path.Combine(carpetaCopias, Uri.EscapeDataString(clave) + ".zip");
            return File.Exists(ruta) ? Results.File(ruta, "application/zip") : Results.NotFound();
        });

        // ── Consulta DGT: los vehículos de Datos/vehiculos.json ──
        app.MapGet("/dgt/{matricula}", (string matricula) =>
        {
            var ruta = Path.Combine(datos, "vehiculos.json");
            var norm = new string(matricula.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            var v = File.Exists(ruta)
                ? JsonNode.Parse(File.ReadAllText(ruta))!.AsArray().FirstOrDefault(v =>
                    new string(((string?)v!["matricula"] ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant() == norm)
                : null;
            return v == null ? Results.NotFound() : Results.Ok(new { marca = (string?)v["marca"], modelo = (string?)v["modelo"], anio = (int?)v["anio"], bastidor = (string?)v["bastidor"] });
        });

        // ── Twilio: API de mensajes (WhatsApp), con las cuentas y bajas de Datos/twilio.json ──
        app.MapPost("/2010-04-01/Accounts/{sid}/Messages.json", async (string sid, HttpRequest r) =>
        {
            var ruta = Path.Combine(datos, "twilio.json");
            var cfg = File.Exists(ruta) ? JsonNode.Parse(File.ReadAllText(ruta))! : new JsonObject();
            var token = (string?)cfg["cuentas"]?[sid];
            if (token == null) return ErrorTwilio(404, 20404, "The requested resource was not found");
            var auth = r.Headers.Authorization.ToString();
            if (!auth.StartsWith("Basic ") || Encoding.ASCII.GetString(Convert.FromBase64String(auth[6..])) != $"{sid}:{token}")
                return ErrorTwilio(401, 20003, "Authenticate");
            var f = await r.ReadFormAsync();
            var to = f["To"].ToString();
            // Only whatsapp: addresses pass this check, so a plain E.164 number gets error 21211
            // here, whereas Twilio itself accepts such a number and sends the message as an SMS.
            if (!Regex.IsMatch(to, @"^whatsapp:\+[1-9]\d{7,14}$")) return ErrorTwilio(400, 21211, $"The 'To' number {to} is not a valid phone number.");
            if (!to.StartsWith("whatsapp:") || !f["From"].ToString().StartsWith("whatsapp:+")) return ErrorTwilio(400, 21212, "Invalid From Number");
            if (cfg["bajas"]?.AsArray().Any(b => (string?)b == to[9..]) == true)
                return ErrorTwilio(400, 21610, "Attempt to send to unsubscribed recipient");
            if (string.IsNullOrEmpty(f["Body"]) && string.IsNullOrEmpty(f["ContentSid"])) return ErrorTwilio(400, 21619, "A text message body or media urls must be specified.");
            var m = new JsonObject
            {
                ["sid"] = "SM" + Guid.NewGuid().ToString("N"), ["account_sid"] = sid, ["status"] = "queued",
                ["from"] = f["From"].ToString(), ["to"] = to, ["body"] = f["Body"].ToString(),
                ["content_sid"] = f["ContentSid"].ToString(), ["content_variables"] = f["ContentVariables"].ToString(),
                ["media_url"] = f["MediaUrl"].ToString(), ["date_created"] = DateTime.UtcNow.ToString("R"),
            };
            // The message is only stored with status queued and is never sent or updated
            // afterwards, unlike Twilio, which moves a message on to states such as sent,
            // delivered or failed.
            estado.Mensajes.Enqueue(m);
            return Results.Json(m, statusCode: 201);
        });
        // Lists the stored messages without checking the Authorization header, unlike Twilio,
        // which requires Basic authentication on every API request.
        app.MapGet("/2010-04-01/Accounts/{sid}/Messages.json", (string sid) =>
            Results.Ok(new { messages = estado.Mensajes.Where(m => (string?)m["account_sid"] == sid) }));

        // ── AEAT Veri*Factu (SOAP): lee cada registro y lo acepta o lo rechaza ──
        app.MapPost("/wlpl/TIKE-CONT/ws/SistemaFacturacion", async (HttpRequest r) =>
        {
            XDocument sobre;
            try { sobre = XDocument.Parse(await new StreamReader(r.Body).ReadToEndAsync()); }
            catch { return Results.Content(Fallo("Server", "XML mal formado"), "text/xml", statusCode: 500); }
            var lineas = new List<XElement>();
            foreach (var reg in sobre.Descendants().Where(e => e.Name.LocalName is "RegistroAlta" or "RegistroAnulacion"))
                lock (estado) lineas.Add(RegistrarAeat(estado, reg));
            if (lineas.Count == 0) return Results.Content(Fallo("Client", "No hay registros en el envío"), "text/xml", statusCode: 500);
            var correctos = lineas.Count(l => Hijo(l, "EstadoRegistro") == "Correcto");
            XNamespace ns = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/RespuestaSuministro.xsd";
            var respuesta = new XElement(ns + "RespuestaRegFactuSistemaFacturacion",
                correctos > 0 ? new XElement(ns + "CSV", "A-" + RandomNumberGenerator.GetHexString(14)) : null,
                new XElement(ns + "EstadoEnvio", correctos == lineas.Count ? "Correcto" : correctos == 0 ? "Incorrecto" : "ParcialmenteCorrecto"),
                lineas.Select(l => { l.Name = ns + l.Name.LocalName; foreach (var h in l.Elements()) h.Name = ns + h.Name.LocalName; return l; }));
            return Results.Content(Sobre(respuesta), "text/xml; charset=utf-8");
        });

        return app;
    }

    static IResult ErrorTwilio(int status, int codigo, string mensaje) =>
        Results.Json(new { code = codigo, message = mensaje, more_info = $"https://www.twilio.com/docs/errors/{codigo}", status }, statusCode: status);

    static string? Hijo(XElement e, string nombre) => e.Descendants().FirstOrDefault(h => h.Name.LocalName == nombre)?.Value.Trim();

    /// <summary>Alta: NIF válido, huella que cuadra con los datos y no registrada antes. Anulación: el alta existe.</summary>
    static XElement RegistrarAeat(Estado estado, XElement reg)
    {
        var alta = reg.Name.LocalName == "RegistroAlta";
        var suf = alta ? "" : "Anulada";
        var (nif, num, fecha) = (Hijo(reg, "IDEmisorFactura" + suf) ?? "", Hijo(reg, "NumSerieFactura" + suf) ?? "", Hijo(reg, "FechaExpedicionFactura" + suf) ?? "");
        var clave = $"{nif}|{num}|{fecha}";
        (int, string)? error = null;
        if (!NifValido(nif)) error = (4104, $"El NIF del emisor «{nif}» no es válido.");
        else if (alta && estado.Registros.ContainsKey(clave)) error = (3000, "Registro de facturación duplicado.");
        else if (!alta && (!estado.Registros.TryGetValue(clave, out var anulado) || anulado)) error = (3002, "No existe el registro de facturación que se quiere anular.");
        else
        {
            var cadena = alta
                ? $"IDEmisorFactura={nif}&NumSerieFactura={num}&FechaExpedicionFactura={fecha}&TipoFactura={Hijo(reg, "TipoFactura")}" +
                  $"&CuotaTotal={Hijo(reg, "CuotaTotal")}&ImporteTotal={Hijo(reg, "ImporteTotal")}"
                : $"IDEmisorFacturaAnulada={nif}&NumSerieFacturaAnulada={num}&FechaExpedicionFacturaAnulada={fecha}";
            cadena += $"&Huella={Hijo(reg.Elements().First(e => e.Name.LocalName == "Encadenamiento"), "Huella")}&FechaHoraHusoGenRegistro={Hijo(reg, "FechaHoraHusoGenRegistro")}";
            var huella = reg.Elements().FirstOrDefault(e => e.Name.LocalName == "Huella")?.Value.Trim();
            if (!string.Equals(huella, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cadena))), StringComparison.OrdinalIgnoreCase))
                error = (2000, "El cálculo de la huella suministrada es incorrecto.");
        }
        if (error == null) estado.Registros[clave] = !alta;
        return new XElement("RespuestaLinea",
            new XElement("IDFactura", new XElement("IDEmisorFactura", nif), new XElement("NumSerieFactura", num), new XElement("FechaExpedicionFactura", fecha)),
            new XElement("Operacion", alta ? "Alta" : "Anulacion"),
            new XElement("EstadoRegistro", error == null ? "Correcto" : "Incorrecto"),
            error == null ? null : new XElement("CodigoErrorRegistro", error.Value.Item1),
            error == null ? null : new XElement("DescripcionErrorRegistro", error.Value.Item2));
    }

    /// <summary>NIF/NIE (letra de control) o CIF con forma válida.</summary>
    static bool NifValido(string nif)
    {
        nif = nif.ToUpperInvariant();
        if (Regex.IsMatch(nif, @"^[ABCDEFGHJNPQRSUVW]\d{7}[0-9A-J]$")) return true;
        var m = Regex.Match(nif, @"^([XYZ]|\d)(\d{7})([A-Z])$");
        if (!m.Success) return false;
        var numero = int.Parse("XYZ".IndexOf(m.Groups[1].Value[0]) is var i and >= 0 ? i + m.Groups[2].Value : m.Groups[1].Value + m.Groups[2].Value);
        return "TRWAGMYFPDXBNJZSQVHLCKE"[numero % 23] == m.Groups[3].Value[0];
    }

    static string Sobre(XElement cuerpo) =>
        $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\"><env:Body>{cuerpo}</env:Body></env:Envelope>";

    static string Fallo(string codigo, string texto) =>
        Sobre(new XElement("Fault", new XElement("faultcode", "env:" + codigo), new XElement("faultstring", texto)));

    record Foto(int Id, int OrdenTrabajoId, string ContentType, string NombreUsuario, string Tipo, string NombreFirmante, DateTime CreadoEn, byte[] Bytes);

    class Estado
    {
        public int Siguiente;
        public readonly ConcurrentDictionary<(string, string), string> Espejos = new();
        public readonly ConcurrentDictionary<(string, int), string?> Resultados = new();
        public readonly ConcurrentDictionary<string, JsonObject> Seguimientos = new();
        public readonly ConcurrentDictionary<string, JsonObject> Disponibilidad = new();
        public readonly ConcurrentQueue<JsonObject> Mensajes = new();
        public readonly Dictionary<string, bool> Registros = new(); // alta registrada → anulada
        readonly ConcurrentDictionary<string, ConcurrentDictionary<int, (int, byte[])>> _fotosOt = new();
        readonly ConcurrentDictionary<string, ConcurrentDictionary<int, JsonObject>> _acciones = new();
        readonly ConcurrentDictionary<string, ConcurrentDictionary<int, Foto>> _fotos = new();
        readonly ConcurrentDictionary<string, ConcurrentDictionary<int, (JsonObject Datos, bool Procesada)>> _solicitudes = new();
        public ConcurrentDictionary<int, (int OrdenTrabajoId, byte[] Bytes)> FotosOt(string c) => _fotosOt.GetOrAdd(c, _ => new())!;
        public ConcurrentDictionary<int, JsonObject> Acciones(string c) => _acciones.GetOrAdd(c, _ => new());
        public ConcurrentDictionary<int, Foto> Fotos(string c) => _fotos.GetOrAdd(c, _ => new());
        public ConcurrentDictionary<int, (JsonObject Datos, bool Procesada)> Solicitudes(string c) => _solicitudes.GetOrAdd(c, _ => new());
    }
}
