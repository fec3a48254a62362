namespace Taller.Data;

/// <summary>Plan de cuentas del asiento de la venta, por concepto.</summary>
public record CuentasContables(string Clientes, string Ventas, string IvaRepercutido, string Retenciones);
