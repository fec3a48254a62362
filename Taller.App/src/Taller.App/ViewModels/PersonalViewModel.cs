using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// Gestión de personal (jefes y operarios): alta/edición y, si se marca, dar
/// acceso al programa generando login (usuario + contraseña) y eligiendo qué
/// permisos tendrá — los CONCRETOS son los que manda (editables en la lista),
/// por defecto los del rol elegido. Sección Personal (jefe).
/// </summary>
public partial class PersonalViewModel : ObservableObject
{
    private readonly PersonalService _service;
    private readonly SessionService _session;
    // Opcionales: la auto-sync de usuarios/operarios — sin ellos, los cambios de
    // equipo se quedan solo en este PC hasta que se pulse Sincronizar a mano.
    private readonly AppSyncService? _appSync;
    // Opcional: registra en el historial de actividad los cambios sensibles (permisos,
    // eliminaciones, cambios de contraseña ajenos…) — sin ello, no se registra nada.
    private readonly ActividadService? _actividad;

    public ObservableCollection<PersonaFila> Personas { get; } = new();
    public ObservableCollection<PermisoCheck> PermisosEditables { get; } = new();

    public PersonalViewModel(PersonalService service, SessionService session, AppSyncService? appSync = null, ActividadService? actividad = null)
    {
        _service = service;
        _session = session;
        _appSync = appSync;
        _actividad = actividad;
        // Fills the checkboxes with the Mecanico defaults, so the list is never empty before
        // anyone is selected.
        CargarPermisos(null, Rol);
    }

    /// <summary>
    /// Roles que se pueden asignar. Admin = jefe (ve la aplicación entera).
    /// </summary>
    public List<RolUsuario> Roles { get; } = new() { RolUsuario.Jefe, RolUsuario.Recepcionista, RolUsuario.Mecanico };

    [ObservableProperty]
    private PersonaFila? seleccionada;

    [ObservableProperty]
    private string nombre = string.Empty;

    [ObservableProperty]
    private bool darAcceso;

    [ObservableProperty]
    private string nombreUsuario = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private RolUsuario rol = RolUsuario.Mecanico;

    [ObservableProperty]
    private bool esOperario;

    [ObservableProperty]
    private decimal costoHora;

    [ObservableProperty]
    private decimal precioHoraVenta;

    [ObservableProperty]
    private decimal horasJornada = 8m;

    // Para el editor: qué usuario/operario estamos editando (o null si es alta nueva)
    private int? _usuarioId;
    private int? _operarioId;

    [ObservableProperty]
    private string mensaje = string.Empty;

    partial void OnSeleccionadaChanged(PersonaFila? value)
    {
        if (value is null)
            return;

        // Rellena todo sin disparar recargas intermedias — solo carga UNA vez
        // los permisos al final de todas las asignaciones.
        _suprimirCargaPermisos = true;
        _usuarioId = value.UsuarioId;
        _operarioId = value.OperarioId;
        Nombre = value.Nombre;
        DarAcceso = value.TieneAcceso;
        NombreUsuario = value.NombreUsuario ?? "";
        Password = ""; // nunca mostramos la guardada
        Rol = value.Rol ?? RolUsuario.Mecanico;
        EsOperario = value.EsOperario;
        CostoHora = value.CostoHora;
        PrecioHoraVenta = value.PrecioHoraVenta;
        HorasJornada = value.HorasJornada;
        Mensaje = value.Activo
            ? string.Empty
            : "⚠ Esta persona está DESACTIVADA. Si guardas con acceso marcado, se reactivará su cuenta.";
        _suprimirCargaPermisos = false;

        // An empty or blank saved CSV falls back to the defaults of the role just assigned.
        CargarPermisos(value.PermisosCsv, Rol);
    }

    private bool _suprimirCargaPermisos;

