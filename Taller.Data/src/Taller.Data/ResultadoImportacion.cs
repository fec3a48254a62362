/*
 * Positional record bundling created client and vehicle counts, the ignored row count, and error
 * messages.
 */
using System.Collections.Generic;

namespace Taller.Data
{
    public record ResultadoImportacion(int ClientesCreados, int VehiculosCreados, int FilasIgnoradas, List<string> Errores);
}
