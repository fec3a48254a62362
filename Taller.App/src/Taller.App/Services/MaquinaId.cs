using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Taller.App.Services;

/// <summary>
/// Identificador ESTABLE de la máquina para las licencias: no debe cambiar por nada que
/// toque el usuario, pero sí con un PC nuevo o un Windows reinstalado.
/// — Principal: el MachineGuid de Windows hasheado con SHA-256 + salt, truncado.
///   El id NO sale crudo del PC.
/// — Respaldo sin MachineGuid: GUID aleatorio guardado en AppData (Roaming).
/// </summary>
public static class MaquinaId
{
    // Salt fijo. No cambiar: invalida los machineId ya emitidos.
    private const string Salt = "AlneNix::maquina::v1";

    /// <summary>
    /// The file fallback is used only when the MachineGuid cannot be read, so the same PC normally
    /// yields the same id.
    /// </summary>
    public static string Obtener() => DesdeHardware() ?? DesdeFichero();

    // ── Huella por el MachineGuid de Windows ──────────────────────────────────
    private static string? DesdeHardware()
    {
        try
        {
            // Forzar vista de 64 bits (desde un proceso de 32 bits se redirige a WOW6432Node).
            using var baseKey = RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is not string guid || string.IsNullOrWhiteSpace(guid))
                return null;

            // The salt, the "|" separator and the trimming are all part of the id. Changing any of
            // them changes every id already sent to the server.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Salt + "|" + guid.Trim()));
            // 32 hex en minúsculas: estable; no expone el MachineGuid original.
            return Convert.ToHexString(hash).ToLowerInvariant()[..32];
        }
        catch
        {
            return null;
        }
    }

    // ── Respaldo por fichero ──────────────────────────────────────────────────
    private static string DesdeFichero()
    {
        var carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlneNix");
        Directory.CreateDirectory(carpeta);
        var machineFile = Path.Combine(carpeta, "machine.id");

        // Once written, this id is reused until the file is deleted.
        if (File.Exists(machineFile))
            return File.ReadAllText(machineFile).Trim();

        // The "N" format gives 32 hex digits without hyphens, the same length as the hashed id.
        var nuevoId = Guid.NewGuid().ToString("N");
        Taller.Data.EscrituraAtomica.EscribirTexto(machineFile, nuevoId); // escritura atómica: nunca machine.id vacío/truncado
        return nuevoId;
    }
}
