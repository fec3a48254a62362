/*
 * Runs python3's aiosmtpd as a child process on a free loopback port. Received mail is stored as
 * files in a Maildir under a temporary folder, so tests can read sent messages back with MimeKit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MimeKit;

namespace Taller.Tests.Hosts;

/// <summary>El sumidero SMTP de Debian (python3-aiosmtpd) en un puerto libre de loopback; guarda el correo en un Maildir.</summary>
public sealed class SumideroSmtp : IDisposable
{
    private readonly Process _proceso;
    private readonly string _carpeta = Directory.CreateTempSubdirectory("buzon-").FullName;
    private string _buzon => Path.Combine(_carpeta, "Maildir"); // aiosmtpd lo crea si no existe
    public int Puerto { get; }

    public SumideroSmtp()
    {
        Puerto = ProgramaDePrueba.PuertoLibre();
        _proceso = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            ["-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{Puerto}", "-c", "aiosmtpd.handlers.Mailbox", _buzon])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Makes up to 100 connection attempts 100 ms apart, about ten seconds. If none succeeds,
        // the process's error output goes into the exception.
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", Puerto); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("El sumidero SMTP no arranca: " + _proceso.StandardError.ReadToEnd());
    }

    /// <summary>
    /// Delivered mail lands in new. That folder may not exist before the first message arrives, in
    /// which case the list is empty.
    /// </summary>
    public List<MimeMessage> Mensajes() =>
        Directory.Exists(Path.Combine(_buzon, "new"))
            ? Directory.GetFiles(Path.Combine(_buzon, "new")).Select(f => MimeMessage.Load(f)).ToList()
            : [];

    public void Dispose()
    {
        _proceso.Kill();
        _proceso.WaitForExit();
        _proceso.Dispose();
        try { Directory.Delete(_carpeta, true); } catch { }
    }
}
