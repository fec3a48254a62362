using Microsoft.EntityFrameworkCore;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Taller.Domain;

namespace Taller.Data;

/// <summary>
/// Acceso a datos de vehículos. Las matrículas se comparan normalizadas (ver
/// <see cref="Matriculas"/>), sin tener en cuenta espacios ni guiones.
/// </summary>
public class VehiculoRepository
{
    private readonly TallerDbContext _db;

    public VehiculoRepository(TallerDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Read-only listing: entities come back untracked, so ActualizarAsync attaches them with
    /// Update before saving.
    /// </summary>
    public async Task<List<Vehiculo>> ListarAsync()
    {
        return await _db.Vehiculos
            .AsNoTracking()
            .Include(v => v.Cliente)
            .OrderBy(v => v.Matricula)
            .ToListAsync();
    }

    public async Task<List<Vehiculo>> BuscarAsync(string texto)
    {
        string patron = BusquedaLike.Contiene(texto);
        // Busca también por nombre del titular, para poder localizar un coche sin necesidad
        // de conocer su matrícula. El `Take(20)` va tras el `Where` y el `OrderBy`: si no,
        // limitaría los primeros 20 de toda la tabla antes de aplicar la búsqueda.
        return await _db.Vehiculos
            .AsNoTracking()
            .Include(v => v.Cliente)
            .Where(v =>
                EF.Functions.Like(v.Matricula, patron, BusquedaLike.Escape) ||
                EF.Functions.Like(v.Marca, patron, BusquedaLike.Escape) ||
                EF.Functions.Like(v.Modelo, patron, BusquedaLike.Escape) ||
                (v.Bastidor != null && EF.Functions.Like(v.Bastidor, patron, BusquedaLike.Escape)) ||
                (v.Cliente != null && EF.Functions.Like(v.Cliente.Nombre, patron, BusquedaLike.Escape)))
            .OrderBy(v => v.Matricula)
            .Take(20)
            .ToListAsync();
    }

    public async Task<Vehiculo?> ObtenerAsync(int id)
    {
        return await _db.Vehiculos
            .Include(v => v.OrdenesTrabajo)
            .Include(v => v.Cliente)
            .FirstOrDefaultAsync(v => v.Id == id);
    }

    /// <summary>
    /// Devuelve un vehículo con sus OTs y el historial de estados de cada una, junto con el
    /// importe de sus facturas no anuladas. Trae el historial en la misma consulta, para no
    /// repetir un viaje a base de datos por cada OT.
    /// </summary>
    public async Task<(Vehiculo? Vehiculo, decimal ImporteFacturado)> ObtenerConHistorialAsync(int id)
    {
        Vehiculo? vehiculo = await _db.Vehiculos
            .AsNoTracking()
            .Include(v => v.Cliente)
            .Include(v => v.OrdenesTrabajo)
                .ThenInclude(ot => ot.HistorialEstados)
            .FirstOrDefaultAsync(v => v.Id == id);

        if (vehiculo is null)
        {
            return (null, 0m);
        }

        // Varias OTs del vehículo pueden estar vinculadas a la misma factura viva: se cuenta
        // cada factura una sola vez.
        List<int> otIds = vehiculo.OrdenesTrabajo.Select(ot => ot.Id).ToList();
        // With no OTs the invoice query is skipped and the amount is 0. Filtering out Anulada,
        // grouping and summing run in memory after ToListAsync. Example: two OTs on the same live
        // invoice of 100 plus one OT on an Anulada invoice of 40 give 100, not 240.
        decimal importeFacturado = otIds.Count == 0
            ? 0m
            : (await _db.FacturasOrdenesTrabajo
                    .Where(fot => otIds.Contains(fot.OrdenTrabajoId) && fot.Viva)
                    .Include(fot => fot.Factura)
                    .ToListAsync())
                .Where(fot => fot.Factura is not null && fot.Factura.Estado != EstadoFactura.Anulada)
                .GroupBy(fot => fot.FacturaId)
                .Sum(g => g.First().Factura!.Total);

        return (vehiculo, importeFacturado);
    }

    /// <summary>
    /// Indica si ya existe otro vehículo (excepto el indicado en <paramref name="excluirVehiculoId"/>)
    /// con esa matrícula normalizada, sin tener en cuenta espacios ni guiones.
    /// </summary>
    public async Task<bool> ExisteMatriculaAsync(string matricula, int? excluirVehiculoId = null)
    {
        string m = Matriculas.Normalizar(matricula);
        // Stored plates only lose spaces and hyphens here, so any other difference from the
        // normalized form means no match. With excluirVehiculoId null every vehicle counts; when
        // editing, pass the vehicle's own id so it does not match itself.
        return await _db.Vehiculos.AnyAsync(v =>
            v.Matricula.Replace(" ", "").Replace("-", "") == m &&
            (excluirVehiculoId == null || v.Id != excluirVehiculoId));
    }

    public async Task<Vehiculo> CrearAsync(Vehiculo vehiculo)
    {
        _db.Vehiculos.Add(vehiculo);
        await _db.SaveChangesAsync();
        return vehiculo;
    }

    public async Task ActualizarAsync(Vehiculo vehiculo, int? versionOriginal = null)
    {
        // Update attaches the entity and marks all its properties modified, so every column is
        // written, not just the edited ones.
        _db.Vehiculos.Update(vehiculo);
        if (versionOriginal is not null)
        {
            // Overriding the original Version makes any concurrency check on it use the value the
            // caller read, not the value just attached.
            _db.Entry(vehiculo).Property(v => v.Version).OriginalValue = versionOriginal.Value;
        }
        await _db.SaveChangesAsync();
    }

    public async Task EliminarAsync(int id)
    {
        // A missing id is a no-op rather than an error.
        Vehiculo? vehiculo = await _db.Vehiculos.FindAsync(id);
        if (vehiculo is null)
        {
            return;
        }

        _db.Vehiculos.Remove(vehiculo);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Cambia el titular del vehículo. Devuelve false si el vehículo o el cliente destino no existen.
    /// </summary>
    public async Task<bool> TraspasarAsync(int vehiculoId, int nuevoClienteId, int? versionOriginal = null)
    {
        // FindAsync returns a tracked entity, so only ClienteId is saved below. Both existence
        // checks run before anything changes.
        Vehiculo? vehiculo = await _db.Vehiculos.FindAsync(vehiculoId);
        if (vehiculo is null)
        {
            return false;
        }

        bool clienteExiste = await _db.Clientes.AnyAsync(c => c.Id == nuevoClienteId);
        if (!clienteExiste)
        {
            return false;
        }

        vehiculo.ClienteId = nuevoClienteId;

        if (versionOriginal is not null)
        {
            _db.Entry(vehiculo).Property(v => v.Version).OriginalValue = versionOriginal.Value;
        }

        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Genera un PDF pequeño con matrícula, marca/modelo, titular y un QR con la matrícula,
    /// apto para pegarse en la ventana del coche. Devuelve la ruta del archivo generado.
    /// </summary>
    public async Task<string> GenerarEtiquetaPdfAsync(int vehiculoId)
    {
        // Throws rather than returning null, so callers always get a path to an existing file on
        // success.
        Vehiculo vehiculo = await ObtenerAsync(vehiculoId)
            ?? throw new InvalidOperationException("Vehículo no encontrado.");

        // Set on every call so the license is in place before Document.Create runs.
        QuestPDF.Settings.License = LicenseType.Community;

        using var qrGenerator = new QRCodeGenerator();
        // The QR content is "VEH:" followed by the plate exactly as stored. ECC level Q lets a
        // scanner read it with part of the code damaged. GetGraphic(10) draws each module as 10
        // pixels.
        PngByteQRCode qrCode = new PngByteQRCode(qrGenerator.CreateQrCode("VEH:" + vehiculo.Matricula, QRCodeGenerator.ECCLevel.Q));
        byte[] bytesQr = qrCode.GetGraphic(10);

        // The file name depends only on the plate, so generating again for the same vehicle
        // replaces the earlier label.
        string rutaPdf = Path.Combine(TallerDbContext.DocumentosFolder(),
            "Etiqueta_" + Matriculas.ParaNombreDeArchivo(vehiculo.Matricula) + ".pdf");
        // PDF generation is synchronous, so it runs on a pool thread to keep the caller's thread
        // free.
        await Task.Run(() =>
            EscrituraAtomica.Generar(rutaPdf, temporalPdf =>
                Document.Create(documento =>
                {
                    // Tamaño en puntos (unidad nativa de QuestPDF): ~10x5,3 cm.
                    // 1 punto = 1/72 de pulgada.
                    documento.Page(pagina =>
                    {
                        pagina.Size(280, 150);
                        // The 10-point margin leaves a 260x130-point content area.
                        pagina.Margin(10);
                        pagina.Content().Row(fila =>
                        {
                            fila.RelativeItem().Column(columna =>
                            {
                                columna.Item().Text(vehiculo.Matricula).FontSize(18).Bold();
                                columna.Item().Text(vehiculo.Marca + " " + vehiculo.Modelo).FontSize(10);
                                // A vehicle without a client prints an empty line.
                                columna.Item().Text(vehiculo.Cliente?.Nombre ?? string.Empty).FontSize(10);
                            });
                            // The QR takes a fixed 70 points, leaving the text column 190 points
                            // (260 − 70).
                            fila.ConstantItem(70).Image(bytesQr);
                        });
                    });
                }).GeneratePdf(temporalPdf)));
        return rutaPdf;
    }
}
