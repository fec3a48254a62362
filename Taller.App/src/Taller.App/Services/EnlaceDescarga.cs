using System;

namespace Taller.App.Services
{
    /// <summary>
    /// Comprueba si un enlace puede abrirse: solo se aceptan direcciones absolutas con esquema https.
    /// </summary>
    public static class EnlaceDescarga
    {
        public static bool EsSeguro(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;
    }
}
