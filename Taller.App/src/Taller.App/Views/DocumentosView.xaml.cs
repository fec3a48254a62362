/*
 * User control whose code-behind only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Taller.App.Views;

public partial class DocumentosView : UserControl
{
    public DocumentosView()
    {
        InitializeComponent();
    }
}
