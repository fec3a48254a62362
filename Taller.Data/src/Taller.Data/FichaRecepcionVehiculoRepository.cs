/*
 * Keeps one vehicle reception sheet per work order (OT) in the database and renders it as a PDF
 * the customer can take away. ObtenerPorOTAsync reads a sheet without change tracking.
 * GuardarAsync either inserts a new sheet or copies the incoming values onto the tracked stored
 * one, and it works out whether the customer's signature still covers what was changed; the caller
 * learns this through ResultadoGuardarFicha. GenerarPdfAsync loads the sheet with its work order,
 * vehicle and customer, then lays out header, equipment, damage, remarks and signature with
 * QuestPDF. It writes the file through EscrituraAtomica into the folder given by
 * TallerDbContext.FacturasFolder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Taller.Domain;

namespace Taller.Data
{
    /// <summary>
    /// Repositorio de las fichas de recepción/entrega del vehículo (inspección en
    /// recepción + firma del cliente + PDF a ficheros para que el cliente se lo lleve).
    /// Una ficha por OT (relación 1:1).
    /// </summary>
    public class FichaRecepcionVehiculoRepository
    {
        /// <summary>
        /// Context shared by every method; GuardarAsync relies on its change tracker to turn the
        /// field copies on the loaded sheet into an update.
        /// </summary>
        private TallerDbContext _db;

        /// <summary>
        /// The caller supplies the context and keeps ownership of it; the repository never disposes
        /// it.
        /// </summary>
        public FichaRecepcionVehiculoRepository(TallerDbContext db) { _db = db; }

        /// <summary>Ficha asociada a una OT, si existe.</summary>
        public async Task<FichaRecepcionVehiculo> ObtenerPorOTAsync(int ordenTrabajoId)
        {
            // AsNoTracking returns a detached copy, so editing it saves nothing until it goes back
            // through GuardarAsync, which finds the stored row again by OrdenTrabajoId. Returns
            // null when the work order has no sheet.
            return await _db.FichasRecepcionVehiculo.AsNoTracking()
                .FirstOrDefaultAsync(f => f.OrdenTrabajoId == ordenTrabajoId);
        }

        /// <summary>
        /// Resultado de guardar una ficha: la ficha guardada y si se anuló su firma.
        /// </summary>
        public record ResultadoGuardarFicha(FichaRecepcionVehiculo Ficha,
                                            bool FirmaAnulada);

        /// <summary>
        /// Guarda (insert/update) la ficha de una OT con su firma del cliente.
        /// </summary>
        public async Task<ResultadoGuardarFicha> GuardarAsync(FichaRecepcionVehiculo ficha)
        {
            // Tracked query, unlike the reads: the assignments below mark this entity as modified
            // so SaveChangesAsync issues an UPDATE. The lookup uses the work order id, not the
            // sheet id, which keeps the relation at one sheet per OT.
            var existente = await _db.FichasRecepcionVehiculo
                .FirstOrDefaultAsync(f => f.OrdenTrabajoId == ficha.OrdenTrabajoId);

            // Stays false on insert, since a new sheet has no earlier signature to invalidate.
            bool firmaAnulada = false;

            // Si no existía la ficha, se inserta la nueva sellando la fecha de
            // firma cuando llega una firma.
            if (existente == null)
            {
                // && binds tighter than ||, so a signature is present when the image has bytes or
                // the typed name is not blank.
                if (ficha.FirmaImagen != null && ficha.FirmaImagen.Length > 0 ||
                    !string.IsNullOrWhiteSpace(ficha.FirmaCliente))
                {
                    // A date the caller already set is kept; only a missing one is stamped with
                    // local time.
                    ficha.FechaFirma = ficha.FechaFirma ?? DateTime.Now;
                }
                _db.FichasRecepcionVehiculo.Add(ficha);
            }
            else
            {
                // Ficha existente: si había firma y el contenido firmado ha
                // cambiado mientras la firma (imagen y texto) sigue siendo la
                // misma, esa firma ya no respalda lo guardado y se anula.
                bool habiaFirma = (existente.FirmaImagen != null &&
                                     existente.FirmaImagen.Length > 0) ||
                                   !string.IsNullOrWhiteSpace(existente.FirmaCliente);
                // Compares the signed-content fingerprints of the stored sheet and the incoming
                // one, so any change in the fields that feed HuellaDeLoFirmado counts as a change
                // of signed content.
                bool contenidoFirmadoCambiado = existente.HuellaDeLoFirmado() != ficha.HuellaDeLoFirmado();

                // El flag `firmaAnulada` se propaga al llamante.
                bool imagenIgual = SonLaMismaFirma(existente.FirmaImagen, ficha.FirmaImagen);
                // Plain string equality, so null and an empty name count as different.
                bool textoIgual = existente.FirmaCliente == ficha.FirmaCliente;
                // Annuls only when all four hold. Example: stored sheet signed with image X,
                // incoming sheet with the same image X and name but different damage marks → true,
                // signature cleared. Same content → false. Image replaced by a new Y → false, and
                // Y is kept as a fresh signature.
                firmaAnulada = habiaFirma && contenidoFirmadoCambiado && imagenIgual && textoIgual;

                // Every inspection field is overwritten from the incoming sheet, including nulls;
                // no field keeps its stored value by default.
                existente.NivelCombustible = ficha.NivelCombustible;
                existente.KmEntrada = ficha.KmEntrada;
                existente.TieneAntena = ficha.TieneAntena;
                existente.TieneRadio = ficha.TieneRadio;
                existente.TieneRuedaRepuesto = ficha.TieneRuedaRepuesto;
                existente.TieneHerramienta = ficha.TieneHerramienta;
                existente.TieneDocumentacion = ficha.TieneDocumentacion;
                existente.TieneAlfombrillas = ficha.TieneAlfombrillas;
                existente.TieneEncendedor = ficha.TieneEncendedor;
                existente.DanioFrontalIzq = ficha.DanioFrontalIzq;
                existente.DanioFrontalDer = ficha.DanioFrontalDer;
                existente.DanioLateralIzq = ficha.DanioLateralIzq;
                existente.DanioLateralDer = ficha.DanioLateralDer;
                existente.DanioTraseroIzq = ficha.DanioTraseroIzq;
                existente.DanioTraseroDer = ficha.DanioTraseroDer;
                existente.DanioCapo = ficha.DanioCapo;
                existente.DanioCofre = ficha.DanioCofre;
                existente.DanioTecho = ficha.DanioTecho;
                existente.ObservacionesCliente = ficha.ObservacionesCliente;

                // Clearing name, image and date together means the sheet has no signature trace
                // until the customer signs again.
                if (firmaAnulada)
                {
                    existente.FirmaCliente = null;
                    existente.FirmaImagen = null;
                    existente.FechaFirma = null;
                }
                else
                {
                    // Contrato TRAZABLE de la firma:la fecha/hora solo se sella
                    // cuando llega una firma REAL (imagen o nombre tecleado).
                    existente.FirmaCliente = ficha.FirmaCliente;
                    // The incoming signature replaces the stored one as is, including when the
                    // incoming sheet has none.
                    existente.FirmaImagen = ficha.FirmaImagen;
                    // Same test as on insert: a non-empty image or a non-blank name.
                    var hayFirmaReal = (ficha.FirmaImagen != null && ficha.FirmaImagen.Length > 0)
                                       || !string.IsNullOrWhiteSpace(ficha.FirmaCliente);
                    // Unchanged signature keeps its original stamp (or gets now if it had none); a
                    // different signature gets now; no signature gets null. Example: signed at
                    // 10:00, saved again at 12:00 with the same image and name → stays 10:00.
                    existente.FechaFirma = hayFirmaReal
                        ? (imagenIgual && textoIgual ? (existente.FechaFirma ?? DateTime.Now) : DateTime.Now) : null;
                }

                // The returned result then holds the tracked stored entity, not the caller's
                // object.
                ficha = existente;
            }

            // One save covers both the insert and the update; on insert the store-generated key is
            // written back into ficha.
            await _db.SaveChangesAsync();
            // firmaAnulada lets the caller tell the user a new signature is needed.
            return new ResultadoGuardarFicha(ficha, firmaAnulada);
        }

        /// <summary>Compara dos imágenes de firma bit a bit (ambas null = iguales).</summary>
        private static bool SonLaMismaFirma(byte[] a, byte[] b)
        {
            // Two missing images are the same signature, which keeps unsigned or name-only sheets
            // from looking changed.
            if (a == null && b == null) return true;
            // A null image against an empty array returns false here, so such a pair counts as a
            // different signature.
            if (a == null || b == null) return false;
            // Byte-for-byte comparison over spans; arrays of different length are unequal.
            return a.AsSpan().SequenceEqual(b);
        }

        /// <summary>
        /// Genera el PDF de la ficha (recepción + entrega firmada) para que el cliente
        /// se lo lleve, y lo deja en la carpeta de facturas.
        /// </summary>
        public async Task<string> GenerarPdfAsync(int ordenTrabajoId, DatosTaller taller = null)
        {
            // The Include chain brings in the work order, vehicle and customer used in the header
            // and data block, in one read without tracking.
            var ficha = await _db.FichasRecepcionVehiculo.AsNoTracking()
                .Include(f => f.OrdenTrabajo)
                    .ThenInclude(ot => ot.Vehiculo)
                        .ThenInclude(v => v.Cliente)
                .FirstOrDefaultAsync(f => f.OrdenTrabajoId == ordenTrabajoId);
            // A work order without a sheet cannot be printed; the caller gets an exception, not a
            // null path.
            if (ficha == null) throw new InvalidOperationException("Ficha no encontrada.");

            // Sets QuestPDF's process-wide license setting before any document is built.
            QuestPDF.Settings.License = LicenseType.Community;

            var carpeta = TallerDbContext.FacturasFolder();
            // The name carries the OT number and the time to the minute, e.g. OT 57 at 14:05 gives
            // FichaRecepcion_OT57_<date>_1405.pdf; two calls in the same minute build the same
            // path.
            var rutaPdf = Path.Combine(carpeta,
                $"FichaRecepcion_OT{ordenTrabajoId}_{DateTime.Now:yyyyMMdd_HHmm}.pdf");

            // Null-conditional access lets a sheet with a missing work order, vehicle or customer
            // still render, with blanks or dashes.
            var ot = ficha.OrdenTrabajo;
            var veh = ot?.Vehiculo;
            var cli = veh?.Cliente;

            // Building and rendering the document is synchronous, so it runs on a pool thread to
            // keep the caller's thread free.
            await Task.Run(() =>
            {
                // The document is written to the path the callback receives, not to rutaPdf
                // directly.
                EscrituraAtomica.Generar(rutaPdf, temporalPdf =>
                {
                    Document.Create(doc =>
                    {
                        doc.Page(page =>
                        {
                            page.Margin(30);
                            page.Header().Column(h =>
                            {
                                h.Item().Row(row =>
                                {
                                    row.RelativeItem().Column(c =>
                                    {
                                        // Workshop data is optional; without it the header column
                                        // is left empty and only the title and date show.
                                        if (taller != null)
                                        {
                                            c.Item().Text(taller.Nombre).Bold().FontSize(14);
                                            if (!string.IsNullOrWhiteSpace(taller.NifCif))
                                                c.Item().Text($"NIF/CIF: {taller.NifCif}").FontSize(9);
                                            if (!string.IsNullOrWhiteSpace(taller.Direccion))
                                                c.Item().Text(taller.Direccion).FontSize(9);
                                            if (!string.IsNullOrWhiteSpace(taller.Telefono))
                                                c.Item().Text($"Tel: {taller.Telefono}").FontSize(9);
                                        }
                                    });
                                });
                                h.Item().PaddingTop(6)
                                    .Text("FICHA DE RECEPCIÓN DEL VEHÍCULO")
                                    .Bold().FontSize(16).FontColor(Colors.Grey.Darken2);
                                // Shows the sheet's creation date, not the signature date.
                                h.Item()
                                    .Text($"Fecha: {ficha.FechaCreacion:dd/MM/yyyy}  ·  OT #{ordenTrabajoId}")
                                    .FontSize(10).FontColor(Colors.Grey.Medium);
                            });

                            page.Content().PaddingTop(12).Column(col =>
                            {
                                // Datos vehículo / cliente
                                col.Item().Row(row =>
                                {
                                    row.RelativeItem().Column(c =>
                                    {
                                        c.Item().Text("Vehículo").Bold().FontSize(10);
                                        c.Item().Text($"{veh?.Marca} {veh?.Modelo}  {veh?.Matricula}").FontSize(11);
                                        // A missing mileage prints a dash instead of an empty
                                        // value.
                                        c.Item().Text($"Km entrada: {ficha.KmEntrada?.ToString() ?? "—"}").FontSize(10);
                                        c.Item().Text($"Combustible: {ficha.NivelCombustible}").FontSize(10);
                                    });
                                    row.RelativeItem().Column(c =>
                                    {
                                        c.Item().Text("Cliente").Bold().FontSize(10);
                                        c.Item().Text(cli?.Nombre ?? "—").FontSize(11);
                                        if (!string.IsNullOrWhiteSpace(cli?.Telefono))
                                            c.Item().Text($"Tel: {cli.Telefono}").FontSize(10);
                                        // The typed signature name appears here; the drawn image
                                        // goes in the signature block below.
                                        if (!string.IsNullOrWhiteSpace(ficha.FirmaCliente))
                                            c.Item().Text($"Firma: {ficha.FirmaCliente}").FontSize(10);
                                    });
                                });

                                // Dotación
                                col.Item().PaddingTop(12).Text("Dotación del vehículo").Bold().FontSize(11);
                                col.Item().PaddingTop(4).Row(row =>
                                {
                                    // Four checks per row, each taking an equal relative width.
                                    Check("Antena radio", ficha.TieneAntena, row);
                                    Check("Radio / GPS", ficha.TieneRadio, row);
                                    Check("Rueda repuesto", ficha.TieneRuedaRepuesto, row);
                                    Check("Herramienta", ficha.TieneHerramienta, row);
                                });
                                col.Item().PaddingTop(2).Row(row =>
                                {
                                    Check("Documentación", ficha.TieneDocumentacion, row);
                                    Check("Alfombrillas", ficha.TieneAlfombrillas, row);
                                    Check("Encendedor", ficha.TieneEncendedor, row);
                                    // Empty filler cell so the three checks of this row line up
                                    // with the four columns above.
                                    row.RelativeItem();
                                });

                                // Daños
                                col.Item().PaddingTop(12).Text("Estado exterior (zonas con daños marcadas)").Bold().FontSize(11);
                                col.Item().PaddingTop(4).Row(row =>
                                {
                                    // Damage zones go three per row: front, sides, rear, each with
                                    // its matching top zone.
                                    Danio("Frontal Izq.", ficha.DanioFrontalIzq, row);
                                    Danio("Frontal Der.", ficha.DanioFrontalDer, row);
                                    Danio("Capó", ficha.DanioCapo, row);
                                });
                                col.Item().PaddingTop(2).Row(row =>
                                {
                                    Danio("Lateral Izq.", ficha.DanioLateralIzq, row);
                                    Danio("Lateral Der.", ficha.DanioLateralDer, row);
                                    Danio("Techo", ficha.DanioTecho, row);
                                });
                                col.Item().PaddingTop(2).Row(row =>
                                {
                                    Danio("Trasero Izq.", ficha.DanioTraseroIzq, row);
                                    Danio("Trasero Der.", ficha.DanioTraseroDer, row);
                                    Danio("Maletero/Cofre", ficha.DanioCofre, row);
                                });

                                // The remarks heading appears only when there is text to show.
                                if (!string.IsNullOrWhiteSpace(ficha.ObservacionesCliente))
                                {
                                    col.Item().PaddingTop(12).Text("Observaciones del cliente").Bold().FontSize(11);
                                    col.Item().PaddingTop(4).Text(ficha.ObservacionesCliente).FontSize(10);
                                }

                                // Firma
                                col.Item().PaddingTop(24).Row(row =>
                                {
                                    row.RelativeItem().Column(c =>
                                    {
                                        // An empty image array is treated like no image and leaves
                                        // a blank line to sign on paper.
                                        if (ficha.FirmaImagen != null && ficha.FirmaImagen.Length > 0)
                                        {
                                            c.Item().Height(50).Image(ficha.FirmaImagen).FitArea();
                                        }
                                        else
                                        {
                                            c.Item().BorderBottom(1).PaddingBottom(2).Text(string.Empty);
                                        }
                                        c.Item().Text("Firma del cliente / taller").FontSize(9).FontColor(Colors.Grey.Medium);
                                    });
                                    // Fixed gap of 40 points between the signature and date
                                    // columns.
                                    row.ConstantItem(40);
                                    row.RelativeItem().Column(c =>
                                    {
                                        c.Item().BorderBottom(1).PaddingBottom(2)
                                            .Text(ficha.FechaFirma?.ToString("dd/MM/yyyy HH:mm") ?? string.Empty).FontSize(10);
                                        c.Item().Text("Fecha y hora de la firma").FontSize(9).FontColor(Colors.Grey.Medium);
                                    });
                                });
                            });
                        });
                    }).GeneratePdf(temporalPdf);
                });
            });

            // The final path is returned, not the temporary one given to the callback.
            return rutaPdf;
        }

        /// <summary>
        /// Adds one equal-width cell with a ticked or empty box before the label.
        /// </summary>
        private static void Check(string label, bool val, RowDescriptor row)
            => row.RelativeItem().Text((val ? "☑" : "☐") + " " + label).FontSize(10);

        /// <summary>
        /// A marked zone prints a warning sign in red; an unmarked one prints OK in green.
        /// </summary>
        private static void Danio(string label, bool val, RowDescriptor row)
            => row.RelativeItem().Text((val ? "⚠ " : "OK ") + label).FontSize(10).FontColor(val ? Colors.Red.Medium : Colors.Green.Darken2);
    }
}
