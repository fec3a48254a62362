using Taller.Data;
using Taller.Domain;

namespace Taller.App.Services;

/// <summary>
/// Crea un vehículo (con su cliente) y una orden de trabajo en un único paso, dentro de una sola
/// transacción. Sirve para la "entrada" del coche: el mostrador, donde hay prisa, rellena un solo
/// formulario en lugar de ir recorriendo Clientes → Vehículos → Órdenes de trabajo.
///
/// No duplica lógica: los repositorios siguen siendo los dueños de las reglas. El servicio solo
/// orquesta el alta inicial y abre la OT con la avería ya anotada en su descripción, que es donde
/// luego todo el mundo buscará qué se le ha hecho.
/// </summary>
public class EntradaRapidaService
{
    private readonly VehiculoRepository _vehiculoRepo;
    private readonly ClienteRepository _clienteRepo;
    private readonly OrdenTrabajoRepository _otRepo;
    private readonly TallerDbContext _db;
    private readonly LicenciaService? _licencia;

    public EntradaRapidaService(VehiculoRepository vehiculoRepo, ClienteRepository clienteRepo, OrdenTrabajoRepository otRepo,
        TallerDbContext db, LicenciaService? licencia = null)
    {
        _vehiculoRepo = vehiculoRepo;
        _clienteRepo = clienteRepo;
        _otRepo = otRepo;
        _db = db;
        _licencia = licencia;
    }

    /// <summary>Crea (o reutiliza) vehículo + cliente y abre una OT. Devuelve el id de la OT nueva.</summary>
    public async Task<int> CrearAsync(DatosEntradaRapida datos, string usuario)
    {
        // Caducada la licencia: el taller sigue abierto, pero sin dar de alta documentos nuevos.
        if (_licencia?.SoloLectura == true)
            throw new EntradaRapidaException("Suscripción caducada: no se pueden crear documentos nuevos. Renueva la licencia para volver a dar entradas.");
        // Both checks run before the transaction is opened, so rejected input never starts one.
        // Blank or whitespace-only text counts as missing.
        if (string.IsNullOrWhiteSpace(datos.Matricula))
            throw new EntradaRapidaException("La matrícula es obligatoria.");
        if (string.IsNullOrWhiteSpace(datos.Descripcion))
            throw new EntradaRapidaException("Describe la avería o el trabajo a realizar.");

        // Normalised once here. The same form is used both for the duplicate check and for the
        // stored plate, so the two always agree.
        var mat = Matriculas.Normalizar(datos.Matricula);

        // Todo en una transacción: no queremos un cliente o un vehículo colgando sin su OT.
        await using var tx = await _db.Database.BeginTransactionAsync();

        int vehiculoId;
        // When an existing vehicle id is given, the client-name check and the duplicate-plate
        // check are both skipped.
        if (datos.VehiculoExistenteId is { } existenteId)
        {
            // El mostrador reconoció el coche al escribir la matrícula: se reutiliza tal cual.
            vehiculoId = existenteId;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(datos.ClienteNombre))
                throw new EntradaRapidaException("Falta el nombre del cliente.");
            if (await _vehiculoRepo.ExisteMatriculaAsync(mat))
                throw new EntradaRapidaException($"Ya existe un vehículo con la matrícula {mat}. Búscala arriba.");

            var tel = datos.ClienteTelefono?.Trim();
            var nif = datos.ClienteNif?.Trim().ToUpperInvariant();

            // Reutilizar cliente: muchos coches llevan el nombre del concesionario o del autónomo, y
            // duplicarlo por cada alta es exactamente lo que quieren evitar.
            var cliente = await _clienteRepo.BuscarPorNifOTelefonoAsync(nif, tel);
            cliente ??= await _clienteRepo.CrearAsync(new Cliente
            {
                Nombre = datos.ClienteNombre.Trim(),
                Telefono = tel,
                Email = datos.ClienteEmail?.Trim(),
                NifCif = string.IsNullOrWhiteSpace(nif) ? null : nif,
            });

            // The vehicle hangs from the client found or created just above. A null make or model
            // is stored as an empty string.
            var vehiculo = await _vehiculoRepo.CrearAsync(new Vehiculo
            {
                ClienteId = cliente.Id,
                Matricula = mat,
                Marca = (datos.Marca ?? "").Trim(),
                Modelo = (datos.Modelo ?? "").Trim(),
                Anio = datos.Anio,
                Km = datos.Km,
            });
            vehiculoId = vehiculo.Id;
        }

        // La OT nace con la avería como descripción. El km de entrada solo se informa si se conoce.
        var ot = await _otRepo.CrearAsync(new OrdenTrabajo
        {
            VehiculoId = vehiculoId,
            Descripcion = datos.Descripcion.Trim(),
            KmEntrada = datos.Km > 0 ? datos.Km : null,
            Estado = EstadoOT.Pendiente,
        }, usuario);

        // Commit happens only after the order exists. Any exception before this line disposes the
        // transaction uncommitted, which rolls back the client and vehicle created here.
        await tx.CommitAsync();
        return ot.Id;
    }
}
