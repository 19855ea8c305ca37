/*
 * Connects the backup page's password boxes to BackupViewModel, since a PasswordBox cannot be
 * data-bound. It reacts to two view-model events: one clears all the boxes, the other restarts the
 * program. Folder pickers write the chosen path into one of two folder properties.
 */
using IxneMex.Desktop.ViewModels;
using System.Windows.Controls;

namespace IxneMex.Desktop.Views;

/// <summary>
/// Backup page: copies the password boxes into the view-model as they change,
/// and clears them when the view-model asks.
/// </summary>
public partial class BackupView : UserControl
{
    public BackupView()
    {
        InitializeComponent();
        // The view-model arrives through DataContext after construction, so the events are hooked
        // when it changes; each new view-model gets its own handlers.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is BackupViewModel vm)
            {
                vm.ClearPasswords += (_, _) =>
                {
                    CurrentBox.Clear();
                    NewBox.Clear();
                    ConfirmBox.Clear();
                    FilePasswordBox.Clear();
                };
                //  Inform the user, start a fresh instance and close this one.
                vm.RestartRequested += (_, _) =>
                {
                    System.Windows.MessageBox.Show(
                        System.Windows.Window.GetWindow(this), vm.Info, "IXNEMEX",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    // The new instance is started before shutdown and given "--restarted" so it
                    // can tell it was launched this way.
                    System.Diagnostics.Process.Start(
                        Environment.ProcessPath!, "--restarted");
                    System.Windows.Application.Current.Shutdown();
                };
            }
        };
    }

    /// <summary>
    /// One handler serves all four boxes and copies every password each time, so the view-model
    /// always holds the current contents of all of them.
    /// </summary>
    private void Pw_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not BackupViewModel vm)
        {
            return;
        }
        vm.CurrentPassword = CurrentBox.Password;
        vm.NewPassword = NewBox.Password;
        vm.ConfirmPassword = ConfirmBox.Password;
        vm.FilePassword = FilePasswordBox.Password;
    }

    /// <summary>
    /// The cast assumes the DataContext is a BackupViewModel; the folder is only written if the
    /// dialog is confirmed.
    /// </summary>
    private void Browse1_Click(object sender, System.Windows.RoutedEventArgs e)
        => Browse(f => ((BackupViewModel)DataContext).Folder = f);

    private void Browse2_Click(object sender, System.Windows.RoutedEventArgs e)
        => Browse(f => ((BackupViewModel)DataContext).Folder2 = f);

    private void Browse(Action<string> set)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog();
        if (dlg.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
        {
            set(dlg.FolderName);
        }
    }
}
