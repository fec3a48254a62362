/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Taller.App.Views;

public partial class AlmacenesView : UserControl
{
    public AlmacenesView()
    {
        InitializeComponent();
    }
}
