// Sustituto (stand-in) de los servidores externos del programa: licencias, actualizaciones, errores,
// sincronización de la app móvil, relay de PDF, portal de seguimiento, citas online, DGT, Twilio y AEAT.
// Uso: dotnet run --project stubs/Hosts -- --urls "http://127.0.0.1:5080;https://127.0.0.1:5081" --Datos ./datos
Taller.Stubs.Hosts.Anfitriones.Construir(args).Run();
