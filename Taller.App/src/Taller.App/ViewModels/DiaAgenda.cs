/*
 * Groups one calendar day's appointments, with a short day label and a flag for today.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.Domain;
using Taller.App.Services;

namespace Taller.App.ViewModels;

public record DiaAgenda(DateTime Fecha, List<Cita> Citas)
{
    public string NombreDia => Fecha.ToString("ddd dd/MM");
    public bool EsHoy => Fecha.Date == DateTime.Today;
}
