/*
 * Window that loads its XAML and takes the caller's DiagnosticoSistemaViewModel as its
 * DataContext.
 */
using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class DiagnosticoSistemaWindow : Window
{
    public DiagnosticoSistemaWindow(DiagnosticoSistemaViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
