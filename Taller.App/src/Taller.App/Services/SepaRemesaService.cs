/*
 * Builds a SEPA direct debit file in the pain.008.001.02 XML schema from invoice, client and
 * amount triples. GenerarPain008 first validates every debit through ComprobarQueSePuedeAdeudar,
 * which collects all problems before throwing a single SepaRemesaException. Only when nothing is
 * wrong does it write the group header with the totals and then one PmtInf block per debit through
 * BuildPmtInf. BuildPmtInf reads IBAN, mandate and signature date without null checks, so it
 * depends on that validation running first.
 */
using System.Xml.Linq;
using Taller.Domain;

namespace Taller.App.Services;

/// <summary>
/// Acreedor: tu empresa, a quien el banco del cliente autoriza a cobrarle.
/// </summary>
public record SepaCreditor(
    string Nombre,
    string IBAN,
    string BIC,
    string CreditorId);

/// <summary>
/// Raised only when validation finds problems; its message already lists them in Spanish, together
/// with the hint to correct the client record.
/// </summary>
public class SepaRemesaException : Exception
{
    public SepaRemesaException(string mensaje) : base(mensaje) { }
}

public class SepaRemesaService
{
    // Esquema de adeudos directos pain.008.001.02.
    private static readonly XNamespace Ns = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";

    public string GenerarPain008(
        SepaCreditor acreedor,
        IEnumerable<(Factura Factura, Cliente Cliente, decimal ImporteRemesable)> adeudos,
        DateTime fechaCobro)
    {
        // Materialised once, because validation, Sum, Count and the Select below all walk the same
        // list.
        var lista = adeudos.ToList();
        ComprobarQueSePuedeAdeudar(lista);

        // MsgId comes from local time to the second, in the form TALLER-yyyyMMddHHmmss.
        var idMensaje = $"TALLER-{DateTime.Now:yyyyMMddHHmmss}";
        // CtrlSum is the sum of the amounts and NbOfTxs is the count. For example, debits of
        // 10.00, 25.50 and 4.50 give NbOfTxs 3 and CtrlSum "40.00". F2 with the invariant culture
        // writes a dot even on machines set to a comma culture.
        var total = lista.Sum(a => a.ImporteRemesable);
        var numeroAdeudos = lista.Count;

        // The header comes first, then one PmtInf per debit, in the order of the input list.
        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XElement(Ns + "Document",
                new XElement(Ns + "CstmrDrctDbtInitn",
                    new XElement(Ns + "GrpHdr",
                        new XElement(Ns + "MsgId", idMensaje),
                        new XElement(Ns + "CreDtTm", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")),
                        new XElement(Ns + "NbOfTxs", numeroAdeudos),
                        new XElement(Ns + "CtrlSum", total.ToString("F2",
                            System.Globalization.CultureInfo.InvariantCulture)),
                        new XElement(Ns + "InitgPty",
                            new XElement(Ns + "Nm", acreedor.Nombre))),
                    lista.Select((a, i) => BuildPmtInf(acreedor, a.Factura, a.Cliente,
                        a.ImporteRemesable, fechaCobro, i + 1)))));

        return doc.ToString();
    }

    private static void ComprobarQueSePuedeAdeudar(
        List<(Factura Factura, Cliente Cliente, decimal ImporteRemesable)> adeudos)
    {
        var problemas = new List<string>();

        foreach (var (factura, cliente, importe) in adeudos)
        {
            // A blank name falls back to the client id, so every problem line still points to a
            // record.
            var nombre = string.IsNullOrWhiteSpace(cliente.Nombre)
                ? $"cliente #{cliente.Id}" : cliente.Nombre;

            // else-if keeps a missing IBAN from also being reported as invalid.
            if (string.IsNullOrWhiteSpace(cliente.IBAN))
                problemas.Add($"{nombre}: sin IBAN.");
            else if (!ValidadorIban.EsValido(cliente.IBAN))
                problemas.Add($"{nombre}: el IBAN no es válido.");

            if (string.IsNullOrWhiteSpace(cliente.MandatoSEPA))
                problemas.Add($"{nombre}: sin referencia de mandato SEPA.");

            // The signature date must exist and must not be later than today; a date earlier today
            // passes.
            if (cliente.FechaMandatoSEPA is null)
                problemas.Add($"{nombre}: falta la FECHA de firma del mandato — es la prueba de que autorizó el cargo, y no se puede inventar.");
            else if (cliente.FechaMandatoSEPA > DateTime.Today)
                problemas.Add($"{nombre}: la fecha de firma del mandato está en el futuro.");

            // Zero or negative amounts are rejected, and the message names the invoice.
            if (importe <= 0)
                problemas.Add($"{nombre}: importe de {importe:0.00} € (factura {factura.Numero}).");
        }

        // At most 15 problems are listed. For example, 20 problems give 15 lines plus "… y 5
        // más.".
        if (problemas.Count > 0)
            throw new SepaRemesaException(
                "No se puede generar la remesa: hay adeudos con datos incompletos. " +
                "Corrígelos en la ficha del cliente y vuelve a intentarlo.\n\n" +
                string.Join("\n", problemas.Take(15)) +
                (problemas.Count > 15 ? $"\n… y {problemas.Count - 15} más." : ""));
    }

