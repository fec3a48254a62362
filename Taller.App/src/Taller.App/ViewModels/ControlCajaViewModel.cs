using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// Cierre de caja del día.
///
/// Antes esto se llevaba en un cuaderno cuadriculado, un día tras otro, y casi siempre
/// en el descanso de la comida o justo antes de cerrar — el día en que ya no abrimos a diario.
/// Resultado: o bien nadie lo rellenaba, o bien todos apuntaban la misma cifra aproximada,
/// que es exactamente el dato que queremos detectar distinto cada día.
///
/// La idea es comparar el efectivo que realmente hay en el cajón con lo que el sistema registró.
/// La diferencia no es el problema: es la señal. Un cajón que siempre cuadra en €+3 llama más la
/// atención que uno que oscila entre -9 y +12, y ese segundo patrón es el que indica un despiste
/// o un mal arqueo. Que el número valga el mismo cada día es lo peor que puede pasar, porque
/// entonces no hay nada que investigar.
/// </summary>
public partial class ControlCajaViewModel : ObservableObject
{
    /// <summary>
    /// Number of history entries to load, passed to ListarAsync both on load and after every save.
    /// </summary>
    private const int DiasHistorial = 60;

    private readonly CajaRepository _cajaRepo;
    private readonly SessionService _session;

    public ObservableCollection<CierreCaja> Historial { get; } = new();

    [ObservableProperty] private DateTime fechaSeleccionada = DateTime.Today;
    [ObservableProperty] private decimal efectivoContado;
    [ObservableProperty] private decimal transferenciasCobradas; // ahora se arquea
    [ObservableProperty] private decimal tarjetasCobradas;       // ahora se arquea
    [ObservableProperty] private decimal totalSistema;
    [ObservableProperty] private decimal diferencia;
    [ObservableProperty] private string? observaciones;
    [ObservableProperty] private string? mensaje;
    [ObservableProperty] private string? desgloseSistema;

    // Lo que el sistema dice que se cobró por cada medio, para poder comparar cada uno.
    // Antes solo se comparaba el TOTAL: si faltaban 15 € en efectivo y sobraban 15 € con la tarjeta,
    // la diferencia decía 0 y la caja "cuadraba" cuando no cuadraba nada.
    [ObservableProperty] private decimal sistemaEfectivo;
    [ObservableProperty] private decimal sistemaTarjeta;
    [ObservableProperty] private decimal sistemaTransferencia;

    [ObservableProperty] private decimal diferenciaEfectivo;
    [ObservableProperty] private decimal diferenciaTarjeta;
    [ObservableProperty] private decimal diferenciaTransferencia;

    /// <summary>
    /// The most recent queued load. It is replaced on every date change, so awaiting it waits for
    /// the load of the date currently selected.
    /// </summary>
    public Task Cargando { get; private set; } = Task.CompletedTask;

    public ControlCajaViewModel(CajaRepository cajaRepo, SessionService session)
    {
        _cajaRepo = cajaRepo; _session = session;
        // EnColaAsync en vez de `_ = InicializarAsync()`: antes, mientras se
        // montaba la ventana, el segundo hilo seguía moviendo la base de datos para ponerse
        // al día (FechaSolicitud → Fecha) y chocaban los dos contra el mismo SQLite.
        Cargando = CargaDatos.EnColaAsync(InicializarAsync, fallo => Mensaje = fallo);
    }

