/*
 * Generates PDFs and reads them back with PdfPig, checking page text and images. One test covers
 * an invoice built from a single free line for a new client. The other covers an 80-row table that
 * must continue on a second page with its header repeated. Each test deletes its files in finally,
 * so a failed assertion still cleans up.
 */
using Taller.Data;
using Taller.Domain;
using UglyToad.PdfPig;

namespace Taller.Tests.Pdf;

// La factura de la prueba y las de MensajesTests son la primera de su base: su PDF tiene el mismo nombre
// en la carpeta de facturas. No corren a la vez.
[Collection("Facturas en PDF")]
public class PdfTests
{
    /// <summary>
    /// Joins a page's words with spaces, so assertions can match phrases that span several words;
    /// the page number is 1-based.
    /// </summary>
    private static string TextoDe(PdfDocument pdf, int pagina) =>
        string.Join(" ", pdf.GetPage(pagina).GetWords().Select(w => w.Text));

    [Fact]
    public async Task El_PDF_de_la_factura_lleva_numero_cliente_total_y_QR()
    {
        using var bd = new BaseDePrueba();
        using var db = bd.Crear();
        var cliente = await new ClienteRepository(db).CrearAsync(new Cliente { Nombre = "Ana Pérez Núñez", NifCif = "12345678Z" });
        var movimientos = new MovimientoStockRepository(db);
        var repo = new FacturaRepository(db, new OrdenTrabajoRepository(db, movimientos), movimientos);
        // No orders are passed; the invoice is built from the one line, 2 × 45.50.
        var factura = await repo.CrearDesdeOrdenesAsync([], cliente.Id, null,
            [new LineaFactura { Descripcion = "Cambio de aceite y filtro", Cantidad = 2, PrecioUnitario = 45.50m }],
            FormaPago.Tarjeta, null, 0m, "prueba", "B12345678");

        var ruta = await repo.GenerarPdfAsync(factura.Id);
        try
        {
            using var pdf = PdfDocument.Open(ruta);
            var texto = TextoDe(pdf, 1);
            Assert.Contains(factura.Numero, texto);
            Assert.Contains("Ana Pérez Núñez", texto);
            Assert.Contains($"TOTAL: {factura.Total:0.00} €", texto);
            Assert.NotEmpty(pdf.GetPage(1).GetImages()); // el QR Veri*Factu (PNG de 1 bit de QRCoder)
        }
        finally
        {
            File.Delete(ruta);
            // The QR image is a separate file whose path is in CodigoQR, so it is removed too.
            File.Delete(factura.CodigoQR!);
        }
    }

    [Fact]
    public void Una_tabla_larga_sigue_en_otra_pagina_con_su_cabecera()
    {
        using var bd = new BaseDePrueba();
        using var db = bd.Crear();
        // Rows 0001BCD to 0080BCD; the test expects exactly two pages, with the last row on page 2
        // below a repeated header.
        var filas = Enumerable.Range(1, 80).Select(i => new[] { $"{i:0000}BCD", "Seat León", $"{i * 10} €" }).ToList();

        var ruta = new InformesRepository(db).GenerarPdfTabla("Vehículos", ["Matrícula", "Modelo", "Importe"], filas, "prueba_tabla");
        try
        {
            using var pdf = PdfDocument.Open(ruta);
            Assert.Equal(2, pdf.NumberOfPages);
            Assert.Contains("Matrícula", TextoDe(pdf, 2));
            Assert.Contains("0080BCD", TextoDe(pdf, 2));
        }
        finally
        {
            File.Delete(ruta);
        }
    }
}
