namespace Taller.Data;

/// <summary>
/// G161 — Bloqueo suave por suscripción caducada. Patrón idéntico a <see cref="GraficosFlags"/>:
/// el Data solo expone un delegado; quién decida si la licencia lo permite (el WebApi, que ya
/// consulta DatosMaestros.Licencia.EstaActiva) lo engancha en Program.cs. Así Data no necesita
/// conocer el modelo de Licencia ni depender de WebApi.
///
/// Diseño del bloqueo: SOLO se gatea la ESCRITURA de documentos nuevos (crear/duplicar). No se
/// toca el SaveChanges general: un presupuesto aceptado debe poder guardarse.
/// Datos y lectura: intactos SIEMPRE. Nunca se borra ni se exige migrar nada para exportar.
/// </summary>
public static class LicenciaGate
{
    /// <summary>
    /// null = sin comportamiento: se puede crear siempre, comportamiento previo a G161. Se enchufa al vuelo,
    /// así que una renovación desbloquea sin reiniciar.
    /// </summary>
    public static Func<bool>? PuedeCrearDocumentos { get; set; }

    /// <summary>
    /// Call this before creating or duplicating a document. It does nothing while no delegate is
    /// hooked. Otherwise it throws with the current MensajeBloqueo.
    /// </summary>
    public static void ExigirPuedeCrear()
    {
        if (PuedeCrearDocumentos is null) return;
        // The delegate is evaluated on every call, so a change in licence state applies from the
        // next check.
        if (!PuedeCrearDocumentos()) throw new LicenciaCaducadaException(MensajeBloqueo);
    }

    /// <summary>
    /// This is settable so the host can replace the text shown when creation is blocked.
    /// </summary>
    public static string MensajeBloqueo { get; set; } =
        "Suscripción caducada. Tus datos están a salvo y puedes seguir consultando y exportando, " +
        "pero no se pueden crear documentos nuevos hasta renovar.";
}

/// <summary>Excepción que se lanza al intentar crear un documento con la suscripción caducada.</summary>
public class LicenciaCaducadaException : InvalidOperationException
{
    public LicenciaCaducadaException(string mensaje) : base(mensaje) { }
}

/// <summary>El borrado choca con una clave protegida (el registro se usa en otros documentos).</summary>
public class CascadaProtegidaException : InvalidOperationException
{
    public CascadaProtegidaException(string mensaje) : base(mensaje) { }
}
