/*
 * Connects the settings page's own-password boxes to SettingsViewModel, since a PasswordBox
 * cannot be data-bound, and empties them when the view model raises ClearPasswords.
 */
using System.Windows;
using System.Windows.Controls;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // The view model arrives through DataContext after construction.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is SettingsViewModel vm)
                vm.ClearPasswords += (_, _) => { CurrentBox.Clear(); NewBox.Clear(); ConfirmBox.Clear(); };
        };
    }

    // One handler serves the three boxes and copies all of them.
    private void Pw_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        vm.CurrentPassword = CurrentBox.Password;
        vm.NewPassword = NewBox.Password;
        vm.ConfirmPassword = ConfirmBox.Password;
    }
}
