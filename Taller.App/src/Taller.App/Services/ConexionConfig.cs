namespace Taller.App.Services;

/// <summary>
/// Database connection settings.
/// </summary>
public class ConexionConfig
{
    /// <summary>SQL Server instance (e.g. <c>.\SQLEXPRESS</c>).</summary>
    public string? Servidor { get; set; }

    /// <summary>
    /// This is an initializer default and holds only while the loaded settings set no BaseDatos
    /// value.
    /// </summary>
    public string BaseDatos { get; set; } = "AlneNix";

    /// <summary>Connection mode; "Local" by default.</summary>
    public string Modo { get; set; } = "Local";

    /// <summary>Windows authentication (trusted connection). True by default;
    /// false uses the SQL Server credentials (Usuario/Password).</summary>
    public bool AutenticacionWindows { get; set; } = true;

    public string? Usuario { get; set; }

    public string? Password { get; set; }
}
