/*
 * User control whose code-behind does nothing beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using Taller.App.ViewModels;
using Taller.Domain;

namespace Taller.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
