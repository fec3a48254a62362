/*
 * Builds a one-sheet workbook named «Informe»: bold headers go in row 1, and each item becomes one
 * row from row 2 onwards through the selector. It then fits the columns to their contents, saves
 * atomically in the reports folder under the given name plus a timestamp, and returns that path.
 */
using ClosedXML.Excel;

namespace Taller.Data;

public class ExcelExportService
{
    public string Exportar<T>(IEnumerable<T> filas, string[] encabezados,
        Func<T, object[]> selectorFila, string nombreArchivo)
    {
        using var libro = new XLWorkbook();
        var ws = libro.Worksheets.Add("Informe");

        for (int c = 0; c < encabezados.Length; c++)
        {
            ws.Cell(1, c + 1).Value = encabezados[c];
            ws.Cell(1, c + 1).Style.Font.Bold = true;
        }

        int fila = 2;
        foreach (var item in filas)
        {
            var celdas = selectorFila(item);
            // The cell count comes from each selector result, not from the headers, so longer rows
            // spill past the last titled column.
            for (int c = 0; c < celdas.Length; c++)
                ws.Cell(fila, c + 1).Value = XLCellValue.FromObject(celdas[c]);
            fila++;
        }

        ws.Columns().AdjustToContents();
        var ruta = Path.Combine(TallerDbContext.InformesFolder(),
                                $"{nombreArchivo}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");
        EscrituraAtomica.Generar(ruta, t => { using var f = File.Create(t); libro.SaveAs(f); }); // ClosedXML no admite el temporal «.tmp» por ruta
        return ruta;
    }
}
