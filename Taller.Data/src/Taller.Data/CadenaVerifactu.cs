using Microsoft.EntityFrameworkCore;

namespace Taller.Data;

/// <summary>
/// Lee (solo lectura) la cadena de huellas verifactu: el último eslabón, para encadenar la
/// huella de la siguiente factura, y la cadena completa, para verificar su integridad.
/// </summary>
public static class CadenaVerifactu
{
    /// <summary>
    /// Devuelve el <em>tip</em> de la cadena verifactu (la última huella emitida, comparando
    /// el eslabón de las facturas y el de las anulaciones por número de orden de la cadena),
    /// o <c>null</c> si todavía no se ha emitido ninguna factura.
    /// </summary>
    public static async Task<EslabonCadena?> ObtenerTipAsync(TallerDbContext db)
    {
        // Only non-historical invoices with a hash can become the tip. This filter is what makes
        // the null-forgiving HashActual below hold.
        var ultimaFactura = await db.Facturas.AsNoTracking()
            .Where(f => !f.EsHistorica && f.HashActual != null)
            .OrderByDescending(f => f.SecuenciaCadena)
            .Select(f => new { f.HashActual, f.Numero, f.FechaEmision, f.SecuenciaCadena })
            .FirstOrDefaultAsync();

        var ultimaAnulacion = await db.RegistrosAnulacion.AsNoTracking()
            .OrderByDescending(r => r.SecuenciaCadena)
            .Select(r => new
            {
                r.Huella,
                r.NumSerieFacturaAnulada,
                r.FechaExpedicionFacturaAnulada,
                r.SecuenciaCadena
            })
            .FirstOrDefaultAsync();

        var eslabonFactura = ultimaFactura == null
            ? null
            : new EslabonCadena(ultimaFactura.HashActual!, ultimaFactura.Numero, ultimaFactura.FechaEmision,
                ultimaFactura.SecuenciaCadena);

        var eslabonAnulacion = ultimaAnulacion == null
            ? null
            : new EslabonCadena(ultimaAnulacion.Huella, ultimaAnulacion.NumSerieFacturaAnulada,
                ultimaAnulacion.FechaExpedicionFacturaAnulada, ultimaAnulacion.SecuenciaCadena);

        // El tip es el eslabón con mayor número de orden de la cadena (facturas y anulaciones lo comparten).
        if (eslabonFactura == null) return eslabonAnulacion;
        if (eslabonAnulacion == null) return eslabonFactura;
        // When both sequence numbers are equal, the strict comparison keeps the invoice link.
        return eslabonAnulacion.Secuencia > eslabonFactura.Secuencia ? eslabonAnulacion : eslabonFactura;
    }

    /// <summary>
    /// Obtiene toda la cadena de huellas verifactu (facturas y registros de anulación)
    /// ordenada por la posición en la cadena (el número de orden compartido).
    /// Es la base de la verificación de integridad.
    /// </summary>
    public static async Task<List<EslabonVerificacion>> ObtenerCadenaOrdenadaAsync(TallerDbContext db)
    {
        // Unlike the tip query, invoices without a hash are kept here, so the check below reports
        // them instead of skipping them.
        var facturas = await db.Facturas.AsNoTracking()
            .Where(f => !f.EsHistorica)
            .OrderBy(f => f.SecuenciaCadena).ThenBy(f => f.Id)
            .Select(f => new EslabonVerificacion(f.Numero, f.HashActual, f.HashAnterior, f.SecuenciaCadena))
            .ToListAsync();

        var anulaciones = await db.RegistrosAnulacion.AsNoTracking()
            .OrderBy(r => r.SecuenciaCadena)
            .Select(r => new EslabonVerificacion(
                "ANULA-" + r.NumSerieFacturaAnulada, r.Huella, r.HuellaAnterior, r.SecuenciaCadena))
            .ToListAsync();

        // OrderBy is stable, so with equal Secuencia the invoices stay ahead of the cancellations
        // and keep their Id order. For example, invoice 5 and cancellation 5 come out as the
        // invoice, then the cancellation.
        return facturas.Concat(anulaciones).OrderBy(e => e.Secuencia).ToList();
    }

    /// <summary>
    /// Verifica la <strong>integridad</strong> de la cadena verifactu: que recorriendo los
    /// eslabones ordenados, cada uno apunta a la huella del anterior (la cadena no se ha
    /// roto por un borrado o una modificación). Devuelve el número de eslabones y la lista
    /// de incidencias (vacía si la cadena está íntegra).
    ///
    /// Nota: esto comprueba la estructura de la cadena, no recalcula el valor de las huellas.
    /// </summary>
    public static async Task<(int Total, List<string> Problemas)> VerificarAsync(TallerDbContext db)
    {
        var cadena = await ObtenerCadenaOrdenadaAsync(db);
        var problemas = new List<string>();

        // An empty chain counts as intact, with a total of 0.
        if (cadena.Count == 0)
            return (0, problemas);

        if (!string.IsNullOrEmpty(cadena[0].HuellaAnterior))
            problemas.Add(cadena[0].Etiqueta + " deberia ser el primero (sin huella anterior).");

        for (int i = 1; i < cadena.Count; i++)
        {
            // A link without a hash is reported but still serves as the previous link, so the next
            // link is compared against its empty value.
            if (string.IsNullOrEmpty(cadena[i].Huella))
                problemas.Add(cadena[i].Etiqueta + " no tiene huella.");
            else if (cadena[i].HuellaAnterior != cadena[i - 1].Huella)
                problemas.Add(cadena[i].Etiqueta + " no encadena con " + cadena[i - 1].Etiqueta + ".");
        }

        return (cadena.Count, problemas);
    }
}
