using System;

namespace Taller.App.Services;

public partial class AppSyncService
{
    /// <summary>Una acción de app pendiente de aplicar al servidor.</summary>
    internal partial record AccionPendiente
    {
    }

    /// <summary>Error controlado de una acción de la app.</summary>
    internal sealed class AccionAppException : Exception
    { public AccionAppException(string mensaje) : base(mensaje) { } }

    /// <summary>Una foto pendiente de aplicar.</summary>
    private record FotoPendiente(int Id, int OrdenTrabajoId, string ContentType,
        string NombreUsuario, string Tipo, string NombreFirmante, DateTime CreadoEn);
}
