namespace Taller.App.ViewModels;

/// <summary>Plazo de pago ofrecido en la ficha del cliente: días y su texto.</summary>
public record PlazoPagoOpcion(int Dias, string Texto);
