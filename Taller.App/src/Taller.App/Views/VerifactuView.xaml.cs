using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using QRCoder;
using Taller.App.ViewModels;

namespace Taller.App.Views;

/// <summary>
/// Pestaña de Administración: conecta el programa con Hacienda (Verifactu).
///
/// Guía al usuario paso a paso: qué le falta (certificado, taller registrado en
/// Verifactu, datos fiscales) dice cómo arreglarlo, y al final comprueba la
/// conexión contra Hacienda y recibe la confirmación.
///
/// Cuando ya está todo listo, el botón cambia a "abrir el programa oficial de
/// AEAT": la declaración formal la hace siempre ese programa, no Renvorix.
/// </summary>
public partial class VerifactuView : UserControl
{
    /// <summary>
    /// Only loads the XAML; the DataContext must be assigned by whoever creates the view.
    /// </summary>
    public VerifactuView()
    {
        InitializeComponent();
    }
}
