/*
 * Positional record bundling counts of created, updated and ignored items with a list of error
 * messages.
 */
using System.Collections.Generic;

namespace Taller.Data
{
    public record ResultadoImport(int Creados, int Actualizados, int Ignorados, List<string> Errores);
}