    /// <summary>
    /// Loads the system totals per payment method, the history and any close already saved for the
    /// date. Errors end up in Mensaje and never propagate.
    /// </summary>
    private async Task InicializarAsync()
    {
        try
        {
            // The date is read once so all three queries use the same day, even if the user picks
            // another date while this load is still awaiting.
            var fecha = FechaSeleccionada;
            // Ya no hay un único "total sistema": hay un total POR medio de pago.
            var desglose = await _cajaRepo.CalcularSistemaDesglosadoAsync(fecha);
            TotalSistema           = desglose.Total;
            SistemaEfectivo        = desglose.Efectivo;
            SistemaTarjeta         = desglose.Tarjeta;
            SistemaTransferencia   = desglose.Transferencia;
            // Se enseña el desglose para que quien cierre pueda cuadrar a ojo y cae
            // en la cuenta enseguida si una factura cobrada con tarjeta se metió sin querer en efectivo.
            DesgloseSistema        = $"Según el sistema: efectivo {desglose.Efectivo:N2} € · tarjeta {desglose.Tarjeta:N2} € · " +
                                     $"transferencia {desglose.Transferencia:N2} €" +
                                     (desglose.Otros != 0 ? $" · otros {desglose.Otros:N2} €" : "");

            var historial = await _cajaRepo.ListarAsync(DiasHistorial);
            Historial.Clear();
            foreach (var c in historial) Historial.Add(c);

            var existente = await _cajaRepo.ObtenerPorFechaAsync(fecha);
            // With no saved close, the counted fields go back to 0 so amounts typed for a
            // previously selected date do not carry over.
            EfectivoContado       = existente?.EfectivoContado       ?? 0;
            TransferenciasCobradas = existente?.TransferenciasCobradas ?? 0;
            TarjetasCobradas       = existente?.TarjetasCobradas       ?? 0;
            Observaciones = existente?.Observaciones;

            if (existente is null)
            {
                Mensaje = null;
            }
            else
            {
                Mensaje = $"Día ya cerrado por {existente.CerradoPor} el {existente.FechaCierre:dd/MM/yyyy HH:mm}. " +
                          $"Si guardas, se sobrescribe.";

                // El sistema cobra de día en día. Si entre el cierre y ahora ha cambiado donde
                // estaba (hay facturas en ese día), la diferencia que ve el usuario ya no
                // coincide con la que firmó en su día. No se oculta: se enseña, porque la
                // diferencia es justo el dato anormal que tenía que vigilar.
                if (existente.TotalSistema != TotalSistema)
                {
                    Mensaje += $"\nOJO: cuando se cerró, el sistema tenía {existente.TotalSistema:N2} € " +
                               $"y ahora tiene {TotalSistema:N2} € (diferencia de {TotalSistema - existente.TotalSistema:+0.00;-0.00} €). " +
                               $"Suele ser una factura de ese día anulada o modificada después.";
                }
            }
        }
        catch (Exception ex)
        {
            Mensaje = "No se han podido cargar los datos de caja: " + ex.Message;
        }
        finally { RecalcularDiferencia(); }
    }

    partial void OnFechaSeleccionadaChanged(DateTime value)
    {
        // EnColaAsync: cambia la fecha mientras se sigue cargando y antes los
        // dos hilos usaban el mismo DbContext a la vez (AsyncRelayCommand lo NO garantiza).
        Cargando = CargaDatos.EnColaAsync(InicializarAsync, fallo => Mensaje = fallo);
    }

    partial void OnEfectivoContadoChanged(decimal value) => RecalcularDiferencia();
    partial void OnTransferenciasCobradasChanged(decimal value) => RecalcularDiferencia();
    partial void OnTarjetasCobradasChanged(decimal value) => RecalcularDiferencia();
    partial void OnTotalSistemaChanged(decimal value) => RecalcularDiferencia();

    /// <summary>Lo que dice la pantalla: cuánto hay contado en total, para verlo antes de guardar.</summary>
    public decimal TotalContado => EfectivoContado + TransferenciasCobradas + TarjetasCobradas;

    /// <summary>Si cada medio de pago cuadra por separado. Lo que importa es ESTO y no
    /// la diferencia global: una falta de 10 € en el cajón y un exceso de 10 € con la tarjeta dan
    /// la misma diferencia total (cero) y, sin embargo, son dos problemas distintos.</summary>
    public bool CuadraPorMedio =>
        DiferenciaEfectivo == 0 && DiferenciaTarjeta == 0 && DiferenciaTransferencia == 0;

    private void RecalcularDiferencia()
    {
        // TotalContado is computed and has no setter, so its change must be raised by hand. It is
        // raised before Diferencia is set.
        OnPropertyChanged(nameof(TotalContado));
        Diferencia            = TotalContado - TotalSistema;
        // Example: counted cash 100 and card 50 against system cash 110 and card 40 gives
        // Diferencia 0. But DiferenciaEfectivo is -10 and DiferenciaTarjeta is +10, so
        // CuadraPorMedio is false.
        DiferenciaEfectivo    = EfectivoContado - SistemaEfectivo;
        DiferenciaTarjeta     = TarjetasCobradas - SistemaTarjeta;
        DiferenciaTransferencia = TransferenciasCobradas - SistemaTransferencia;
        // Raised last so bindings read the three per-method differences assigned just above.
        OnPropertyChanged(nameof(CuadraPorMedio));
    }

