/*
 * Hosts the terminal shell, ticking the view model's clock on open and every twenty seconds after
 * that. Closing signs out and exits the app, unless the close came from the SignedOut event, which
 * has already opened login.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using IxneMex.Application.Security;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views
{
    // Thin view host for the terminal shell. The clock tick is window-local UI.
    public partial class ShellWindow : Window
    {
        private readonly ShellViewModel _vm;
        private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(20) };
        // Sign-out hands control to LoginWindow (the flow's single root window), so
        // this shell's own close must not end the session.
        private bool _signingOut;

        public ShellWindow(ShellViewModel vm)
        {
            InitializeComponent();
            DataContext = _vm = vm;

            // Ticks once now so the clock shows before the first twenty-second interval.
            _vm.Tick();
            _clock.Tick += (_, _) => _vm.Tick();
            _clock.Start();

            vm.SignedOut += (_, _) =>
            {
                // Set before ShowLogin and Close so that OnClosing sees it and skips the exit.
                _signingOut = true;
                _vm.Detach();
                App.Services.GetRequiredService<AppFlow>().ShowLogin();
                Close();
            };
        }

        protected override async void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            _clock.Stop();
            if (_signingOut) return; // LoginWindow is already the root
            // Detach runs before sign-out, and a failed sign-out is only logged, so exit still
            // happens.
            _vm.Detach();
            try { await App.Services.GetRequiredService<AuthService>().SignOutAsync(); }
            catch (Exception ex) { App.WriteLog(ex); }
            AppFlow.Exit();
        }
    }
}
