/*
 * Builds the list of cash invoices still owed by customers who have an IBAN and a SEPA mandate,
 * and lets the user tick which ones to collect. The ticked lines are exported as a pain.008 XML
 * file and saved as a numbered batch. CargarAsync skips invoices already held by a batch that is
 * not annulled. ExportarXmlAsync runs every check and builds the XML before it writes anything to
 * the database, and it deletes the saved batch again if the file cannot be written. Annulling only
 * sets a flag, and that flag is enough to give the invoices back to the list on the next load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// Remesas SEPA: las facturas en efectivo pendientes con cuenta bancaria se agrupan en un
/// fichero <c>pain.008</c> (adeudo directo) que el taller sube al banco para cobrar.
/// </summary>
public partial class SepaRemesaViewModel : ObservableObject
{
    private readonly TallerDbContext _db;
    private readonly ConfiguracionTallerService _config;
    private readonly SepaRemesaService _sepaService;
    private readonly LicenciaService _licencia;
    /// <summary>
    /// Optional. When null, the permission check for annulling is skipped and the batch user falls
    /// back to the Windows user name.
    /// </summary>
    private readonly SessionService? _session;

    public ObservableCollection<SepaLineaItem> Lineas { get; } = new();
    public ObservableCollection<RemesaSepa> Remesas { get; } = new();

    /// <summary>
    /// Set once when the view model is built, five days after that day's date.
    /// </summary>
    [ObservableProperty] private DateTime fechaCobro = DateTime.Today.AddDays(5);
    [ObservableProperty] private string mensaje = string.Empty;

    /// <summary>
    /// Recomputed on every read, adding the pending amounts of ticked lines only. LineaCambiada and
    /// CargarAsync raise its change notice because the collection itself does not.
    /// </summary>
    public decimal TotalRemesa => Lineas.Where(l => l.Incluir).Sum(l => l.Total);

    public SepaRemesaViewModel(
        TallerDbContext db,
        ConfiguracionTallerService config,
        SepaRemesaService sepaService,
        LicenciaService licencia,
        SessionService? session = null)
    {
        _db = db;
        _config = config;
        _sepaService = sepaService;
        _licencia = licencia;
        _session = session;

        // The first load is handed to CargaDatos.EnColaAsync and not awaited. Any failure text it
        // reports is shown in Mensaje.
        _ = CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    }

    /// <summary>
    /// Reads the ids of invoices in live batches into a HashSet, then reads Emitida or
    /// VencidaSinPagar cash invoices whose customer has an IBAN, a mandate and a mandate date,
    /// ordered by due date.
    /// </summary>
    [RelayCommand]
    public async Task CargarAsync()
    {
        // Ya viajaron en otra remesa que sigue viva: no vuelven a aparecer.
        var yaRemesadas = (await _db.LineasRemesaSepa
            .Where(l => l.Remesa != null && !l.Remesa.Anulada)
            .Select(l => l.FacturaId)
            .ToListAsync())
            .ToHashSet();

        // Pendientes de cobro: en efectivo, finalizadas/cobradas parcialmente, con IBAN y mandato.
        var facturas = await _db.Facturas
            .Include(f => f.Cliente)
            .Where(f => (f.Estado == EstadoFactura.Emitida || f.Estado == EstadoFactura.VencidaSinPagar)
                && f.FormaPago == FormaPago.Contado
                && f.Cliente != null
                && f.Cliente.IBAN != null && f.Cliente.IBAN != ""
                && f.Cliente.MandatoSEPA != null && f.Cliente.MandatoSEPA != ""
                && f.Cliente.FechaMandatoSEPA != null)
            .OrderBy(f => f.FechaVencimiento)
            .ToListAsync();

        // Handlers are detached before clearing so the discarded items keep no reference to this
        // view model.
        foreach (var l in Lineas)
            l.PropertyChanged -= LineaCambiada;
        Lineas.Clear();
        foreach (var f in facturas)
        {
            if (yaRemesadas.Contains(f.Id))
                continue;
            // A null paid amount counts as zero. For example, a total of 121.00 with 21.00 paid
            // gives 100.00. Zero or negative results are skipped on the next line.
            var pendiente = f.Total - (f.ImportePagado ?? 0m);
            if (pendiente <= 0) continue;
            // The line carries the pending amount, not the invoice total, and that amount goes
            // into both the XML and the batch lines.
            var linea = new SepaLineaItem(f, pendiente);
            linea.PropertyChanged += LineaCambiada;
            Lineas.Add(linea);
        }

        Remesas.Clear();
        // Only the 20 highest ids are shown, annulled batches included.
        foreach (var r in await _db.RemesasSepa.OrderByDescending(r => r.Id).Take(20).ToListAsync())
            Remesas.Add(r);

        // Clear and Add do not notify TotalRemesa, so it is raised here.
        OnPropertyChanged(nameof(TotalRemesa));
        Mensaje = $"{Lineas.Count} facturas domiciliadas pendientes de remesar.";
    }

    [RelayCommand]
    private async Task ExportarXmlAsync()
    {
        // El add-on de remesas SEPA es de pago: sin él no se genera el XML ni se toca la
        // numeración ni se marcan facturas como remesadas.
        if (!_licencia.TieneFuncion("Sepa"))
        {
            Mensaje = "Tu licencia no incluye el add-on de remesas SEPA. Contacta con soporte para activarlo.";
            return;
        }

        var seleccionadas = Lineas.Where(l => l.Incluir).ToList();
        if (seleccionadas.Count == 0)
        {
            Mensaje = "Selecciona al menos una factura.";
            return;
        }

        // Blank settings get defaults: "Taller" for the name and "NOTPROVIDED" for the BIC. Only a
        // missing IBAN stops the export.
        var cfg = _config.Obtener();
        var creditor = new SepaCreditor(
            cfg.NombreTaller ?? "Taller",
            cfg.IBANTaller ?? string.Empty,
            cfg.BICTaller ?? "NOTPROVIDED",
            cfg.CreditorIdSEPA ?? string.Empty);

        if (string.IsNullOrWhiteSpace(creditor.IBAN))
        {
            Mensaje = "Configura el IBAN del taller en Ajustes antes de generar remesas SEPA.";
            return;
        }

        // The null-forgiving Cliente is backed by the load query, which required a customer.
        var lineasFuente = seleccionadas
            .Select(l => (l.Factura, l.Factura.Cliente!, l.Total))
            .ToList();

        string xml;
        try
        {
            // Only SepaRemesaException is caught and shown. Any other exception propagates, and
            // nothing has been saved at this point.
            xml = _sepaService.GenerarPain008(creditor, lineasFuente, FechaCobro);
        }
        catch (SepaRemesaException ex)
        {
            Mensaje = ex.Message;
            return;
        }

        // Nº de remesa anual secuencial.
        int anio = DateTime.Today.Year;
        string prefijo = $"REM-{anio}-";
        var numerosDelAnio = await _db.RemesasSepa
            .Where(r => r.Numero.StartsWith(prefijo))
            .Select(r => r.Numero)
            .ToListAsync();
        // The last dash-separated part is compared as a number, so 0010 beats 0009. For example,
        // REM-<year>-0003 and REM-<year>-0012 give 12, and the next number is 13, written
        // REM-<year>-0013. An unparsable suffix counts as 0, and with no batches this year the
        // result is 1.
        int siguiente = numerosDelAnio
            .Select(n =>
            {
                var partes = n.Split('-');
                return int.TryParse(partes[^1], out var numero) ? numero : 0;
            })
            .DefaultIfEmpty(0)
            .Max() + 1;

        var remesa = new RemesaSepa
        {
            Numero = $"{prefijo}{siguiente:D4}",
            FechaCobro = FechaCobro,
            Total = seleccionadas.Sum(l => l.Total),
            Usuario = _session?.UsuarioActual?.NombreUsuario ?? Environment.UserName,
            Lineas = seleccionadas
                .Select(l => new LineaRemesaSepa { FacturaId = l.Factura.Id, Importe = l.Total })
                .ToList(),
        };
        // The batch is saved before the file is written, so its lines already exclude these
        // invoices from the next load.
        _db.RemesasSepa.Add(remesa);
        await _db.SaveChangesAsync();

        string ruta;
        try
        {
            var carpeta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "OrdenMotor", "SEPA");
            // Creates the Documents\OrdenMotor\SEPA folder. It does nothing if the folder already
            // exists.
            Directory.CreateDirectory(carpeta);
            // The file is named after the batch number.
            ruta = Path.Combine(carpeta, $"{remesa.Numero}.xml");
            await File.WriteAllTextAsync(ruta, xml);
        }
        catch (Exception ex)
        {
            // Si no se puede escribir el fichero, no puede quedar la remesa marcada como hecha.
            _db.RemesasSepa.Remove(remesa);
            // Undoes the save so the invoices become available again, then reloads before the
            // error message is set, so that the reload's own count message is replaced.
            await _db.SaveChangesAsync();
            await CargarAsync();
            Mensaje = "No se pudo escribir el fichero de la remesa, así que NO se ha generado: " + ex.Message
                + " Las facturas siguen disponibles para remesar.";
            return;
        }

        // The reload drops the exported invoices, and the success message then replaces the count
        // message it sets.
        await CargarAsync();
        Mensaje = $"Remesa {remesa.Numero} generada ({remesa.Total:N2} €): {ruta}. " +
                  "Las facturas incluidas ya no se volverán a ofrecer para remesar.";
        try
        {
            // Opens Explorer with the new file selected. Any failure is ignored because the
            // message already gives the path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{ruta}\"")
            { UseShellExecute = true });
        }
        catch { /* explorador no disponible: el mensaje ya indica la ruta */ }
    }

    /// <summary>
    /// Anula una remesa SOLO en el programa: el pain.008 ya generado seguiría siendo válido
    /// para el banco. Lo que hace es soltar las facturas (la consulta de pendientes solo
    /// mira remesas no anuladas). Va con confirmación.
    /// </summary>
    [RelayCommand]
    private async Task AnularRemesaAsync(RemesaSepa? remesa)
    {
        // A null or already annulled batch is ignored.
        if (remesa == null || remesa.Anulada)
            return;

        // Reuses the invoice-annulling permission, and only when a session exists.
        if (_session != null && !_session.Puede(Permiso.AnularFacturas))
        {
            Mensaje = "No tienes permiso para anular remesas.";
            return;
        }

        // The default button is No, and any answer other than Yes cancels.
        if (System.Windows.MessageBox.Show(
                $"La remesa {remesa.Numero} suma {remesa.Total:N2} €.\n\n" +
                "Anularla NO cancela nada en el banco: si ya enviaste el fichero, hay que anularlo allí. " +
                "Lo que hace es devolver esas facturas a la lista para poder remesarlas otra vez.\n\n¿Anular la remesa?",
                "Anular remesa SEPA", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
            return;

        // Runs through the same queue as loading, and any failure text is prefixed with the
        // annulment error.
        await CargaDatos.EnColaAsync(
            () => AnularAsync(remesa),
            fallo => Mensaje = "No se pudo anular la remesa. " + fallo);
    }

    /// <summary>Anulación lógica. Separado para poder probarse sin la ventana.</summary>
    public async Task AnularAsync(RemesaSepa remesa)
    {
        // Only the flag changes and the batch lines stay stored. CargarAsync ignores lines of
        // annulled batches, which is what releases the invoices.
        remesa.Anulada = true;
        await _db.SaveChangesAsync();
        await CargarAsync();
        Mensaje = $"Remesa {remesa.Numero} anulada. Sus facturas vuelven a estar disponibles para remesar.";
    }

    private void LineaCambiada(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change to Incluir affects the total.
        if (e.PropertyName == nameof(SepaLineaItem.Incluir))
            OnPropertyChanged(nameof(TotalRemesa));
    }
}

/// <summary>Una factura domiciliada pendiente, seleccionable para la remesa.</summary>
public partial class SepaLineaItem : ObservableObject
{
    public Factura Factura { get; }
    /// <summary>
    /// Falls back to the id when the invoice has no number.
    /// </summary>
    public string NumeroFactura => Factura.Numero ?? Factura.Id.ToString();
    public string Cliente => Factura.Cliente?.Nombre ?? "–";
    public string? IBAN => Factura.Cliente?.IBAN;
    public DateTime? Vencimiento => Factura.FechaVencimiento;
    /// <summary>
    /// The pending amount passed in by CargarAsync, not Factura.Total.
    /// </summary>
    public decimal Total { get; }

    /// <summary>
    /// Starts true, so every loaded line is included until the user unticks it.
    /// </summary>
    [ObservableProperty] private bool incluir = true;

    public SepaLineaItem(Factura factura, decimal pendiente)
    {
        Factura = factura;
        Total = pendiente;
    }
}
