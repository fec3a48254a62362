/*
 * Window that loads its XAML and binds to whichever CopiasSeguridadViewModel the caller passes in.
 */
using System.Windows;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class CopiasSeguridadWindow : Window
{
    public CopiasSeguridadWindow(CopiasSeguridadViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
