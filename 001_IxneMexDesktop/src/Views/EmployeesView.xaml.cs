/*
 * Connects the employees page's password and PIN boxes to EmployeesViewModel, since a PasswordBox
 * cannot be data-bound, and empties them when the view model raises ClearPasswords or ClearPins.
 */
using System.Windows;
using System.Windows.Controls;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views;

public partial class EmployeesView : UserControl
{
    public EmployeesView()
    {
        InitializeComponent();
        // The view model arrives through DataContext after construction.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is EmployeesViewModel vm)
            {
                vm.ClearPasswords += (_, _) => { PasswordBox.Clear(); ConfirmBox.Clear(); };
                vm.ClearPins += (_, _) => { PinBox.Clear(); PinConfirmBox.Clear(); };
            }
        };
    }

    // Each pair shares a handler that copies both boxes.
    private void Password_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is not EmployeesViewModel vm) return;
        vm.Password = PasswordBox.Password;
        vm.Confirm = ConfirmBox.Password;
    }

    private void Pin_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is not EmployeesViewModel vm) return;
        vm.CardPin = PinBox.Password;
        vm.CardConfirm = PinConfirmBox.Password;
    }
}
