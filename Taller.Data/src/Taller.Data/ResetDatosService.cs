using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

// =============================================================================
// "Empezar de cero": vaciado de los datos de trabajo para arrancar el programa
// con una base limpia (reciclar el programa con otro cliente dentro).
//
// Veri*Factu exige conservar las facturas emitidas, así que la operación se
// bloquea cuando hay facturas reales, salvo que se fuerce.
// =============================================================================

public class ResetDatosService {
    private TallerDbContext _db;
    public ResetDatosService(TallerDbContext db) { _db=db; }

    /// <summary>Facturas emitidas de verdad. Si hay alguna, no se puede vaciar.</summary>
    public Task<int> ContarFacturasRealesAsync() =>
        _db.Facturas.CountAsync(f=>!f.EsHistorica && f.HashActual!=null);

    public async Task<bool> HayFacturasRealesAsync() => await ContarFacturasRealesAsync()>0;

    // Orden de borrado de hijo a padre.
    private static readonly string[] Tablas = {
        "VerifacturaIntentos","RegistrosAnulacion","RegistrosCadena","LineasRemesaSepa","RemesasSepa","CobrosFactura",
        "FacturasOrdenesTrabajo","CambiosEstadoFactura","LineasFactura","Facturas",
        "CambiosEstadoPresupuesto","LineasPresupuesto","Presupuestos","RegistrosTiempo","ImagenesOT",
        "CambiosEstadoOT","OrdenesTrabajoOperarios","LineasOT","FichasRecepcionVehiculo","OrdenesTrabajo",
        "AvisosPreorden","AprobacionTokens",
        "FacturasProveedor","LineasRecepcion","RecepcionesMercancia","LineasPedidoProveedor","PedidosProveedor",
        "MovimientosStock","NumerosSerie","Articulos","Proveedores",
        "Citas","Ausencias","PrestamosVehiculo","VehiculosSustituto",
        "CierresCaja","RegistrosMantenimiento","RegistrosActividad","Vehiculos","Clientes"
    };

    public async Task BorrarDatosDeTrabajoAsync(bool forzar=false) {
        // Only invoices issued under Veri*Factu block the wipe: historical ones, and those with no
        // HashActual, do not count. Passing forzar skips this check entirely.
        if(!forzar && await HayFacturasRealesAsync())
            throw new InvalidOperationException(
                "Hay facturas ya emitidas con registro Veri*Factu. La ley obliga a conservarlas, por lo que 'empezar de cero' está bloqueado. Exporta y guarda tus datos; si aun así necesitas vaciar la base, contacta con soporte.");

        var conn = _db.Database.GetDbConnection();
        // Close the connection at the end only if it was opened here, so a connection the
        // DbContext already holds open stays open.
        var abrirYo = conn.State != System.Data.ConnectionState.Open;
        if(abrirYo) await conn.OpenAsync();
        try {
            await using var cmd = conn.CreateCommand();
            // Foreign keys are switched off so that rows linking to tables outside this list, or a
            // slip in the child-to-parent order, do not abort the delete.
            cmd.CommandText="PRAGMA foreign_keys=OFF;";
            await cmd.ExecuteNonQueryAsync();
            foreach(var t in Tablas) {
                // Table names come only from the fixed Tablas array.
                cmd.CommandText="DELETE FROM \""+t+"\";";
                await cmd.ExecuteNonQueryAsync();
            }
            cmd.CommandText="PRAGMA foreign_keys=ON;";
            await cmd.ExecuteNonQueryAsync();
        } finally {
            if(abrirYo) await conn.CloseAsync();
        }
    }
}
