/*
 * Keeps a PasswordBox and the view model's Password property matching in both directions, and
 * subscribes again whenever the DataContext changes. Each direction writes only when the two
 * values differ, which stops the two change handlers from triggering each other in a loop.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Taller.App.ViewModels;

namespace Taller.App.Views;

/// <summary>
/// Sincroniza con el ViewModel el PasswordBox, que WPF no vincula con binding.
/// </summary>
public partial class PersonalView : UserControl
{
    /// <summary>
    /// Kept so its PropertyChanged handler can be detached when the DataContext is replaced.
    /// </summary>
    private PersonalViewModel? _vmSuscrito;

    public PersonalView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => SuscribirAlViewModel();
        // Called once directly to pick up a DataContext that is already set.
        SuscribirAlViewModel();
    }

    private void SuscribirAlViewModel()
    {
        // Detaching first stops the old view model from still pushing its password into this view.
        if (_vmSuscrito is not null)
            _vmSuscrito.PropertyChanged -= VmPropertyChanged;

        // Any DataContext that is not a PersonalViewModel leaves the view unsubscribed.
        _vmSuscrito = DataContext as PersonalViewModel;
        if (_vmSuscrito is not null)
            _vmSuscrito.PropertyChanged += VmPropertyChanged;
    }

    private void VmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PersonalViewModel.Password)
            && _vmSuscrito is not null
            && PbPassword.Password != _vmSuscrito.Password)
        {
            PbPassword.Password = _vmSuscrito.Password;
        }
    }

    private void PbPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_vmSuscrito is not null && _vmSuscrito.Password != PbPassword.Password)
            _vmSuscrito.Password = PbPassword.Password;
    }
}
