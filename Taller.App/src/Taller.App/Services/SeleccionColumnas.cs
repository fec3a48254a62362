using System.Collections.ObjectModel;
using Taller.Data;

namespace Taller.App.ViewModels;

// Selecciona las columnas visibles del informe y las adapta al formato que
// consumen los exportadores (encabezados string[] + selector
// fila → object?[]), para cualquier tipo de fila.
public static class SeleccionColumnas
{
    public static (string[] Encabezados, Func<T, object?[]> Selector) Resolver<T>(
        IReadOnlyList<string> columnasBase,
        ObservableCollection<ColumnaInforme> columnas,
        IReadOnlyDictionary<string, string> rotulos,
        Func<T, string, object?> valor)
    {
        // A base column with no entry in columnas counts as visible; order always follows
        // columnasBase.
        var visibles = columnasBase
            .Where(c => columnas.FirstOrDefault(x => x.Nombre == c)?.Visible ?? true)
            .ToList();
        // All hidden → every base column is exported, never an empty table.
        if (visibles.Count == 0) visibles = [.. columnasBase];

        // Missing label → the column name itself.
        var encabezados = visibles.Select(c => rotulos.TryGetValue(c, out var r) ? r : c).ToArray();
        // Cells come from the same list as the headers, so each value sits under its header.
        return (encabezados, fila => visibles.Select(c => valor(fila, c)).ToArray());
    }

    // decimal → texto con 2 decimales, fecha → dd/MM/yyyy, null → vacío,
    // resto → ToString() tal cual.
    public static string[] ATexto(object?[] valores) =>
        valores.Select(v => v switch
        {
            decimal d => d.ToString("0.00"),
            DateTime ft => ft.ToString("dd/MM/yyyy"),
            null => string.Empty,
            _ => v.ToString() ?? string.Empty
        }).ToArray();
}
