/*
 * Only loads the XAML layout; StockView creates it on first use with a ProveedoresViewModel as
 * DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Taller.App.Services;
using Taller.App.ViewModels;
using Taller.Domain;

namespace Taller.App.Views;

public partial class ProveedoresView : UserControl
{
    public ProveedoresView()
    {
        InitializeComponent();
    }
}
