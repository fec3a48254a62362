/*
 * Builds a cash-flow forecast for the view. Unpaid customer invoices become expected collections,
 * grouped by how soon they fall due. Open supplier orders and pending supplier invoices become
 * expected payments, and the forecast balance is collections minus payments. CargarAsync rebuilds
 * both collections first and then derives every total from them. A separate warning reports
 * received orders with no supplier invoice, which the balance leaves out, and the PDF export reads
 * only the current Cobros rows.
 */
using System.IO;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels
{
    public partial class PrevisionTesoreriaViewModel : ObservableObject
    {
        private readonly FacturaRepository _facturaRepo;
        private readonly PedidoProveedorRepository _pedidoRepo;
        private readonly InformesRepository _informesRepo;
        // Facturas recibidas del proveedor: entran en los pagos previstos y
        // su pedido ya no cuenta como recibido sin facturar.
        private readonly FacturaProveedorRepository? _facturaProveedorRepo;

        /// <summary>
        /// Both collections are cleared and refilled on each load, so rows never accumulate across
        /// reloads.
        /// </summary>
        public ObservableCollection<FilaCobro> Cobros { get; } = new();
        public ObservableCollection<FilaPago> Pagos { get; } = new();

        [ObservableProperty]
        private decimal cobrosVencido;
        [ObservableProperty]
        private decimal cobros7Dias;
        [ObservableProperty]
        private decimal cobros30Dias;
        [ObservableProperty]
        private decimal cobrosMasAdelante;
        [ObservableProperty]
        private decimal totalCobros;

        [ObservableProperty]
        private decimal totalPagos;

        // Aviso, no KPI: los pedidos ya recibidos aún sin factura del
        // proveedor no entran en los pagos previstos. Son dinero
        // comprometido que el SaldoPrevisto no cuenta.
        [ObservableProperty]
        private int pedidosRecibidosSinFacturar;

        [ObservableProperty]
        private decimal importeRecibidoSinFacturar;

        /// <summary>
        /// Empty when the count is zero, so the view can bind to it directly and show nothing.
        /// </summary>
        public string AvisoRecibidoSinFacturar =>
            PedidosRecibidosSinFacturar == 0
                ? string.Empty
                : $"⚠ No se incluyen {PedidosRecibidosSinFacturar} pedido(s) ya recibidos por " +
                  $"{ImporteRecibidoSinFacturar:0.00} € que el proveedor aún no ha facturado. Es dinero " +
                  "comprometido: el saldo previsto de abajo es mejor que el real.";

        /// <summary>
        /// The warning text is computed and has no backing field, so both of its inputs must raise
        /// its change notification from their hooks.
        /// </summary>
        partial void OnPedidosRecibidosSinFacturarChanged(int value) =>
            OnPropertyChanged(nameof(AvisoRecibidoSinFacturar));

        partial void OnImporteRecibidoSinFacturarChanged(decimal value) =>
            OnPropertyChanged(nameof(AvisoRecibidoSinFacturar));

        [ObservableProperty]
        private decimal saldoPrevisto;
        [ObservableProperty]
        private string? mensaje;
        [ObservableProperty]
        private string? error;

        /// <summary>
        /// When facturaProveedorRepo is omitted, no supplier invoices enter the payments, and every
        /// received order counts as unbilled.
        /// </summary>
        public PrevisionTesoreriaViewModel(
            FacturaRepository facturaRepo,
            PedidoProveedorRepository pedidoRepo,
            InformesRepository informesRepo,
            FacturaProveedorRepository? facturaProveedorRepo = null)
        {
            _facturaRepo = facturaRepo;
            _pedidoRepo = pedidoRepo;
            _informesRepo = informesRepo;
            _facturaProveedorRepo = facturaProveedorRepo;
            // The initial load is handed to CargaDatos.EnColaAsync together with a callback that
            // stores any failure text in Error.
            CargaDatos.EnColaAsync(CargarAsync, fallo => Error = fallo);
        }

        [RelayCommand]
        public async Task CargarAsync()
        {
            // Due dates are compared through .Date against today's midnight, so buckets are
            // decided by whole days. With today as D, a due date of D goes to the 7-day bucket
            // (not overdue), D+7 stays there, and D+8 moves to "8 a 30 días".
            var hoy = DateTime.Today;

            // --- Cobros: facturas emitidas o parciales, pendiente > 0 ---
            // Factura.ImportePagado es decimal?: sin cobros lo trae null y
            // cuenta como cero.
            var facturas = (await _facturaRepo.BuscarAsync(null, null, int.MaxValue))
                .Where(f => f.Estado == EstadoFactura.Emitida || f.Estado == EstadoFactura.VencidaSinPagar)
                .Select(f => new { Factura = f, Pendiente = f.Total - (f.ImportePagado ?? 0m) })
                .Where(x => x.Pendiente > 0)
                .ToList();

            Cobros.Clear();
            // A missing due date sorts as DateTime.MaxValue, so undated invoices come last.
            foreach (var x in facturas.OrderBy(x => x.Factura.FechaVencimiento ?? DateTime.MaxValue))
            {
                var f = x.Factura;
                var vencimiento = f.FechaVencimiento?.Date;
                string tramo;
                // These bucket strings must match the literals summed below exactly, or amounts
                // silently drop out of the bucket totals.
                if (vencimiento is null)
                    tramo = "Sin fecha";
                else if (vencimiento < hoy)
                    tramo = "Vencido";
                else if (vencimiento <= hoy.AddDays(7))
                    tramo = "Próximos 7 días";
                else if (vencimiento <= hoy.AddDays(30))
                    tramo = "8 a 30 días";
                else
                    tramo = "Más de 30 días";

                // Total holds only the outstanding part, e.g. a 500.00 invoice with 200.00
                // collected shows 300.00.
                Cobros.Add(new FilaCobro
                {
                    Numero = f.Numero,
                    Cliente = f.Cliente?.Nombre ?? f.Destinatario ?? "—",
                    Vencimiento = f.FechaVencimiento,
                    Tramo = tramo,
                    Total = x.Pendiente
                });
            }

            CobrosVencido = Cobros.Where(c => c.Tramo == "Vencido").Sum(c => c.Total);
            Cobros7Dias = Cobros.Where(c => c.Tramo == "Próximos 7 días").Sum(c => c.Total);
            Cobros30Dias = Cobros.Where(c => c.Tramo == "8 a 30 días").Sum(c => c.Total);
            // Undated invoices are folded into the latest bucket, so the four bucket totals
            // together equal TotalCobros.
            CobrosMasAdelante = Cobros.Where(c => c.Tramo is "Más de 30 días" or "Sin fecha").Sum(c => c.Total);
            TotalCobros = Cobros.Sum(c => c.Total);

            // --- Pagos: pedidos a proveedor pendientes o recibidos en parte (importe = pendiente de
            // recibir * precio con descuento) ---
            var pedidosPend = await _pedidoRepo.BuscarAsync(null, estado: EstadoPedidoProveedor.Pendiente);
            var pedidosRec = await _pedidoRepo.BuscarAsync(null, estado: EstadoPedidoProveedor.ParcialmenteRecibido);

            Pagos.Clear();
            // Pending and partially received orders are merged and ordered by estimated delivery,
            // with undated ones last.
            foreach (var p in pedidosPend.Concat(pedidosRec)
                                         .OrderBy(p => p.FechaEntregaEstimada ?? DateTime.MaxValue))
            {
                // Only the quantity still to arrive is charged: 10 ordered, 4 received, at 2.50
                // gives 6 × 2.50 = 15.00.
                var importe = p.Lineas.Sum(l => (l.CantidadPedida - l.CantidadRecibida) * l.PrecioConDescuento);
                // Fully received or over-received lines yield zero or less, and such orders are
                // left out.
                if (importe <= 0) continue;
                Pagos.Add(new FilaPago
                {
                    Numero = p.Numero,
                    Proveedor = p.Proveedor?.Nombre ?? "—",
                    EntregaEstimada = p.FechaEntregaEstimada,
                    Importe = Math.Round(importe, 2)
                });
            }

            // Facturas recibidas del proveedor, por su total.
            if (_facturaProveedorRepo is not null)
            {
                // Pending supplier invoices are appended after the orders at their full total.
                // Pagos is therefore sorted within each group, not as a whole.
                var facturasProveedor = await _facturaProveedorRepo.ListarAsync(soloPendientes: true);
                foreach (var f in facturasProveedor.OrderBy(f => f.FechaVencimiento ?? DateTime.MaxValue))
                {
                    Pagos.Add(new FilaPago
                    {
                        Numero = "Fra. " + f.NumeroProveedor,
                        Proveedor = f.Proveedor?.Nombre ?? "—",
                        EntregaEstimada = f.FechaVencimiento,
                        Importe = f.Total
                    });
                }
            }
            TotalPagos = Pagos.Sum(p => p.Importe);

            // A negative value means expected payments exceed expected collections.
            SaldoPrevisto = TotalCobros - TotalPagos;

            // --- Aviso de pedidos ya recibidos pero aún sin facturar ---
            var recibidos = await _pedidoRepo.BuscarAsync(null, estado: EstadoPedidoProveedor.Recibido);
            // This lists all supplier invoices, not only pending ones, so an order whose invoice
            // is already paid still counts as invoiced.
            var conFactura = _facturaProveedorRepo is null
                ? new HashSet<int>()
                : (await _facturaProveedorRepo.ListarAsync())
                    .Where(f => f.PedidoProveedorId.HasValue)
                    .Select(f => f.PedidoProveedorId!.Value)
                    .ToHashSet();
            // Matching is by order Id against PedidoProveedorId. Invoices with no linked order
            // never clear a received order.
            var sinFacturar = recibidos.Where(p => !conFactura.Contains(p.Id)).ToList();
            // The amount values the received quantity at the discounted price, rounded to two
            // decimals.
            PedidosRecibidosSinFacturar = sinFacturar.Count;
            ImporteRecibidoSinFacturar = Math.Round(sinFacturar.Sum(p => p.Lineas.Sum(
                l => l.CantidadRecibida * l.PrecioConDescuento)), 2);
        }

        [RelayCommand]
        private async Task ExportarPdfAsync()
        {
            // The header order must match the order of values in each row array.
            var columnas = new[] { "Factura", "Cliente", "Vencimiento", "Tramo", "Total" };
            var filas = Cobros.Select(c => new[]
            {
                c.Numero,
                c.Cliente,
                c.Vencimiento?.ToString("dd/MM/yyyy") ?? "—",
                c.Tramo,
                c.Total.ToString("0.00 €")
            }).ToList();

            // Only collections are exported; payments and totals do not appear in the PDF.
            var fichero = await _informesRepo.GenerarPdfTablaAsync(
                "Previsión de cobros", columnas, filas, "Tesoreria");
            Mensaje = "PDF generado: " + Path.GetFileName(fichero);
            // UseShellExecute opens the generated file with whatever program the system associates
            // with PDFs.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fichero)
            { UseShellExecute = true });
        }
    }
}
