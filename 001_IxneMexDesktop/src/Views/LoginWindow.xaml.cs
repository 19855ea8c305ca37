/*
 * Hosts the sign-in screen: it pushes the password box into the view model on every change.
 * AppFlow opens the shell and closes this window when the view model raises SignedIn.
 */
using System.Windows;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm;

    public LoginWindow(LoginViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _vm.Password = PasswordBox.Password;
}
