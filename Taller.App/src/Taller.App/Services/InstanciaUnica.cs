using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Taller.App.Services;

/// <summary>
/// Deja tener la aplicación abierta <b>una sola vez</b> por sesión.
///
/// <para><b>Cómo funciona.</b> Se crea un <see cref="Mutex"/> con nombre. El primero lo consigue
/// y arranca normalmente; los demás ven el mutex ya cogido, avisan y se salen.</para>
///
/// <para><b>Ámbito: por sesión y no del equipo.</b> El mutex es del <c>Local\</c>, que en las
/// sesiones de Terminal Server alcanza solo a los procesos de esa sesión.</para>
/// </summary>
public sealed class InstanciaUnica : IDisposable
{
    /// <summary>
    /// "Local\" → solo dentro de la sesión del usuario; el prefijo, por si alguna vez
    /// dos aplicaciones pelearan por el mismo nombre de mutex.
    /// </summary>
    internal const string NombreDelCerrojo = @"Local\OrdenMotor.InstanciaUnica";

    private Mutex? _cerrojo;

    /// <summary><c>true</c> si esta es la primera vez que se arranca y por tanto puede seguir.</summary>
    public bool EsLaPrimera { get; }

    public InstanciaUnica() : this(NombreDelCerrojo) { }

    internal InstanciaUnica(string nombre)
    {
        // If the Mutex constructor throws, _cerrojo stays null and Dispose has nothing to release.
        try
        {
            // newlyCreated==true significa que el mutex lo creé yo ahora → soy el primero.
            _cerrojo = new Mutex(initiallyOwned: true, nombre, out var soyElPrimero);
            // initiallyOwned grants ownership only when this call creates the mutex, so
            // EsLaPrimera also means this thread holds it.
            EsLaPrimera = soyElPrimero;

            // Si no lo soy, el handle que «abrí» corresponde al mutex de otro proceso: se
            // suelta sin más, sin liberar nada (no es mío).
            if (!EsLaPrimera)
            {
                // This process does not own the mutex, so only the handle is closed. ReleaseMutex
                // would throw here.
                _cerrojo.Dispose();
                _cerrojo = null;
            }
        }
        catch
        {
            // Que falle por los permisos no debería bloquear el arranque: sin garantía de
            // instancia única, la operativa sigue siendo la de siempre.
            EsLaPrimera = true;
        }
    }

    public void Dispose()
    {
        if (_cerrojo is null) return;
        // ReleaseMutex throws unless it is called on the thread that took ownership in the
        // constructor.
        try { _cerrojo.ReleaseMutex(); } catch { /* ya liberado o proceso que no era el dueño */ }
        _cerrojo.Dispose();
        _cerrojo = null;
    }

    // ---------------------------------------------------------------
    //  Traer al frente la ventana que ya está abierta (Win32)
    // ---------------------------------------------------------------

    private const int RestaurarVentana = 9; // SW_RESTORE

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);

    /// <summary>
    /// Busca la otra instancia y la deja delante de todo. Si estaba minimizada, la restaura.
    /// </summary>
    public static void TraerAlFrenteLaOtraInstancia()
    {
        try
        {
            var yo = Process.GetCurrentProcess();
            // Matches by process name, skipping this process and any process without a main
            // window.
            var otra = Process.GetProcessesByName(yo.ProcessName)
                              .FirstOrDefault(p => p.Id != yo.Id && p.MainWindowHandle != nint.Zero);
            if (otra is null) return;

            // Restore only when minimized, because SW_RESTORE on a maximized window would shrink
            // it to normal size.
            if (IsIconic(otra.MainWindowHandle))
                ShowWindow(otra.MainWindowHandle, RestaurarVentana);

            SetForegroundWindow(otra.MainWindowHandle);
        }
        catch { /* si no se puede, al menos no se ha abierto una segunda copia */ }
    }
}
