/*
 * Backs a settings screen that chooses between a single-computer setup and a networked SQL Server,
 * loading the stored connection settings through ConexionService when constructed. ConstruirConfig
 * turns the current bound fields into a ConexionConfig, which both the test command and the save
 * command use. In network mode, saving first tests the connection, warns if the local database
 * holds data, and prepares the server database before storing the settings. Local mode stores the
 * settings directly. Ocupado flags a running operation and Mensaje carries each outcome to the
 * user.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;
using Microsoft.EntityFrameworkCore;

namespace Taller.App.ViewModels;

public partial class ColumnaInforme : ObservableObject
{
    public string Nombre { get; }
    public string Etiqueta { get; }
    [ObservableProperty] private bool visible;
    /// <summary>
    /// Etiqueta falls back to Nombre when no label is given, and Visible is observable so a view
    /// can toggle the column.
    /// </summary>
    public ColumnaInforme(string nombre, bool visible = true, string? etiqueta = null)
    { Nombre = nombre; Etiqueta = etiqueta ?? nombre; this.visible = visible; }
}

public partial class ConfiguracionPuestosViewModel : ObservableObject
{
    private readonly ConexionService _conexion;

    [ObservableProperty] private bool esModoRed;
    [ObservableProperty] private string servidor;
    [ObservableProperty] private string baseDatos = "OrdenMotor";
    [ObservableProperty] private bool autenticacionWindows = true;
    [ObservableProperty] private string usuario;
    public string? Password { get; set; }
    public bool EsAutenticacionSql => !AutenticacionWindows;
    [ObservableProperty] private string mensaje;
    [ObservableProperty] private bool ocupado;

    /// <summary>
    /// Holds the stored password, so that leaving Password empty reuses it instead of wiping it on
    /// save.
    /// </summary>
    private string? _passwordGuardada;

    public ConfiguracionPuestosViewModel(ConexionService conexion)
    {
        _conexion = conexion;
        var c = _conexion.Cargar();
        EsModoRed = c.Modo == "Red";
        Servidor = c.Servidor;
        BaseDatos = c.BaseDatos;
        AutenticacionWindows = c.AutenticacionWindows;
        Usuario = c.Usuario;
        _passwordGuardada = c.Password;
    }

    /// <summary>
    /// EsAutenticacionSql is computed and raises no notification of its own, so it is announced
    /// here whenever AutenticacionWindows changes.
    /// </summary>
    partial void OnAutenticacionWindowsChanged(bool value) => OnPropertyChanged(nameof(EsAutenticacionSql));

    /// <summary>
    /// A blank BaseDatos falls back to "OrdenMotor", and an empty Password keeps _passwordGuardada;
    /// a user who only edits Servidor therefore saves the old password again.
    /// </summary>
    private ConexionConfig ConstruirConfig() => new()
    {
        Modo = EsModoRed ? "Red" : "Local",
        Servidor = Servidor,
        BaseDatos = string.IsNullOrWhiteSpace(BaseDatos) ? "OrdenMotor" : BaseDatos,
        AutenticacionWindows = AutenticacionWindows,
        Usuario = Usuario,
        Password = string.IsNullOrEmpty(Password) ? _passwordGuardada : Password,
    };

    [RelayCommand]
    private async Task ProbarAsync()
    {
        // Only network mode demands a server name; in local mode the test runs with whatever
        // Servidor holds.
        if (EsModoRed && string.IsNullOrWhiteSpace(Servidor))
        {
            Mensaje = "Escribe el nombre del ordenador servidor (ej: PC-TALLER\\SQLEXPRESS).";
            return;
        }
        Ocupado = true;
        Mensaje = "Probando conexión…";
        try
        {
            var (ok, info) = await _conexion.ProbarAsync(ConstruirConfig());
            // The text from the service is shown whether the test succeeded or not.
            Mensaje = info;
        }
        catch (Exception ex) { Mensaje = "No se pudo probar la conexión: " + ex.Message; }
        finally { Ocupado = false; }
    }

    [RelayCommand]
    private async Task GuardarYPrepararAsync()
    {
        // The finally clears Ocupado even when the inner method returns early or throws, so the
        // screen is never left busy.
        try { await GuardarYPrepararInternoAsync(); }
        catch (Exception ex) { Mensaje = "No se pudo guardar: " + ex.Message; }
        finally { Ocupado = false; }
    }

    private async Task GuardarYPrepararInternoAsync()
    {
        var config = ConstruirConfig();

        if (EsModoRed)
        {
            if (string.IsNullOrWhiteSpace(Servidor)) { Mensaje = "Escribe el nombre del ordenador servidor."; return; }
            Ocupado = true;
            Mensaje = "Comprobando y preparando la base de datos…";
            // The connection is checked before asking about local data, so the warning only
            // appears when the server is reachable.
            var (okConn, infoConn) = await _conexion.ProbarAsync(config);
            if (!okConn) { Mensaje = infoConn; return; }

            // Si este equipo ya tiene datos en su BD local, al pasar a red con BD vacía esos datos NO viajarán
            // solos: avisar antes de continuar (no se hace silencio con la pérdida de datos del puesto local).
            var (localTieneDatos, resumenLocal) = await ConexionService.LocalTieneDatosAsync();
            if (localTieneDatos)
            {
                var aviso = System.Windows.MessageBox.Show(
                    $"Este equipo tiene datos en su base local ({resumenLocal}).\n\n" +
                    "Pasar a multipuesto NO los copia al servidor: el programa empezará con una base VACÍA y tus datos " +
                    "seguirán en la base local, sin usarse.\n\n" +
                    "Si estás migrando un taller en marcha, cancela y contacta con soporte para traspasar los datos.\n\n" +
                    "¿Continuar de todas formas?",
                    "Tus datos NO se copian solos",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No);
                // No is the default button, and any answer but Yes stops without saving, keeping
                // the previous settings.
                if (aviso != System.Windows.MessageBoxResult.Yes) return;
            }

            // Preparation runs before Guardar, so a failure here leaves the stored configuration
            // untouched.
            var (okBd, infoBd) = await _conexion.PrepararBaseDatosAsync(config);
            if (!okBd) { Mensaje = infoBd; return; }
        }

        _conexion.Guardar(config);
        Mensaje = EsModoRed
            ? "✓ Guardado. CIERRA y vuelve a abrir la aplicación para conectarte al servidor. En los demás equipos, pon aquí el mismo servidor."
            : "✓ Guardado en modo un ordenador. Cierra y vuelve a abrir la aplicación.";
    }
}