    partial void OnRolChanged(RolUsuario value)
    {
        if (_suprimirCargaPermisos)
            return;

        // Al cambiar el rol, los permisos pasan a ser los PREDEFINIDOS de ese rol
        // (se reemplazan todos los checkboxes). El usuario sigue pudiendo editarlos
        // a mano después.
        CargarPermisos(null, value);
    }

    /// <summary>Lleva los checkboxes a los permisos guardados o, si no hay, a los del rol.</summary>
    private void CargarPermisos(string? permisosCsv, RolUsuario rol)
    {
        // Saved permissions replace the role defaults completely, even when they differ from the
        // role. Only a missing or blank CSV uses DelRol.
        var efectivo = string.IsNullOrWhiteSpace(permisosCsv)
            ? Permisos.DelRol(rol)
            : new HashSet<Permiso>(Permisos.Parse(permisosCsv));

        PermisosEditables.Clear();
        foreach (var p in Permisos.Todos)
        {
            PermisosEditables.Add(new PermisoCheck(p, EtiquetaPermiso(p))
            {
                Marcado = efectivo.Contains(p)
            });
        }
    }

    [RelayCommand]
    private void RellenarSegunRol()
    {
        // El jefe pidió explícitamente volver a los predefinidos: descarta cualquier
        // cosa que hubiera retocado a mano.
        CargarPermisos(null, Rol);
    }

    [RelayCommand]
    private void NuevaPersona()
    {
        _suprimirCargaPermisos = true;
        Seleccionada = null;
        _usuarioId = null;
        _operarioId = null;
        Nombre = "";
        DarAcceso = false;
        NombreUsuario = "";
        Password = "";
        Rol = RolUsuario.Mecanico;
        // A new person starts as an operator with no access and an 8-hour working day.
        EsOperario = true;
        CostoHora = 0;
        PrecioHoraVenta = 0;
        HorasJornada = 8m;
        Mensaje = "";
        _suprimirCargaPermisos = false;

        CargarPermisos(null, Rol);
    }