    // Un bloque PmtInf por cada adeudo, no uno con todos: así cada cliente
    // tiene su propio bloque de información de pago y, si un día se devuelve
    // uno concreto por impagado, se identifica solo.
    private XElement BuildPmtInf(SepaCreditor acreedor, Factura factura, Cliente cliente,
        decimal importe, DateTime fechaCobro, int seq)
    {
        // Uses the invoice number, or the invoice Id when the number is null. The same value also
        // feeds PmtInfId with a "-PI" suffix and the remittance text.
        var endToEndId = $"FACT-{factura.Numero ?? factura.Id.ToString()}";
        // These reads are non-null here because validation rejected clients without IBAN, mandate
        // or signature date.
        var mandato = cliente.MandatoSEPA!;
        // Spaces are removed and letters are uppercased, so "es12 3456" becomes "ES123456".
        var ibanCliente = cliente.IBAN!.Replace(" ", "").ToUpperInvariant();
        var fechaMandato = cliente.FechaMandatoSEPA!.Value.ToString("yyyy-MM-dd");

        // Each block carries NbOfTxs 1 and a CtrlSum equal to its own amount, so the block sums
        // add up to the header CtrlSum. The sequence type is always RCUR, the scheme is CORE, and
        // the debtor's bank is given as NOTPROVIDED rather than a BIC.
        return new XElement(Ns + "PmtInf",
            new XElement(Ns + "PmtInfId", $"{endToEndId}-PI"),
            new XElement(Ns + "PmtMtd", "DD"),
            new XElement(Ns + "NbOfTxs", "1"),
            new XElement(Ns + "CtrlSum", importe.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)),
            new XElement(Ns + "PmtTpInf",
                new XElement(Ns + "SvcLvl", new XElement(Ns + "Cd", "SEPA")),
                new XElement(Ns + "LclInstrm", new XElement(Ns + "Cd", "CORE")),
                new XElement(Ns + "SeqTp", "RCUR")),
            new XElement(Ns + "ReqdColltnDt", fechaCobro.ToString("yyyy-MM-dd")),
            new XElement(Ns + "Cdtr",
                new XElement(Ns + "Nm", acreedor.Nombre)),
            new XElement(Ns + "CdtrAcct",
                new XElement(Ns + "Id", new XElement(Ns + "IBAN", acreedor.IBAN))),
            new XElement(Ns + "CdtrAgt",
                new XElement(Ns + "FinInstnId", new XElement(Ns + "BIC", acreedor.BIC))),
            new XElement(Ns + "CdtrSchmeId",
                new XElement(Ns + "Id",
                    new XElement(Ns + "PrvtId",
                        new XElement(Ns + "Othr",
                            new XElement(Ns + "Id", acreedor.CreditorId),
                            new XElement(Ns + "SchmeNm",
                                new XElement(Ns + "Prtry", "SEPA")))))),
            new XElement(Ns + "DrctDbtTxInf",
                new XElement(Ns + "PmtId",
                    new XElement(Ns + "EndToEndId", endToEndId)),
                new XElement(Ns + "InstdAmt",
                    new XAttribute("Ccy", "EUR"),
                    importe.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)),
                new XElement(Ns + "DrctDbtTx",
                    new XElement(Ns + "MndtRltdInf",
                        new XElement(Ns + "MndtId", mandato),
                        new XElement(Ns + "DtOfSgntr", fechaMandato))),
                new XElement(Ns + "DbtrAgt",
                    new XElement(Ns + "FinInstnId",
                        new XElement(Ns + "Othr", new XElement(Ns + "Id", "NOTPROVIDED")))),
                new XElement(Ns + "Dbtr",
                    new XElement(Ns + "Nm", cliente.Nombre)),
                new XElement(Ns + "DbtrAcct",
                    new XElement(Ns + "Id", new XElement(Ns + "IBAN", ibanCliente))),
                new XElement(Ns + "RmtInf",
                    new XElement(Ns + "Ustrd", $"Factura {factura.Numero ?? factura.Id.ToString()}"))));
    }
}
