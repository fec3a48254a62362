/*
 * Edits the vehicle reception sheet for one work order and lets the customer sign it. The window
 * loads the sheet from the repository, or starts a new one, and binds it as DataContext.
 * Signatures are drawn on an ink canvas. Guardar_Click and Imprimir_Click both copy the fuel
 * choice and the order id into the shared _ficha, turn any drawn strokes into a PNG and save
 * through the repository. Printing then fills DatosTaller from the configuration and opens the
 * generated PDF with the shell. A stored signature appears as a locked image until the user
 * chooses to sign again, which throws it away.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Taller.Data;
using Taller.Domain;
using ConfigTaller = Taller.App.Services.ConfiguracionTaller;

namespace Taller.App.Views;

public partial class FichaRecepcionVehiculoWindow : Window
{
    private readonly int _otId;
    /// <summary>Kilómetros que ya lleva anotados la OT, para no pedírselos dos veces</summary>
    private readonly int? _kmEntrada;
    private readonly FichaRecepcionVehiculoRepository _repo;
    private readonly Taller.App.Services.ConfiguracionTallerService _configService;
    /// <summary>
    /// Starts as an empty sheet so the handlers have an object before CargarAsync finishes;
    /// CargarAsync replaces it, and both save handlers change this same instance.
    /// </summary>
    private FichaRecepcionVehiculo _ficha = new();

    public FichaRecepcionVehiculoWindow(
        int otId,
        FichaRecepcionVehiculoRepository repo,
        Taller.App.Services.ConfiguracionTallerService configService,
        int? kmEntrada = null)
    {
        InitializeComponent();
        _otId = otId;
        _kmEntrada = kmEntrada;
        _repo = repo;
        _configService = configService;

        // Strokes are black, 3 units wide and curve-fitted; CapturarFirmaSiHay renders the canvas
        // as drawn, so these attributes are what ends up in the PNG.
        CanvasFirma.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = Colors.Black,
            Width = 3,
            Height = 3,
            FitToCurve = true
        };

        // The load task is discarded so the constructor can return at once; CargarAsync catches
        // its own load errors by warning and closing.
        _ = CargarAsync();
    }

    private async Task CargarAsync()
    {
        try
        {
            // When the order has no sheet yet, a new one is started for this order, prefilled with
            // _kmEntrada (null if the caller passed none).
            _ficha = await _repo.ObtenerPorOTAsync(_otId)
                      ?? new FichaRecepcionVehiculo { OrdenTrabajoId = _otId, KmEntrada = _kmEntrada };
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo cargar la ficha de recepción: {ex.Message}",
                "Ficha de recepción", MessageBoxButton.OK, MessageBoxImage.Warning);
            // On a load failure the window closes instead of staying open on the empty placeholder
            // sheet.
            Close();
            return;
        }

        // DataContext is set only after the sheet is resolved, so the bindings see the loaded or
        // new instance and not the placeholder.
        DataContext = _ficha;

        // Seleccionar combustible actual
        foreach (System.Windows.Controls.ComboBoxItem item in CboCombustible.Items)
        {
            // Matches the item's displayed text against the stored string, so the XAML item
            // contents and stored NivelCombustible values must be spelled exactly alike.
            if (item.Content?.ToString() == _ficha.NivelCombustible)
            {
                CboCombustible.SelectedItem = item;
                break;
            }
        }
        // With no match, for example a new sheet whose level matches no item, the second item
        // becomes the default; the count check avoids an out-of-range index when there are fewer
        // than two items.
        if (CboCombustible.SelectedItem == null && CboCombustible.Items.Count > 1)
            CboCombustible.SelectedIndex = 1;

        // Only a non-empty stored PNG switches to locked-image mode; a null or zero-length value
        // leaves the canvas open for signing.
        if (_ficha.FirmaImagen is { Length: > 0 })
            MostrarFirmaGuardada(_ficha.FirmaImagen);
    }

    /// <summary>
    /// Muestra la firma ya guardada y la bloquea, en vez de reabrir el panel de firma.
    /// Un documento firmado no debería poder modificarse a mano, y además la ficha
    /// anula la firma sola si cambias algo de lo que se firmó.
    /// </summary>
    private void MostrarFirmaGuardada(byte[] png)
    {
        var img = new BitmapImage();
        using (var ms = new MemoryStream(png))
        {
            img.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the MemoryStream can be disposed
            // when the using block ends.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
        }
        img.Freeze();

        ImgFirma.Source = img;
        ImgFirma.Visibility = Visibility.Visible;
        // Hiding the canvas also makes CapturarFirmaSiHay skip capture, so a save keeps the stored
        // signature bytes as they are.
        CanvasFirma.Visibility = Visibility.Collapsed;
        BtnLimpiarFirma.Visibility = Visibility.Collapsed;
        BtnFirmarDeNuevo.Visibility = Visibility.Visible;
    }

    private void LimpiarFirma_Click(object sender, RoutedEventArgs e)
    {
        // Clears only the strokes on the canvas; a signature already stored in _ficha is not
        // touched.
        CanvasFirma.Strokes.Clear();
    }

    private void FirmarDeNuevo_Click(object sender, RoutedEventArgs e)
    {
        // Dropping the stored bytes means the next save keeps no signature unless a new one is
        // drawn, because CapturarFirmaSiHay only fills FirmaImagen when there are strokes.
        _ficha.FirmaImagen = null;
        ImgFirma.Source = null;
        ImgFirma.Visibility = Visibility.Collapsed;
        CanvasFirma.Strokes.Clear();
        CanvasFirma.Visibility = Visibility.Visible;
        BtnLimpiarFirma.Visibility = Visibility.Visible;
        BtnFirmarDeNuevo.Visibility = Visibility.Collapsed;
    }

    /// <summary>Convierte lo que esté dibujado en el lienzo de firma (si hay algo) en PNG.</summary>
    private void CapturarFirmaSiHay()
    {
        // Nothing is captured while the canvas is hidden (a stored signature is on show) or empty,
        // so FirmaImagen keeps what it already holds.
        if (CanvasFirma.Visibility != Visibility.Visible || CanvasFirma.Strokes.Count == 0)
            return;

        // The bitmap takes the canvas's rendered size in whole pixels at 96 DPI; the casts
        // truncate, so a canvas 400.7 wide gives 400 pixels.
        var rtb = new RenderTargetBitmap(
            (int)CanvasFirma.ActualWidth,
            (int)CanvasFirma.ActualHeight,
            96,
            96,
            PixelFormats.Pbgra32);
        rtb.Render(CanvasFirma);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        // The new PNG bytes replace any earlier signature on the sheet.
        _ficha.FirmaImagen = ms.ToArray();
    }

    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        // The selected combo text overrides the bound value, and an item with no content falls
        // back to "1/4"; with nothing selected, the current value stays.
        if (CboCombustible.SelectedItem is System.Windows.Controls.ComboBoxItem cbi)
            _ficha.NivelCombustible = cbi.Content?.ToString() ?? "1/4";

        // Setting the id here ties the saved sheet to _otId even when the empty placeholder is
        // saved before loading completes.
        _ficha.OrdenTrabajoId = _otId;

        // Capture must run before GuardarAsync so a freshly drawn signature is part of what gets
        // saved.
        CapturarFirmaSiHay();
        var resultado = await _repo.GuardarAsync(_ficha);
        // The repository's save result flags that a stored signature was withdrawn because signed
        // data changed, and the user is warned to ask for it again.
        if (resultado.FirmaAnulada)
        {
            MessageBox.Show(
                "Has cambiado datos que el cliente ya había firmado (daños, dotación, " +
                "kilómetros…), así que se ha RETIRADO la firma.\n\n" +
                "Vuelve a pedírsela: una ficha firmada que dice algo distinto de lo que " +
                "se firmó no sirve para defenderse, y puede volverse en contra.",
                "Firma retirada", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else
        {
            MessageBox.Show("Ficha de recepción guardada.", "Guardado", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // The window closes after either message, without setting DialogResult.
        Close();
    }

    private async void Imprimir_Click(object sender, RoutedEventArgs e)
    {
        // Same preparation as Guardar_Click, so the printed sheet matches what is on screen.
        if (CboCombustible.SelectedItem is System.Windows.Controls.ComboBoxItem cbi)
            _ficha.NivelCombustible = cbi.Content?.ToString() ?? "1/4";

        _ficha.OrdenTrabajoId = _otId;
        CapturarFirmaSiHay();
        // The sheet is saved first because the PDF is requested only by order id; the FirmaAnulada
        // result of this save is not checked.
        await _repo.GuardarAsync(_ficha);

        // The workshop's identity for the PDF is copied from the current configuration into
        // DatosTaller.
        var cfg = _configService.Obtener();
        var datos = new DatosTaller
        {
            Nombre = cfg.NombreTaller,
            NifCif = cfg.NifCif,
            Direccion = cfg.Direccion,
            Telefono = cfg.Telefono,
            Email = cfg.Email
        };

        try
        {
            var path = await _repo.GenerarPdfAsync(_otId, datos);
            // UseShellExecute opens the PDF with the system's default handler for its file type
            // instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al generar PDF: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
