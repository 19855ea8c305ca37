/*
 * Shows the database connection dialog and closes it when the view model raises Connected. The
 * result is true when the window was opened through ShowDialog; otherwise the window simply
 * closes.
 */
using System.Windows;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views;

public partial class ConnectionWindow : Window
{
    private readonly ConnectionViewModel _vm;
    /// <summary>
    /// Setting DialogResult on a window that was not shown modally throws, so this flag decides how
    /// CloseWith ends the window.
    /// </summary>
    private bool _isDialog;

    public ConnectionWindow(ConnectionViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        vm.Connected += (_, _) => CloseWith(true);
    }

    private void SqlPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _vm.SqlPassword = SqlPasswordBox.Password;

    /// <summary>
    /// This hides Window.ShowDialog only for callers that hold a ConnectionWindow reference; calls
    /// through Window skip the flag.
    /// </summary>
    public new bool? ShowDialog()
    {
        _isDialog = true;
        return base.ShowDialog();
    }

    private void CloseWith(bool result)
    {
        if (_isDialog) DialogResult = result;
        else Close();
    }
}
