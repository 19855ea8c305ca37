/*
 * Hosts the setup wizard: it pushes both password boxes into the view model on every change and
 * closes when the view model raises Completed.
 */
using System.Windows;
using System.Windows.Controls;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views
{
    // Set-up wizard. Owns the wizard's own window lifetime (close-with-result / close).
    public partial class SetupWindow : Window
    {
        private readonly SetupViewModel _vm;
        private bool _isDialog;

        public SetupWindow(SetupViewModel vm)
        {
            InitializeComponent();
            DataContext = _vm = vm;
            vm.Completed += (_, _) => CloseWith(true);
        }

        private void Password_Changed(object sender, RoutedEventArgs e)
        {
            // Either box's change copies both values, because the two boxes share this handler.
            _vm.Password = PasswordBox.Password;
            _vm.Confirm = ConfirmBox.Password;
        }

        /// <summary>Show as a modal dialog; completion sets DialogResult.</summary>
        public new bool? ShowDialog()
        {
            _isDialog = true;
            return base.ShowDialog();
        }

        private void CloseWith(bool result)
        {
            // WPF only allows DialogResult on a modally shown window, so non-modal use falls back
            // to Close.
            if (_isDialog) DialogResult = result;
            else Close();
        }
    }
}
