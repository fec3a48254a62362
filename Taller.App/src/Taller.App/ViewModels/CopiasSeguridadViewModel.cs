/*
 * Drives the backup screen: it lists local backups, reports when the last one was made or failed,
 * creates and restores backups, picks a secondary replica folder, exports all data to a ZIP and
 * wipes working data. Every command that changes data ends by calling Refrescar, which rebuilds
 * Copias and the status texts from the backup service, and the constructor calls it too so the
 * screen opens already filled. Status and errors go to Mensaje, while destructive steps first ask
 * for confirmation in message boxes. The wipe command stays disabled until the user types the
 * confirmation word.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Taller.App.Services;
using Taller.Data;

namespace Taller.App.ViewModels
{
    public partial class CopiasSeguridadViewModel : ObservableObject
    {
        private readonly BackupService _backup;
        private readonly ExportacionService _exportacion;
        private readonly ResetDatosService _reset;
        /// <summary>
        /// Optional; when null, the secondary folder is never loaded or saved and
        /// ElegirCarpetaSecundaria does nothing.
        /// </summary>
        private readonly ConfiguracionTallerService? _configService;

        public ObservableCollection<CopiaInfo> Copias { get; } = new();

        [ObservableProperty] private string estadoUltimaCopia = "";
        [ObservableProperty] private string? motivoUltimoFallo;
        [ObservableProperty] private bool copiaReciente;
        [ObservableProperty] private CopiaInfo? copiaSeleccionada;
        [ObservableProperty] private string? mensaje;
        [ObservableProperty] private string? carpetaSecundaria;

        public CopiasSeguridadViewModel(BackupService backup, ExportacionService exportacion, ResetDatosService reset, ConfiguracionTallerService? configService = null)
        {
            _backup = backup;
            _exportacion = exportacion;
            _reset = reset;
            _configService = configService;
            CarpetaSecundaria = configService?.Obtener().CarpetaCopiasSecundaria;
            Refrescar();
        }

        [RelayCommand]
        private void ElegirCarpetaSecundaria()
        {
            // Without a configuration service the choice could not be persisted, so the dialog is
            // not even shown.
            if (_configService == null) return;
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Carpeta para replicar las copias (otro disco, NAS o unidad de red)"
            };
            // Cancelling the dialog leaves both the shown folder and the stored setting unchanged.
            if (dlg.ShowDialog() != true) return;

            CarpetaSecundaria = dlg.FolderName;
            // The whole configuration is read back and saved with only this field changed, so the
            // other settings keep the values Obtener returned.
            var cfg = _configService.Obtener();
            cfg.CarpetaCopiasSecundaria = dlg.FolderName;
            _configService.Guardar(cfg);
            Mensaje = "A partir de ahora cada copia se replica también en esa carpeta.";
        }

        /// <summary>
        /// Each change re-evaluates PuedeBorrar, so the wipe button enables and disables as the
        /// user types.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(EmpezarDeCeroCommand))]
        private string textoConfirmacion = "";

        /// <summary>
        /// Trimming and upper-casing accept inputs such as " borrar " or "Borrar"; anything else,
        /// including an empty box, keeps the command disabled.
        /// </summary>
        private bool PuedeBorrar() => TextoConfirmacion.Trim().ToUpperInvariant() == "BORRAR";

        [RelayCommand(CanExecute = nameof(PuedeBorrar))]
        private async Task EmpezarDeCeroAsync()
        {
            // Si ya se han emitido facturas reales (aunque sean de prueba), no se
            // permite borrar: la ley obliga a conservarlas y
            // ahora tienen código Veri*Factu. Habría que restaurar una copia.
            if (await _reset.HayFacturasRealesAsync())
            {
                System.Windows.MessageBox.Show(
                    "No se puede empezar de cero: ya tienes facturas emitidas con registro Veri*Factu " +
                    "y la ley obliga a conservarlas.\n\n" +
                    "Si estabas probando y quieres una base limpia, restaura una copia anterior " +
                    "o contacta con soporte. Tus datos los puedes exportar cuando quieras.",
                    "Facturas protegidas por ley",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The invoice check runs before this prompt, so a user with real invoices never
            // reaches the confirmation or the backup.
            if (System.Windows.MessageBox.Show(
                    "Vas a BORRAR todos los datos de trabajo: clientes, vehículos, órdenes, presupuestos, facturas, " +
                    "stock, proveedores, citas y caja.\n\n" +
                    "Se conservan tu configuración, usuarios, operarios y almacenes.\n\n" +
                    "Antes se hará una copia de seguridad automática. Esto NO se puede deshacer salvo restaurando esa copia.\n\n" +
                    "¿Seguro que quieres empezar de cero?",
                    "Empezar de cero",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
                != System.Windows.MessageBoxResult.Yes) return;

            // Copia de seguridad previa obligatoria
            var (ok, msg) = await Task.Run(() => _backup.HacerCopiaAhora());
            // A failed backup does not stop the wipe outright: a second prompt, defaulting to No,
            // lets the user go on without a copy, and any answer but Yes cancels.
            if (!ok)
            {
                if (System.Windows.MessageBox.Show(
                        $"NO se ha podido hacer la copia de seguridad previa:\n{msg}\n\nSi sigues, el borrado será IRRECUPERABLE. ¿Borrar de todas formas?",
                        "Sin copia de seguridad",
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No)
                    != System.Windows.MessageBoxResult.Yes)
                {
                    Mensaje = "Cancelado: no se ha borrado nada.";
                    return;
                }
            }

            // Failures while deleting are caught and reported in Mensaje, so the command ends
            // without a dialog in that case.
            try
            {
                // false = NO dejar la facturacion a 0.
                // Se empieza de cero pero las series SIGUEN por donde iban.
                await _reset.BorrarDatosDeTrabajoAsync();
                // Clearing the confirmation text disables the command again, so another wipe needs
                // the word typed anew.
                TextoConfirmacion = "";
                Refrescar();
                System.Windows.MessageBox.Show(
                    "Listo. Se han borrado los datos de prueba (hay una copia por si acaso).\n\n" +
                    "Cierra y vuelve a abrir la aplicación para empezar limpio.",
                    "Empezar de cero", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Mensaje = "No se pudo completar: " + ex.Message;
            }
        }

        [RelayCommand]
        private async Task ExportarMisDatosAsync()
        {
            // The suggested file name embeds today's date in yyyy-MM-dd form; cancelling returns
            // without touching Mensaje.
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Exportar todos mis datos",
                Filter = "Archivo ZIP (*.zip)|*.zip",
                FileName = $"mis_datos_ordenmotor_{DateTime.Now:yyyy-MM-dd}.zip"
            };
            if (sfd.ShowDialog() != true) return;

            try
            {
                await _exportacion.ExportarTodoAsync(sfd.FileName);
                Mensaje = "✓ Datos exportados. Dentro del ZIP tienes clientes, vehículos, artículos, proveedores y facturas en CSV (Excel).";
            }
            catch (Exception ex)
            {
                Mensaje = "No se pudo exportar: " + ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds the list and both status texts from the backup service; Copias is cleared and
        /// refilled so it mirrors the order ListarCopiasLocales returns.
        /// </summary>
        private void Refrescar()
        {
            Copias.Clear();
            foreach (var c in _backup.ListarCopiasLocales())
                Copias.Add(c);

            var fallo = _backup.UltimoFalloDeCopia();
            // Item1 of the failure tuple is its time and Item2 its reason; when no failure is
            // recorded the warning is hidden by setting null.
            MotivoUltimoFallo = fallo is null
                ? null
                : $"⚠ La ultima copia automatica fallo el {fallo.Value.Item1:dd/MM/yyyy HH:mm}: {fallo.Value.Item2}";

            var ultima = _backup.UltimaCopiaLocal();
            // With no local backup the status becomes a warning and CopiaReciente is false.
            if (ultima is null)
            {
                EstadoUltimaCopia = "⚠ Todavía no hay ninguna copia de seguridad.";
                CopiaReciente = false;
                return;
            }
            var horas = (DateTime.Now - ultima.Value).TotalHours;
            // A copy counts as recent up to 26 hours old. Example: 30 hours ago gives false and
            // the text says (int)(30 / 24) = 1 day; 20 hours ago gives true.
            CopiaReciente = horas <= 26;
            EstadoUltimaCopia = CopiaReciente
                ? $"✓ Tus datos están a salvo. Última copia: {ultima.Value:dd/MM/yyyy HH:mm}."
                : $"⚠ Hace {(int)(horas / 24)} día(s) que no se hace copia. Pulsa 'Hacer copia ahora'.";
        }

        [RelayCommand]
        private async Task HacerCopiaAhoraAsync()
        {
            Mensaje = "Creando copia de seguridad…";
            // The backup runs on a pool thread so the window stays responsive; its summary is
            // shown whether it succeeded or not, and Refrescar then picks up the new copy or the
            // failure.
            var (ok, resumen) = await Task.Run(() => _backup.HacerCopiaAhora());
            Mensaje = resumen;
            Refrescar();
        }

        [RelayCommand]
        private async Task RestaurarSeleccionadaAsync()
        {
            // Without a selection nothing is asked or restored.
            if (CopiaSeleccionada is null)
            {
                Mensaje = "Selecciona primero una copia de la lista.";
                return;
            }

            var confirm = System.Windows.MessageBox.Show(
                $"Se van a SUSTITUIR tus datos actuales por los de la copia del {CopiaSeleccionada.FechaTexto}.\n\n" +
                "Se guarda antes una copia de los datos actuales por si acaso. ¿Continuar?",
                "Restaurar copia de seguridad",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            // Mensaje gets the service's message on any outcome, but only a success also pops up a
            // dialog.
            var (ok, mensaje) = await _backup.RestaurarDesdeArchivoAsync(CopiaSeleccionada.Ruta);
            Mensaje = mensaje;

            if (ok)
            {
                System.Windows.MessageBox.Show(mensaje, "Copia restaurada",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
    }
}