    [RelayCommand]
    private async Task CerrarCajaAsync()
    {
        // Defensa: si el cajero se deja el campo de un total sin rellenar y cierra el día,
        // la diferencia que firma no es la real. Recalculamos aquí, en lugar de fiarnos de que
        // el último recálculo del textbox ya se haya aplicado.
        RecalcularDiferencia();

        // Date drops any time part, so a selection carrying a time of day is still compared as a
        // whole day.
        if (FechaSeleccionada.Date > DateTime.Today)
        {
            Mensaje = "No se puede cerrar la caja de un dia que aun no ha llegado.";
            return;
        }

        // Cerrar la caja es rematar el día. Cuando ya estaba cerrada, guardar otra vez
        // sobreescribía la foto anterior en silencio: ya pueden revisarlo en la pantalla.
        CierreCaja? cierreExistente = null;
        // leido stays false if the queued read fails, and the failure is already in Mensaje.
        // Stopping here keeps a failed read from being taken as "no previous close", which would
        // skip the permission check.
        var leido = false;
        await CargaDatos.EnColaAsync(async () =>
        {
            cierreExistente = await _cajaRepo.ObtenerPorFechaAsync(FechaSeleccionada.Date);
            leido = true;
        }, fallo => Mensaje = fallo);
        if (!leido) return;
        if (cierreExistente is not null)
        {
            // El arqueo de HOY se repasa y se ajusta sin molestar (paga el propio cajero);
            // firmar uno nuevo en una fecha que ya pasó SÍ lo pide el jefe. La diferencia no es el
            // título: antes cualquiera podía sobreescribir un día entero en silencio.
            if (FechaSeleccionada.Date < DateTime.Today)
            {
                if (!_session.Puede(Permiso.AnularFacturas))
                {
                    Mensaje = "Ese dia ya esta cerrado y es anterior a hoy: reescribirlo requiere permiso de jefe. " +
                              "Pideselo a quien lleva el taller.";
                    return;
                }

                // The default button is No, so pressing Enter by accident does not rewrite the
                // close.
                var respuesta = System.Windows.MessageBox.Show(
                    $"El {FechaSeleccionada:dd/MM/yyyy} ya lo cerro {cierreExistente.CerradoPor} el {cierreExistente.FechaCierre:dd/MM/yyyy HH:mm} " +
                    $"con {cierreExistente.TotalContado():N2} € contados.\n\n" +
                    $"Vas a REESCRIBIR un arqueo pasado. Quedara constancia de quien lo hizo y cuando.\n\n" +
                    $"¿Continuar?",
                    "Reescribir un arqueo anterior",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No);

                if (respuesta != System.Windows.MessageBoxResult.Yes) return;
            }
        }

        // The differences stored are the ones recomputed at the start of this command, not values
        // left over from the last edit.
        var cierre = new CierreCaja
        {
            Fecha                  = FechaSeleccionada.Date,
            EfectivoContado        = EfectivoContado,
            TransferenciasCobradas = TransferenciasCobradas,
            TarjetasCobradas       = TarjetasCobradas,
            TotalSistema           = TotalSistema,
            Diferencia             = Diferencia,
            DiferenciaEfectivo     = DiferenciaEfectivo,
            DiferenciaTarjeta      = DiferenciaTarjeta,
            DiferenciaTransferencia = DiferenciaTransferencia,
            Observaciones = Observaciones,
            CerradoPor    = _session.UsuarioActual?.NombreUsuario ?? Environment.UserName,
            FechaCierre   = DateTime.Now
        };

        Mensaje = "Guardando cierre de caja…";
        await CargaDatos.EnColaAsync(async () =>
        {
            try
            {
                var guardado = await _cajaRepo.GuardarAsync(cierre);

                // Reescrituras greater than 0 means this date had already been closed. The message
                // then sets the new difference beside the first one recorded.
                Mensaje = guardado.Reescrituras > 0
                    ? $"Cierre de caja REESCRITO ({guardado.Reescrituras}ª vez). " +
                      $"Diferencia ahora: {Diferencia:+0.00;-0.00;0.00} € · " +
                      $"la primera vez fue {guardado.DiferenciaOriginal:+0.00;-0.00;0.00} €. " +
                      $"Queda anotado en el historial."
                    : $"Cierre de caja guardado. Diferencia: {Diferencia:+0.00;-0.00;0.00} €";

                // The history is reloaded so the new or overwritten close shows in the list
                // straight away.
                var recargado = await _cajaRepo.ListarAsync(DiasHistorial);
                Historial.Clear();
                foreach (var c in recargado) Historial.Add(c);
            }
            catch (Exception ex)
            {
                Mensaje = "No se ha podido guardar el cierre: " + ex.Message;
            }
        }, fallo => Mensaje = fallo);
    }
}
