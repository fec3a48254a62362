/*
 * Runs the system checks and shows them with a one-line verdict, and saves a text report for
 * support. The constructor queues the first check through CargaDatos and routes any failure text
 * to Mensaje. The Comprobar command refills Chequeos, first with the synchronous checks and then
 * with the awaited clock check.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Taller.App.Services;

namespace Taller.App.ViewModels;

public partial class DiagnosticoSistemaViewModel : ObservableObject
{
    private readonly DiagnosticoSistemaService _diagnostico;
    [ObservableProperty] private string mensaje;

    public ObservableCollection<ChequeoSistema> Chequeos { get; } = new();

    [ObservableProperty] private string resumen = "";

    public DiagnosticoSistemaViewModel(DiagnosticoSistemaService diagnostico)
    {
        _diagnostico = diagnostico;
        CargaDatos.EnColaAsync(() => Comprobar(), fallo => Mensaje = fallo);
    }

    [RelayCommand]
    private async Task Comprobar()
    {
        Chequeos.Clear();
        var res = _diagnostico.Comprobar();
        foreach (var c in res) Chequeos.Add(c);

        // The clock result is added to both Chequeos and res, so the error and warning counts
        // below include it.
        var reloj = await _diagnostico.ComprobarRelojAsync();
        Chequeos.Add(reloj);
        res.Add(reloj);

        int mal = res.Count(c => c.Estado == "error");
        int aviso = res.Count(c => c.Estado == "aviso");
        // Errors outrank warnings: with 1 error and 2 warnings, only the problem count is shown
        // and the warnings go unmentioned.
        Resumen = mal > 0
            ? $"⚠ Hay {mal} problema(s) que conviene revisar."
            : aviso > 0
                ? $"Todo funciona, con {aviso} aviso(s) menor(es)."
                : "✓ Todo correcto. El equipo está listo para trabajar.";
    }

    [RelayCommand]
    private void ExportarInforme()
    {
        var dlg = new SaveFileDialog
        {
            Title = "Guardar informe para soporte",
            Filter = "Archivo de texto (*.txt)|*.txt",
            FileName = $"diagnostico_ordenmotor_{DateTime.Now:yyyy-MM-dd_HHmm}.txt"
        };
        // ShowDialog returns a nullable bool, so both a cancel (false) and null leave without
        // writing anything.
        if (dlg.ShowDialog() != true) return;

        try
        {
            File.WriteAllText(dlg.FileName, _diagnostico.GenerarInforme());
            Mensaje = "✓ Informe guardado. Envíalo a soporte para que podamos ayudarte más rápido.";
        }
        catch (Exception ex)
        {
            Mensaje = "No se pudo guardar el informe: " + ex.Message;
        }
    }
}
