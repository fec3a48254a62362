/*
 * Only loads the XAML layout; the DataContext is assigned from outside this class.
 */
using System.Windows.Controls;
using Taller.App.Services;
using Taller.App.ViewModels;

namespace Taller.App.Views;

public partial class RegistroTiemposView : UserControl
{
    public RegistroTiemposView()
    {
        InitializeComponent();
    }
}
