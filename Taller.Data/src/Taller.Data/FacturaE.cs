/*
 * Builds a Facturae 3.2.2 XML invoice from a Factura and the workshop's own details, returning it
 * as text. Generar assembles the whole tree in one expression: a file header with batch totals,
 * the seller and buyer parties, and a single invoice with a tax breakdown, totals, lines and one
 * payment instalment. Helper methods build the party blocks, and Fmt gives every amount the same
 * invariant two-decimal text. EsEmpresa picks between a legal-entity block and an individual block
 * for the buyer.
 */
using System.Globalization;
using System.Xml.Linq;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Generador de Facturae 3.2.2 (FACe / factura electrónica obligatoria en la
/// contratación pública).
/// </summary>
public static class FacturaEGenerator
{
    /// <summary>
    /// Declared on the root under the "fe" prefix through an xmlns attribute.
    /// </summary>
    private const string NS = "http://www.facturae.es/Facturae/2014/v3.2.2/Facturae";
    private const string SCHEMA_VERSION = "3.2.2";

    /// <summary>
    /// Reads only the invoice and workshop data and changes neither. The batch identifier embeds
    /// DateTime.Now, so two calls made in different seconds give different text for the same
    /// invoice. Lines are emitted sorted by Orden. A null FechaVencimiento makes the instalment due
    /// on the issue date.
    /// </summary>
    public static string Generar(Factura factura, DatosTaller taller)
    {
        XNamespace xe = XNamespace.None;
        // Each breakdown entry becomes one Tax element under the invoice-level TaxesOutputs,
        // carrying its rate, taxable base and quota as given by Desglosar.
        var desgloses = Impuestos.Desglosar(factura.Lineas, factura.PorcentajeIVA)
            .Select(d => (d.Tipo, d.BaseImponible, d.Cuota)).ToList();

        // Maps the payment form to a payment-means code; any value not listed, including new enum
        // members, falls through to "01".
        string medioPago = factura.FormaPago switch
        { FormaPago.Transferencia => "04", FormaPago.Domiciliado => "05", FormaPago.Tarjeta => "09", _ => "01" };
        // Rectificativa gives FR as the document type and OR as the class; every other TipoFactura
        // gives FC and OO.
        string clase = factura.TipoFactura == TipoFactura.Rectificativa ? "FR" : "FC";
        string invoiceClass = factura.TipoFactura == TipoFactura.Rectificativa ? "OR" : "OO";

        // The batch header reports factura.Total as its total, outstanding and executable amounts,
        // consistent with InvoicesCount being 1.
        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XElement(XNamespace.Get(NS) + "Facturae",
                new XAttribute(XNamespace.Xmlns + "fe", NS),
                new XElement(xe + "FileHeader",
                    new XElement(xe + "SchemaVersion", SCHEMA_VERSION),
                    new XElement(xe + "Modality", "I"),
                    new XElement(xe + "InvoiceIssuerType", "SE"),
                    new XElement(xe + "Batch",
                        new XElement(xe + "BatchIdentifier", $"{factura.Numero}-{DateTime.Now:yyyyMMddHHmmss}"),
                        new XElement(xe + "InvoicesCount", "1"),
                        new XElement(xe + "TotalInvoicesAmount", new XElement(xe + "TotalAmount", Fmt(factura.Total))),
                        new XElement(xe + "TotalOutstandingAmount", new XElement(xe + "TotalAmount", Fmt(factura.Total))),
                        new XElement(xe + "TotalExecutableAmount", new XElement(xe + "TotalAmount", Fmt(factura.Total))),
                        new XElement(xe + "InvoiceCurrencyCode", "EUR"))),
                new XElement(xe + "Parties",
                    SellerParty(xe, taller),
                    BuyerParty(xe, factura.Cliente)),
                new XElement(xe + "Invoices",
                    new XElement(xe + "Invoice",
                        new XElement(xe + "InvoiceHeader",
                            new XElement(xe + "InvoiceNumber", factura.Numero),
                            new XElement(xe + "InvoiceSeriesCode", ""),
                            new XElement(xe + "InvoiceDocumentType", clase),
                            new XElement(xe + "InvoiceClass", invoiceClass)),
                        new XElement(xe + "InvoiceIssueData",
                            new XElement(xe + "IssueDate", factura.FechaEmision.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                            new XElement(xe + "InvoiceCurrencyCode", "EUR"),
                            new XElement(xe + "TaxCurrencyCode", "EUR"),
                            new XElement(xe + "LanguageName", "es")),
                        new XElement(xe + "TaxesOutputs",
                            desgloses.Select(g => new XElement(xe + "Tax",
                                new XElement(xe + "TaxTypeCode", "01"),
                                new XElement(xe + "TaxRate", Fmt(g.Tipo)),
                                new XElement(xe + "TaxableBase", new XElement(xe + "TotalAmount", Fmt(g.BaseImponible))),
                                new XElement(xe + "TaxAmount", new XElement(xe + "TotalAmount", Fmt(g.Cuota)))))),
                        new XElement(xe + "InvoiceTotals",
                            new XElement(xe + "TotalGrossAmount", Fmt(factura.Subtotal)),
                            new XElement(xe + "TotalGeneralDiscounts", "0.00"),
                            new XElement(xe + "TotalGeneralSurcharges", "0.00"),
                            new XElement(xe + "TotalGrossAmountBeforeTaxes", Fmt(factura.Subtotal)),
                            new XElement(xe + "TotalTaxOutputs", Fmt(factura.TotalIVA)),
                            new XElement(xe + "TotalTaxesWithheld", Fmt(factura.TotalIRPF)),
                            new XElement(xe + "InvoiceTotal", Fmt(factura.Total)),
                            new XElement(xe + "TotalOutstandingAmount", Fmt(factura.Total)),
                            new XElement(xe + "TotalExecutableAmount", Fmt(factura.Total))),
                        new XElement(xe + "Items",
                            factura.Lineas.OrderBy(l => l.Orden).Select(l =>
                            {
                                // A line's own rate overrides the invoice rate only when it is
                                // set; a null TipoIVALinea inherits PorcentajeIVA.
                                decimal tipoLinea = l.TipoIVALinea ?? factura.PorcentajeIVA;
                                // The quota is rounded per line and separately from Desglosar.
                                // Math.Round uses banker's rounding by default, so a subtotal of
                                // 33.33 at 21 gives 6.9993 and becomes 7.00, while 0.25 at 10
                                // gives 0.025 and becomes 0.02.
                                decimal cuotaLinea = Math.Round(l.Subtotal * tipoLinea / 100, 2);
                                return new XElement(xe + "InvoiceLine",
                                    new XElement(xe + "ItemDescription", l.Descripcion),
                                    new XElement(xe + "Quantity", Fmt(l.Cantidad)),
                                    new XElement(xe + "UnitOfMeasure", "01"),
                                    new XElement(xe + "UnitPriceWithoutTax", Fmt(l.PrecioUnitario)),
                                    new XElement(xe + "TotalCost", Fmt(l.Cantidad * l.PrecioUnitario)),
                                    new XElement(xe + "GrossAmount", Fmt(l.Subtotal)),
                                    new XElement(xe + "TaxesOutputs",
                                        new XElement(xe + "Tax",
                                            new XElement(xe + "TaxTypeCode", "01"),
                                            new XElement(xe + "TaxRate", Fmt(tipoLinea)),
                                            new XElement(xe + "TaxableBase", new XElement(xe + "TotalAmount", Fmt(l.Subtotal))),
                                            new XElement(xe + "TaxAmount", new XElement(xe + "TotalAmount", Fmt(cuotaLinea))))),
                                    new XElement(xe + "LineItemPeriod",
                                        new XElement(xe + "StartDate", factura.FechaEmision.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                                        new XElement(xe + "EndDate", factura.FechaEmision.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
                            })),
                        new XElement(xe + "PaymentDetails",
                            new XElement(xe + "Installment",
                                new XElement(xe + "InstallmentDueDate",
                                    (factura.FechaVencimiento ?? factura.FechaEmision).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                                new XElement(xe + "InstallmentAmount", Fmt(factura.Total)),
                                new XElement(xe + "PaymentMeans", medioPago)))))));
        // XDocument.ToString leaves out the XML declaration, so it is prepended here on its own
        // line.
        return doc.Declaration?.ToString() + Environment.NewLine + doc.ToString();
    }

    /// <summary>
    /// The seller is always written as a resident legal entity, with its phone and email both
    /// passed to ContactDetails.
    /// </summary>
    private static XElement SellerParty(XNamespace xe, DatosTaller taller) => new(xe + "SellerParty",
        new XElement(xe + "TaxIdentification",
            new XElement(xe + "PersonTypeCode", "J"),
            new XElement(xe + "ResidenceTypeCode", "R"),
            new XElement(xe + "TaxIdentificationNumber", taller.NifCif ?? "00000000T")),
        new XElement(xe + "LegalEntity",
            new XElement(xe + "CorporateName", taller.Nombre),
            DomicilioFiscal(xe, taller.Direccion),
            ContactDetails(xe, taller.Telefono, taller.Email)));

    /// <summary>
    /// EsEmpresa is evaluated twice on the same NIF, so the person type code and the chosen block
    /// always agree: J goes with LegalEntity and F with Individual. A null cliente counts as an
    /// individual and is named "Cliente".
    /// </summary>
    private static XElement BuyerParty(XNamespace xe, Cliente? cliente) => new(xe + "BuyerParty",
        new XElement(xe + "TaxIdentification",
            new XElement(xe + "PersonTypeCode", EsEmpresa(cliente?.NifCif) ? "J" : "F"),
            new XElement(xe + "ResidenceTypeCode", "R"),
            new XElement(xe + "TaxIdentificationNumber", cliente?.NifCif ?? "00000000T")),
        EsEmpresa(cliente?.NifCif)
            ? new XElement(xe + "LegalEntity",
                new XElement(xe + "CorporateName", cliente?.Nombre ?? "Particular"),
                DomicilioFiscal(xe, cliente?.Direccion),
                ContactDetails(xe, null, cliente?.Email))
            : new XElement(xe + "Individual",
                NombreDesglosado(xe, cliente?.Nombre),
                DomicilioFiscal(xe, cliente?.Direccion),
                ContactDetails(xe, null, cliente?.Email)));

    /// <summary>
    /// Only the street text comes from the data, and a null address becomes an empty string. Post
    /// code, town and province are fixed values and the country is always ESP.
    /// </summary>
    private static XElement DomicilioFiscal(XNamespace xe, string? direccion) => new(xe + "AddressInSpain",
        new XElement(xe + "Address", direccion ?? ""),
        new XElement(xe + "PostCode", "00000"),
        new XElement(xe + "Town", ""),
        new XElement(xe + "Province", ""),
        new XElement(xe + "CountryCode", "ESP"));

    /// <summary>
    /// XElement skips null content, so a missing phone or email is simply left out; with both null
    /// the element is written empty.
    /// </summary>
    private static XElement ContactDetails(XNamespace xe, string? tel, string? email) => new(xe + "ContactDetails",
        tel != null ? new XElement(xe + "Telephone", tel) : null,
        email != null ? new XElement(xe + "ElectronicMail", email) : null);

    private static XElement NombreDesglosado(XNamespace xe, string? nombreCompleto)
    {
        // Splits at the first space only: "Ana María López" gives Name text "Ana" and a
        // FirstSurname element holding "María López". A single word leaves FirstSurname empty, and
        // a leading space makes the Name text empty.
        var partes = (nombreCompleto ?? "Cliente").Split(' ', 2);
        return new XElement(xe + "Name",
            partes[0],
            new XElement(xe + "FirstSurname", partes.Length > 1 ? partes[1] : ""));
    }

    // Heurística sencilla: CIF empresarial suele empezar por letra válida
    // (A-H, J, N, P, Q, R, S, U, V, W); los NIF personales por dígito/Y/Z/X.
    private static bool EsEmpresa(string? nif)
        => nif is { Length: > 0 } && "ABCDEFGHJNPQRSUVW".Contains(char.ToUpper(nif[0]));

    /// <summary>
    /// Uses the invariant culture so the decimal separator is always a period, and always writes
    /// two decimals: 21m becomes "21.00".
    /// </summary>
    private static string Fmt(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);
}
