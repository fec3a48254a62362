/*
 * The view model lets the user pick a worker, lists that worker's absences, and edits one absence
 * through form properties bound to the view. Worker and absence loads are queued through
 * CargaDatos, and any failure text lands in Mensaje. Selecting an absence copies it into the form
 * and sets AusenciaIdEdicion. That Id decides whether saving creates or updates a record, and
 * whether deleting does anything. After a save or delete the list reloads and the selection is
 * cleared, which resets the form.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// Gestión de ausencias del personal (enfermedad, vacaciones, reuniones y lo demás): elegir operario,
/// ver sus ausencias y alta/edición inline.
/// </summary>
public partial class AusenciasViewModel : ObservableObject
{
    private readonly AusenciaRepository _ausenciaRepo;
    private readonly OperarioRepository _operarioRepo;
    /// <summary>
    /// May be null, in which case PuedeAprobar grants approval and UsuarioSesion falls back to the
    /// machine user.
    /// </summary>
    private readonly SessionService? _session;

    [ObservableProperty] private Operario? operarioSeleccionado;
    [ObservableProperty] private Ausencia? ausenciaSeleccionada;

    /// <summary>Si hay una ausencia cargada en el formulario, su Id; 0 si se está dando de alta una nueva.</summary>
    [ObservableProperty] private int ausenciaIdEdicion;

    [ObservableProperty] private DateTime fechaInicioFormulario = DateTime.Today;
    [ObservableProperty] private DateTime fechaFinFormulario = DateTime.Today;
    [ObservableProperty] private TipoAusencia tipoFormulario;
    [ObservableProperty] private bool aprobadaFormulario;
    [ObservableProperty] private string? observacionesFormulario;
    [ObservableProperty] private string? mensaje;

    public ObservableCollection<Operario> Operarios { get; } = new();
    public ObservableCollection<Ausencia> Ausencias { get; } = new();
    /// <summary>
    /// Holds every TipoAusencia value so the view can offer them as choices for TipoFormulario.
    /// </summary>
    public Array TiposAusencia { get; } = Enum.GetValues(typeof(TipoAusencia));

    /// <summary>Permiso propio para aprobar ausencias (<see cref="Permiso.Operarios"/>): GuardarAusenciaCommand
    /// lo comprueba antes de guardar una ausencia aprobada. Sin sesión disponible (tests que no pasan por el
    /// login) se trata como con permiso.</summary>
    public bool PuedeAprobar => _session?.Puede(Permiso.Operarios) ?? true;

    /// <summary>Usuario de la sesión para dejar rastro de quién aprueba una ausencia. Si no hay sesión,
    /// el usuario del equipo.</summary>
    private string UsuarioSesion => _session?.UsuarioActual?.NombreUsuario ?? Environment.UserName;

    public AusenciasViewModel(AusenciaRepository ausenciaRepo, OperarioRepository operarioRepo, SessionService? session = null)
    {
        _ausenciaRepo = ausenciaRepo;
        _operarioRepo = operarioRepo;
        _session = session;
        // A constructor cannot await, so the first load is queued instead and its error message is
        // shown in Mensaje.
        CargaDatos.EnColaAsync(CargarOperariosAsync, fallo => Mensaje = fallo);
    }

    private async Task CargarOperariosAsync()
    {
        var lista = await _operarioRepo.ListarAsync(false);
        Operarios.Clear();
        foreach (var o in lista)
            Operarios.Add(o);
    }

    private async Task CargarAusenciasAsync(int operarioId)
    {
        var lista = await _ausenciaRepo.ListarPorOperarioAsync(operarioId);
        // The list is cleared before refilling, so it only ever holds the absences of the worker
        // just requested.
        Ausencias.Clear();
        foreach (var a in lista)
            Ausencias.Add(a);
    }

    partial void OnOperarioSeleccionadoChanged(Operario? value)
    {
        // Old absences are removed at once so they do not show while the new worker's list loads.
        // Nulling the selection resets the form through OnAusenciaSeleccionadaChanged, but only
        // when an absence was selected.
        Ausencias.Clear();
        AusenciaSeleccionada = null;
        if (value != null)
            CargaDatos.EnColaAsync(() => CargarAusenciasAsync(value.Id), fallo => Mensaje = fallo);
    }

    partial void OnAusenciaSeleccionadaChanged(Ausencia? value)
    {
        if (value != null)
        {
            AusenciaIdEdicion = value.Id;
            FechaInicioFormulario = value.FechaInicio;
            FechaFinFormulario = value.FechaFin;
            TipoFormulario = value.Tipo;
            AprobadaFormulario = value.Aprobada;
            ObservacionesFormulario = value.Observaciones;
        }
        else
        {
            LimpiarFormulario();
        }
    }

    [RelayCommand]
    private void NuevaAusencia()
    {
        // The change hook does not run when the selection is already null, so the form is also
        // reset explicitly.
        AusenciaSeleccionada = null;
        LimpiarFormulario();
    }

    [RelayCommand]
    private async Task GuardarAusenciaAsync()
    {
        if (OperarioSeleccionado == null)
        {
            Mensaje = "Selecciona primero un operario.";
            return;
        }
        // Equal dates pass this check, so a one-day absence has the same start and end.
        if (FechaFinFormulario < FechaInicioFormulario)
        {
            Mensaje = "La fecha de fin no puede ser anterior a la de inicio.";
            return;
        }

        // Sin el permiso de aprobación no se puede guardar una ausencia marcada como aprobada.
        if (AprobadaFormulario && !PuedeAprobar)
        {
            Mensaje = "No tienes permiso para APROBAR ausencias: guárdala sin aprobar y que la apruebe quien gestiona el personal.";
            return;
        }

        // Evita dar de alta/modificar ausencias superpuestas para el mismo trabajador.
        var solape = await _ausenciaRepo.ObtenerSolapeAsync(
            OperarioSeleccionado.Id, FechaInicioFormulario, FechaFinFormulario, AusenciaIdEdicion != 0 ? AusenciaIdEdicion : null);
        // When editing, the current Id is excluded so the absence does not overlap its own dates.
        // For a new absence null is passed and every existing absence counts.
        if (solape != null)
        {
            Mensaje = $"Ese operario ya tiene una ausencia del {solape.FechaInicio:dd/MM} al {solape.FechaFin:dd/MM} ({solape.Tipo}). Corrige las fechas o edita la existente.";
            return;
        }

        if (AusenciaIdEdicion == 0)
        {
            await _ausenciaRepo.CrearAsync(new Ausencia
            {
                OperarioId = OperarioSeleccionado.Id,
                FechaInicio = FechaInicioFormulario,
                FechaFin = FechaFinFormulario,
                Tipo = TipoFormulario,
                Aprobada = AprobadaFormulario,
                // Quién aprueba y cuándo, no solo un flag de aprobada.
                AprobadaPor = AprobadaFormulario ? UsuarioSesion : null,
                FechaAprobacion = AprobadaFormulario ? DateTime.Now : null,
                Observaciones = ObservacionesFormulario
            });
            Mensaje = "Ausencia registrada correctamente.";
        }
        else
        {
            // The instance already held in Ausencias is modified and sent to the repository. If it
            // is not found, the method returns without any message.
            var existente = Ausencias.FirstOrDefault(a => a.Id == AusenciaIdEdicion);
            if (existente == null) return;
            existente.FechaInicio = FechaInicioFormulario;
            existente.FechaFin = FechaFinFormulario;
            existente.Tipo = TipoFormulario;
            // Unapproving clears who approved and when. Approving one that was not approved stamps
            // the current user and time. Editing an already approved absence keeps its original
            // stamp. This must read existente.Aprobada before the line below overwrites it.
            if (!AprobadaFormulario)
            {
                existente.AprobadaPor = null;
                existente.FechaAprobacion = null;
            }
            else if (!existente.Aprobada)
            {
                existente.AprobadaPor = UsuarioSesion;
                existente.FechaAprobacion = DateTime.Now;
            }
            existente.Aprobada = AprobadaFormulario;
            existente.Observaciones = ObservacionesFormulario;
            await _ausenciaRepo.ActualizarAsync(existente);
            Mensaje = "Ausencia actualizada correctamente.";
        }

        // The list is reloaded from the repository, then the selection is cleared, which empties
        // the form for the next entry.
        await CargarAusenciasAsync(OperarioSeleccionado.Id);
        AusenciaSeleccionada = null;
    }

    [RelayCommand]
    private async Task EliminarAusenciaAsync()
    {
        // A form with no loaded absence (Id 0) has nothing to delete. No confirmation is asked
        // here.
        if (AusenciaIdEdicion == 0 || OperarioSeleccionado == null) return;

        await _ausenciaRepo.EliminarAsync(AusenciaIdEdicion);
        Mensaje = "Ausencia eliminada.";
        await CargarAusenciasAsync(OperarioSeleccionado.Id);
        // Clearing the selection runs LimpiarFormulario, so AusenciaIdEdicion returns to 0 and a
        // second delete does nothing.
        AusenciaSeleccionada = null;
    }

    private void LimpiarFormulario()
    {
        AusenciaIdEdicion = 0;
        FechaInicioFormulario = DateTime.Today;
        FechaFinFormulario = DateTime.Today;
        // New forms default to the Baja type, not approved, with today as both dates.
        TipoFormulario = TipoAusencia.Baja;
        AprobadaFormulario = false;
        ObservacionesFormulario = null;
    }
}
