using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

public partial class EntradaRapidaViewModel : ObservableObject
{
    private readonly VehiculoRepository _vehiculoRepo;
    private readonly SessionService _session;
    private readonly DgtMatriculaService _dgt;
    private readonly EntradaRapidaService _entradaRapida;

    /// <summary>
    /// Usuario de la sesión, el que firma los cambios de línea de la entrada.
    /// </summary>
    private string UsuarioSesion => _session.UsuarioActual?.NombreUsuario
        ?? Environment.UserName;

    [ObservableProperty]
    private string matricula = string.Empty;
    [ObservableProperty]
    private string marca = string.Empty;
    [ObservableProperty]
    private string modelo = string.Empty;
    [ObservableProperty]
    private int? anio;
    [ObservableProperty]
    private int km;
    [ObservableProperty]
    private string clienteNombre = string.Empty;
    [ObservableProperty]
    private string? clienteTelefono;
    [ObservableProperty]
    private string? clienteEmail;
    [ObservableProperty]
    private string descripcion = string.Empty;
    [ObservableProperty]
    private string? mensaje;

    [ObservableProperty]
    private bool vehiculoExistente;
    /// <summary>
    /// Only sent when the entry is created, and only while VehiculoExistente is true.
    /// </summary>
    private int? _vehiculoExistenteId;
    /// <summary>
    /// La matrícula por la que se buscó. Si después se cambia la que hay
    /// escrita, el vehículo encontrado deja de valer y hay que volver a buscar.
    /// </summary>
    private string? _matriculaBuscada;
    /// <summary>
    /// El titular del vehículo encontrado en la búsqueda.
    /// </summary>
    private int? _clienteExistenteId;
    /// <summary>
    /// Los campos del formulario se rellenaron con un vehículo ya registrado.
    /// </summary>
    private bool _formularioConDatosExistentes;

    public EntradaRapidaViewModel(VehiculoRepository vehiculoRepo,
        DgtMatriculaService dgt, SessionService session,
        EntradaRapidaService entradaRapida)
    {
        _session = session;
        _vehiculoRepo = vehiculoRepo;
        _dgt = dgt;
        _entradaRapida = entradaRapida;
    }

    /// <summary>
    /// Avisa con el número de la avería creada, por si la ventana la necesita.
    /// </summary>
    public Action<int>? EntradaCreada { get; set; }

    [RelayCommand]
    private Task BuscarMatricula() => CargaDatos.EnColaAsync(BuscarMatriculaAsync,
        fallo => Mensaje = fallo);

    private async Task BuscarMatriculaAsync()
    {
        if (string.IsNullOrWhiteSpace(Matricula))
        {
            Mensaje = "Escribe primero la matrícula.";
            return;
        }
        var mat = Matriculas.Normalizar(Matricula);
        // Writing the normalised plate back fires OnMatriculaChanged while _matriculaBuscada still
        // holds the previous plate. If an earlier search had found a vehicle, that handler clears
        // it, and the lookup below then sets it again.
        Matricula = mat;
        _matriculaBuscada = mat;

        // Only an exact match on the normalised plate counts; any other vehicles the repository
        // returns are ignored.
        var existente = (await _vehiculoRepo.BuscarAsync(mat))
            .FirstOrDefault(v => v.Matricula == mat);
        if (existente is not null)
        {
            _vehiculoExistenteId = existente.Id;
            _clienteExistenteId = existente.ClienteId;
            Marca = existente.Marca;
            Modelo = existente.Modelo;
            Anio = existente.Anio;
            Km = existente.Km;
            ClienteNombre = existente.Cliente?.Nombre ?? "";
            ClienteTelefono = existente.Cliente?.Telefono;
            ClienteEmail = existente.Cliente?.Email;
            // Marks the form as filled from a stored vehicle, so that a later search with no match
            // knows it must wipe those fields.
            _formularioConDatosExistentes = true;
            VehiculoExistente = true;
            Mensaje = $"Vehículo ya registrado a nombre de {ClienteNombre}. Solo describe la avería.";
        }
        else
        {
            VehiculoExistente = false;
            _vehiculoExistenteId = null;
            _clienteExistenteId = null;
            // Fields are wiped only when they came from a stored vehicle. What the user typed by
            // hand for a new plate is kept.
            if (_formularioConDatosExistentes)
            {
                Marca = string.Empty;
                Modelo = string.Empty;
                Anio = null;
                Km = 0;
                ClienteNombre = string.Empty;
                ClienteTelefono = null;
                ClienteEmail = null;
                _formularioConDatosExistentes = false;
            }

            DatosVehiculoDgt? datos = null;
            var consultaFallida = false;
            try
            {
                // Cancellation propagates. Any other failure leaves datos null and sets
                // consultaFallida, so the "new plate" message below does not overwrite the error.
                datos = await _dgt.ConsultarAsync(mat);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // No hay datos del vehículo: la entrada sigue siendo válida,
                // que al mecánico lo que le importa es empezar a trabajar ya.
                consultaFallida = true;
                Mensaje = "No se han podido consultar los datos de la DGT: " +
                    "rellena marca y modelo a mano.";
            }

            if (datos is not null)
            {
                // Only non-blank values from the DGT overwrite the form; a blank value keeps what
                // the form already holds.
                if (!string.IsNullOrWhiteSpace(datos.Marca)) Marca = datos.Marca;
                if (!string.IsNullOrWhiteSpace(datos.Modelo)) Modelo = datos.Modelo;
                if (datos.Anio is not null) Anio = datos.Anio;
                Mensaje = $"Datos DGT: {Marca} {Modelo}. Completa cliente y avería.";
            }
            else if (!consultaFallida)
            {
                Mensaje = "Matrícula nueva. Rellena marca/modelo, cliente y avería.";
            }
        }
    }

    [RelayCommand]
    private Task CrearEntrada() => CargaDatos.EnColaAsync(CrearEntradaAsync,
        fallo => Mensaje = fallo);

    private async Task CrearEntradaAsync()
    {
        try
        {
            var datos = new DatosEntradaRapida(
                Matricula, Marca, Modelo, Anio, Km,
                ClienteNombre, ClienteTelefono, ClienteEmail, Descripcion,
                VehiculoExistenteId: VehiculoExistente ? _vehiculoExistenteId : null);
            var id = await _entradaRapida.CrearAsync(datos, UsuarioSesion);

            EntradaCreada?.Invoke(id);
        }
        catch (EntradaRapidaException ex)
        {
            Mensaje = ex.Message;
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            Mensaje = "No se ha podido guardar la entrada: puede que otro puesto " +
                "acabe de dar de alta esa matrícula. Pulsa Buscar para comprobarlo.";
        }
    }

    /// <summary>
    /// Cambiar la matrícula tras buscar es probablemente un error, y es el más
    /// peligroso: crearía una avería mirando un vehículo que el mecánico no ha visto.
    /// </summary>
    partial void OnMatriculaChanged(string value)
    {
        // This only reacts after a lookup that found a vehicle. The comparison is ordinal, so
        // changing only the letter case also invalidates the match.
        if (!VehiculoExistente) return;
        if (string.Equals(value, _matriculaBuscada, StringComparison.Ordinal)) return;

        VehiculoExistente = false;
        _vehiculoExistenteId = null;
        _clienteExistenteId = null;
        _matriculaBuscada = null;
        Mensaje = "Has cambiado la matrícula: vuelve a pulsar Buscar antes de crear la entrada.";
    }
}
