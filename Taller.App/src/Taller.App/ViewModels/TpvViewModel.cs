using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>Ventana de mostrador: cobrar un ticket simplificado pitando códigos de barras.</summary>
public partial class TpvViewModel : ObservableObject, IAvisaAntesDeSalir
{
    private readonly FacturaRepository _facturaRepo;
    private readonly SessionService _session;

    /// <summary>Hay un ticket a medio construir: no saques al cajero sin avisar.</summary>
    public bool HayTrabajoSinGuardar => Lineas.Count > 0;

    public string AvisoAlSalir =>
        $"El ticket tiene {Lineas.Count} línea(s) sin cobrar por {Total:0.00} €.\n\n" +
        "Si cambias de pantalla se pierde y hay que volver a pitar las piezas.\n\n¿Salir de todas formas?";

    /// <summary>Visibilidad del cambio: solo aporta al cobrar en efectivo (en tarjeta no se devuelve nada).</summary>
    public bool EsContado => FormaPago == FormaPago.Contado;
    private readonly ArticuloRepository _articuloRepo;
    private readonly ConfiguracionTallerService _configService;
    private readonly VerifactuService _verifactu;
    private readonly LicenciaService _licencia;

    [ObservableProperty] private string codigoEscaneado = "";
    [ObservableProperty] private decimal total;
    [ObservableProperty] private decimal entregado;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsContado))]
    private FormaPago formaPago;
    [ObservableProperty] private string destinatario = "";
    // Mensaje de estado + si es AVISO (rojo) o info (naranja, color de confirmación). Nombre `Mensaje`
    // para no romper el [ObservableProperty] generado.
    [ObservableProperty] private string mensaje;
    [ObservableProperty] private bool mensajeEsAviso;

    /// <summary>
    /// Cambio depends on both Total and Entregado, so each change must re-announce it.
    /// </summary>
    partial void OnTotalChanged(decimal value) => OnPropertyChanged(nameof(Cambio));
    partial void OnEntregadoChanged(decimal value) => OnPropertyChanged(nameof(Cambio));

    private void Avisar(string texto) { Mensaje = texto; MensajeEsAviso = true; }
    private void Informar(string texto) { Mensaje = texto; MensajeEsAviso = false; }

    public ObservableCollection<LineaTpv> Lineas { get; } = new();
    /// <summary>
    /// Never negative. For example, 50 handed over on 42.30 gives 7.70. With Entregado at 0 it
    /// gives 0.
    /// </summary>
    public decimal Cambio => Math.Max(0, Entregado - Total);

    /// <summary>Las formas de pago aplicables al contado (TPV), en orden de uso.</summary>
    public FormaPago[] FormasPago { get; } = { FormaPago.Contado, FormaPago.Tarjeta };

    /// <summary>La vista se engancha aquí para volver a enfocar la caja de texto del escáner.</summary>
    public Action? EnfocarEscaner { get; set; }

    private string UsuarioSesion => _session.UsuarioActual?.NombreUsuario ?? Environment.UserName;

    public TpvViewModel(FacturaRepository facturaRepo, ArticuloRepository articuloRepo,
        ConfiguracionTallerService configService, VerifactuService verifactu,
        LicenciaService licencia, SessionService session)
    {
        _session = session;
        _facturaRepo = facturaRepo;
        _articuloRepo = articuloRepo;
        _configService = configService;
        _verifactu = verifactu;
        _licencia = licencia;
    }

    // ---------------------------
    // Escaneo
    // ---------------------------

    [RelayCommand]
    private async Task ProcesarCodigoAsync()
    {
        // The box is cleared and refocused before the lookup, so the next scan can be typed even
        // if this one fails.
        var codigo = CodigoEscaneado.Trim();
        CodigoEscaneado = "";
        EnfocarEscaner?.Invoke();
        if (string.IsNullOrWhiteSpace(codigo)) return;

        Articulo? articulo;
        try
        {
            articulo = await _articuloRepo.ObtenerPorReferenciaAsync(codigo);
            if (articulo == null)
            {
                var coincidencias = await _articuloRepo.BuscarAsync(codigo);
                // An exact reference match wins. Otherwise a single search hit is accepted,
                // several hits ask for a longer code, and none falls through to "not found".
                if (coincidencias.Count == 1) articulo = coincidencias[0];
                else if (coincidencias.Count > 1)
                {
                    Avisar($"Hay {coincidencias.Count} artículos que coinciden con «{codigo}». Afina el código.");
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Avisar("No se pudo buscar el artículo: " + ex.Message);
            return;
        }

        if (articulo == null)
        {
            Avisar($"No se encontró ningún artículo con el código «{codigo}».");
            return;
        }
        AgregarArticulo(articulo);
    }

    // ---------------------------
    // Ticket
    // ---------------------------

    private void AgregarArticulo(Articulo articulo)
    {
        var linea = Lineas.FirstOrDefault(l => l.ArticuloId == articulo.Id);
        if (linea != null)
        {
            // Rescanning the same article raises its quantity instead of adding a second line.
            linea.Cantidad += 1;
        }
        else
        {
            linea = new LineaTpv
            {
                ArticuloId = articulo.Id,
                Descripcion = articulo.Descripcion,
                PrecioUnitario = articulo.PrecioVenta,
                TipoIVA = articulo.TipoIVA,
                StockDisponible = articulo.StockActual,
                Cantidad = 1m
            };
            // The line gets RecalcularTotal as its Recalcular hook.
            linea.Recalcular = RecalcularTotal;
            Lineas.Add(linea);
        }
        RecalcularTotal();

        // Una pieza sin precio de venta se cobraría a 0,00 € en silencio: es exactamente el error que
        // no se quiere un viernes por la tarde. Se avisa, y además se bloquea el cobro hasta corregirlo.
        if (linea.PrecioUnitario <= 0)
        {
            Avisar($"⚠ «{articulo.Descripcion}» no tiene precio de venta (0,00 €): se cobraría a cero. " +
                   "Ponle precio en Artículos, o quita la línea del ticket.");
            return;
        }
        // El TPV puede vender por encima del stock — no se bloquea en caja —, pero se avisa de que
        // el inventario va a quedar en negativo y hay que revisarlo.
        if (linea.Cantidad > articulo.StockActual)
            Avisar($"⚠ «{articulo.Descripcion}»: pides {linea.Cantidad:0.##} y hay " +
                   $"{Math.Max(0, articulo.StockActual):0.##} en stock. Se vende igualmente; revisa el inventario.");
        else
            Informar($"Añadido: {articulo.Descripcion}");
    }

    [RelayCommand]
    private void Incrementar(LineaTpv linea)
    {
        linea.Cantidad += 1;
        // El TPV vende por encima del stock — no se bloquea en caja —, pero se avisa, para que no se
        // entregue con el stock en negativo sin darse cuenta.
        if (linea.ArticuloId != null && linea.Cantidad > linea.StockDisponible)
            Avisar($"⚠ «{linea.Descripcion}»: pides {linea.Cantidad:0.##} y hay " +
                   $"{Math.Max(0, linea.StockDisponible):0.##} en stock. Se vende igualmente; revisa el inventario.");
    }

    [RelayCommand]
    private void Decrementar(LineaTpv linea)
    {
        linea.Cantidad -= 1;
        // Dropping to zero removes the line rather than keeping a zero-quantity entry.
        if (linea.Cantidad <= 0)
        {
            Lineas.Remove(linea);
            RecalcularTotal();
        }
    }

    [RelayCommand]
    private void Quitar(LineaTpv linea)
    {
        Lineas.Remove(linea);
        RecalcularTotal();
    }

    private void RecalcularTotal()
    {
        // Cada tipo de IVA con su base JUNTOS (total = Σ bases + Σ cuotas), para que lo que se cobra sea
        // EXACTO lo impreso en el ticket y en el libro — sin céntimos perdidos al partir cuota e importe.
        decimal t = 0;
        // The total is computed per VAT rate. For example, a 21% group whose rounded bases add up
        // to 15.00 contributes 15.00 plus a rounded cuota of 3.15.
        foreach (var grupo in Lineas.GroupBy(l => l.TipoIVA))
        {
            var baseG = grupo.Sum(l => Impuestos.Redondear(l.Subtotal));
            t += baseG + Impuestos.Redondear(baseG * grupo.Key / 100m);
        }
        Total = t;
    }

    // ---------------------------
    // Cobro y ticket
    // ---------------------------

    [RelayCommand]
    private async Task CobrarAsync()
    {
        // A read-only licence blocks charging before any other check.
        if (_licencia.SoloLectura)
        {
            Avisar("Suscripción caducada. Tus datos están a salvo; renueva para volver a cobrar.");
            return;
        }
        if (Lineas.Count == 0)
        {
            Avisar("El ticket está vacío. Pita alguna pieza.");
            return;
        }

        // Pieza sin precio de venta: se habría cobrado a 0,00 € sin avisar de nada. Es donde más falla
        // una caja — aviso a voces, no anotación a media tinta.
        var sinPrecio = Lineas.Where(l => l.PrecioUnitario <= 0).ToList();
        if (sinPrecio.Count > 0)
        {
            Avisar($"No se ha cobrado: {sinPrecio.Count} línea(s) van a 0,00 € " +
                   $"({string.Join(", ", sinPrecio.Select(l => l.Descripcion))}). " +
                   "Ponles precio en Artículos o quítalas del ticket.");
            return;
        }

        var cfg = _configService.Obtener();
        if (string.IsNullOrWhiteSpace(cfg.NifCif))
        {
            Avisar("Configura el NIF/CIF del taller en Configuración antes de cobrar (obligatorio para Veri*Factu).");
            return;
        }
        // Solo EFECTIVO admite calcular cambio, y por eso se bloquea el entregado MENOS que el total.
        // En tarjeta, `Entregado` no se usa (el importe íntegro se carga en datáfono): si sigue a cero
        // —o con el valor del cobro en efectivo— no debe bloquear; el libro registra el total.
        if (EsContado && Entregado > 0 && Entregado < Total)
        {
            Avisar($"El entregado ({Entregado:0.00} €) es menor que el total ({Total:0.00} €). " +
                   "Corrígelo, o déjalo a 0 si no quieres calcular el cambio.");
            return;
        }

        // Orden keeps the order in which the lines were scanned.
        var lineas = Lineas.Select((l, i) => new LineaFactura
        {
            ArticuloId = l.ArticuloId,
            Descripcion = l.Descripcion,
            Cantidad = l.Cantidad,
            PrecioUnitario = l.PrecioUnitario,
            TipoIVALinea = l.TipoIVA,
            Orden = i
        }).ToList();

        Factura ticket;
        DatosTaller datos;
        try
        {
            ticket = await _facturaRepo.CrearSimplificadaAsync(
                Destinatario, lineas, 21m, 0m, FormaPago, UsuarioSesion, cfg.NifCif ?? "",
                _session.UsuarioActual?.Id);
        }
        catch (Exception ex)
        {
            Avisar("No se pudo cobrar: " + ex.Message);
            return;
        }

        // Capture these before the reset. Clearing Entregado and Total would turn Cambio into 0.
        var cambio = Cambio;
        var eraContado = EsContado;
        Lineas.Clear();
        Entregado = 0;
        Destinatario = "";
        RecalcularTotal();

        // Veri*Factu: ticket simplificado también al registro. No se bloquea el cobro por un fallo aquí.
        string avisoFiscal;
        // The ticket is already saved at this point. A Veri*Factu failure only adds a warning and
        // leaves the charge in place.
        try { avisoFiscal = AvisoRegistroFiscal.Texto(await _verifactu.RegistrarAsync(ticket)); }
        catch (Exception exF) { avisoFiscal = "\n⚠ El cobro se registró, pero el registro Veri*Factu queda pendiente (se reintentará automáticamente): " + exF.Message; }

        datos = new DatosTaller
        {
            Nombre = cfg.NombreTaller,
            NifCif = cfg.NifCif,
            Direccion = cfg.Direccion,
            Telefono = cfg.Telefono,
            Email = cfg.Email,
            LogoPath = cfg.LogoPathODefecto
        };

        string? avisoTicket = null;
        try
        {
            var pdf = await _facturaRepo.GenerarPdfAsync(ticket.Id, datos);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdf) { UseShellExecute = true });
        }
        catch (Exception exT)
        {
            // The charge stands. Only printing or opening the PDF failed.
            avisoTicket = " ⚠ El cobro se registró, pero NO se pudo imprimir/abrir el ticket: " + exT.Message;
        }

        var texto = eraContado && cambio > 0
            ? $"✓ Ticket {ticket.Numero} cobrado. Cambio a devolver: {cambio:0.00} €"
            : $"✓ Ticket {ticket.Numero} cobrado.";
        Informar(texto + avisoFiscal + avisoTicket);
        EnfocarEscaner?.Invoke();
    }

    [RelayCommand]
    private void Cancelar()
    {
        Lineas.Clear();
        Entregado = 0;
        Destinatario = "";
        RecalcularTotal();
        Informar("Ticket cancelado.");
        EnfocarEscaner?.Invoke();
    }
}