    [RelayCommand]
    private async Task GuardarPersonaAsync()
    {
        // Un jefe NO puede quitarse a sí mismo el acceso: dejaría la instalación
        // sin nadie que administre a los demás.
        if (_usuarioId is not null && _usuarioId == _session.UsuarioActual?.Id && !DarAcceso)
        {
            Mensaje = "No puedes quitarte a ti mismo el acceso — pídeselo a otro jefe.";
            return;
        }

        // Tampoco se puede cambiar el rol propio.
        if (_usuarioId is not null && _usuarioId == _session.UsuarioActual?.Id && DarAcceso
            && Rol != _session.UsuarioActual?.Rol)
        {
            Mensaje = "No puedes cambiar tu propio rol — pídeselo a otro jefe.";
            return;
        }

        // Al editarte a ti mismo, la gestión de usuarios y las herramientas del
        // sistema se quedan como las tienes: ni te las quitas ni te las das.
        if (_usuarioId is not null && _usuarioId == _session.UsuarioActual?.Id && DarAcceso)
        {
            // When you edit yourself, these two boxes are reset to your current effective
            // permissions. Anything ticked or unticked in the list is ignored for them.
            var permisosPropios = Permisos.Efectivos(_session.UsuarioActual);
            foreach (var p in PermisosEditables)
                if (p.Permiso is Permiso.GestionUsuarios or Permiso.HerramientasSistema)
                    p.Marcado = permisosPropios.Contains(p.Permiso);
        }

        // For a new person Seleccionada is null, so granting Jefe always asks. Someone who was
        // already Jefe is not asked again.
        if (DarAcceso && Rol == RolUsuario.Jefe && Seleccionada?.Rol != RolUsuario.Jefe)
        {
            // Solo se avisa cuando se concede el rol (quien ya era Jefe no vuelve a preguntar).
            var v = MessageBox.Show(
                $"¿Dar acceso de Jefe a '{Nombre}'?\n\nEl rol Jefe tiene acceso completo a toda la aplicación (facturas, informes, configuración y gestión de personal).",
                "Confirmar elevación a Jefe", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (v != MessageBoxResult.Yes) return;
        }

        // Built after the self-edit reset above, so the forced values are the ones that get saved.
        var csv = Permisos.Serializar(PermisosEditables.Where(p => p.Marcado).Select(p => p.Permiso).ToList());

        // A blank password goes as null so the stored one is kept. Without access no permission
        // CSV is sent.
        var ed = new PersonaEdicion(
            UsuarioId: _usuarioId,
            OperarioId: _operarioId,
            Nombre: Nombre,
            DarAcceso: DarAcceso,
            NombreUsuario: NombreUsuario,
            PasswordPlano: string.IsNullOrWhiteSpace(Password) ? null : Password,
            Rol: Rol,
            PermisosCsv: DarAcceso ? csv : null,
            EsOperario: EsOperario,
            CostoHora: CostoHora,
            PrecioHoraVenta: PrecioHoraVenta,
            HorasJornada: HorasJornada);

        // Read before saving, because Seleccionada is cleared after the reload. The new CSV is
        // compared with it as text, and a null value is logged as "(del rol)".
        var permisosAntes = Seleccionada?.PermisosCsv;
        // Both ids null means the person did not exist, so the activity is logged as a creation
        // rather than an edit.
        var esAlta = _usuarioId is null && _operarioId is null;

        try
        {
            await _service.GuardarAsync(ed);
            Mensaje = "Guardado.";

            if (_actividad is not null)
            {
                var descripcion = $"{Nombre} (usuario '{NombreUsuario}', rol {Rol})";
                if (esAlta)
                    await _actividad.RegistrarAsync("Creó persona", descripcion);
                else if (DarAcceso && permisosAntes != csv)
                    await _actividad.RegistrarAsync("Cambió permisos", $"{descripcion}. Antes: [{permisosAntes ?? "(del rol)"}] · Ahora: [{csv}]");
                else
                    await _actividad.RegistrarAsync("Editó persona", descripcion);

                // Any non-blank password typed here is logged as a password change, separately
                // from the edit entry.
                if (!string.IsNullOrWhiteSpace(Password))
                    await _actividad.RegistrarAsync("Cambió contraseña de otra persona", descripcion);
            }

            await CargarAsync();
            // OnSeleccionadaChanged returns early on null and clears nothing, so DarAcceso, Nombre
            // and the rest still hold what was just saved. The app sync below relies on that.
            Seleccionada = null;

            // Con acceso, que la app móvil vea el cambio ya.
            if (DarAcceso)
                await ActualizarAppMovilAsync("Guardado.");
        }
        catch (InvalidOperationException ex)
        {
            Mensaje = ex.Message;
        }
    }

    /// <summary>
    /// Fuerza el envío inmediato de usuarios + operarios al servidor para que la
    /// APP MÓVIL vea el cambio de acceso ya, sin esperar al ciclo de
    /// sync. Si la sincronización está apagada lo explica EN pantalla; si el
    /// envío falla (sin conexión en ese momento) también lo dice.
    /// </summary>
    private async Task ActualizarAppMovilAsync(string prefijo)
    {
        // Without the sync service nothing is sent, and the message already shown stays as it is.
        if (_appSync is null)
            return;

        // Sincronización apagada → la app móvil no se enteraría.
        var motivo = _appSync.MotivoSyncApagada();
        if (motivo is not null)
        {
            Mensaje = $"{prefijo} Ojo: el acceso a la app móvil NO se sincronizará ({motivo}).";
            return;
        }

        Mensaje = $"{prefijo} Actualizando el acceso a la app móvil…";
        var ok = await _appSync.ForzarEnvioUsuariosAsync();
        Mensaje = ok
            ? $"{prefijo} El acceso a la app móvil ya está actualizado."
            : $"{prefijo} No se pudo actualizar la app móvil ahora (sin conexión?); se reintenta solo en unos minutos.";
    }

    [RelayCommand]
    private async Task EliminarPersonaAsync()
    {
        if (Seleccionada is null)
        {
            Mensaje = "Selecciona primero una persona.";
            return;
        }

        // Un jefe no puede borrarse a sí mismo (se bloquearía a sí mismo y
        // tendría que editar la base de datos para recuperarse).
        if (Seleccionada.UsuarioId is int uid && uid == _session.UsuarioActual?.Id)
        {
            Mensaje = "No puedes eliminar tu propia cuenta.";
            return;
        }

        var confirmar = MessageBox.Show(
            "¿Eliminar a esta persona? Si tiene historial (horas fichadas, OTs asignadas…) no se borrará del todo y se desactivará. Su acceso al programa, si tenía, también se quita.",
            "Eliminar persona",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirmar != MessageBoxResult.Yes)
            return;

        // Read before deleting, because NuevaPersona clears the selection afterwards.
        var teniaAcceso = Seleccionada.TieneAcceso;
        var descripcion = $"{Seleccionada.Nombre} (usuario '{Seleccionada.NombreUsuario ?? "—"}')";

        bool borrado;
        try
        {
            borrado = await _service.EliminarAsync(Seleccionada);
        }
        catch (InvalidOperationException ex)
        {
            Mensaje = ex.Message;
            return;
        }

        if (_actividad is not null)
            await _actividad.RegistrarAsync(borrado ? "Eliminó persona" : "Desactivó persona", descripcion);

        await CargarAsync();
        // NuevaPersona empties Mensaje, so the result message has to be set after this call.
        NuevaPersona();
        Mensaje = borrado
            ? "Persona eliminada."
            : "Tiene historial, así que se ha desactivado (no borrado).";

        // Si se le quitó el acceso al programa, que la app móvil lo note ya
        // (como con un alta/edición de acceso — mira ActualizarAppMovilAsync).
        if (teniaAcceso)
            await ActualizarAppMovilAsync(Mensaje);
    }

    public async Task InicializarAsync()
    {
        // A load failure ends up as text in Mensaje.
        await CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    }

    private async Task CargarAsync()
    {
        var lista = await _service.ListarAsync();
        Personas.Clear();
        foreach (var p in lista)
            Personas.Add(p);
    }

    /// <summary>
    /// Nombre legible de cada permiso; uno sin nombre muestra su clave interna.
    /// </summary>
    private static string EtiquetaPermiso(Permiso p) => p switch
    {
        Permiso.Dashboard => "Panel de control",
        Permiso.Clientes => "Clientes y vehículos",
        Permiso.Facturacion => "Presupuestos y facturas",
        Permiso.Tpv => "Mostrador (venta rápida)",
        Permiso.Stock => "Stock",
        Permiso.Compras => "Compras / proveedores",
        Permiso.Agenda => "Agenda de citas",
        Permiso.VehiculosSustitucion => "Vehículos de sustitución",
        Permiso.ControlTiempos => "Control de tiempos",
        Permiso.Caja => "Control de caja",
        Permiso.Informes => "Informes",
        Permiso.Operarios => "Gestión de operarios",
        Permiso.EntradaRapida => "Entrada rápida",
        Permiso.EliminarDatos => "Eliminar datos (clientes, OTs, artículos…)",
        Permiso.AnularFacturas => "Anular / rectificar facturas",
        Permiso.AceptarFacturas => "Aceptar OTs terminadas (facturar)",
        Permiso.ExportarContable => "Exportar libro contable",
        Permiso.GestionUsuarios => "Gestión de usuarios",
        Permiso.Configuracion => "Configuración del taller",
        Permiso.HerramientasSistema => "Herramientas del sistema (copias, migrar…)",
        _ => p.ToString()
    };
}
