namespace Taller.App.ViewModels;

/// <summary>Fila del informe de operarios: órdenes y horas del periodo.</summary>
public record FilaOperario(
    string Nombre,
    int Ordenes,
    decimal HorasEstimadas,
    decimal Horas,
    decimal EficienciaPct,
    decimal HorasDisponibles,
    decimal UtilizacionPct);
