/*
 * Opens a file picker limited to PDF and image files and passes the chosen path to
 * ExpensesViewModel.UseAttachment.
 */
using IxneMex.Desktop.ViewModels;
using System.Windows.Controls;

namespace IxneMex.Desktop.Views;

/// <summary>Routes the file-picker into the view-model that owns the upload.</summary>
public partial class ExpensesView : UserControl
{
    public ExpensesView()
    {
        InitializeComponent();
    }

    private void ChooseFile_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Without the expected view-model there is nothing to attach to, so no dialog opens.
        if (DataContext is not ExpensesViewModel vm)
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "PDF / JPG / PNG|*.pdf;*.jpg;*.jpeg;*.png",
        };
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
        {
            // Only a confirmed dialog passes a path on; cancelling leaves the current attachment
            // as it is.
            vm.UseAttachment(dialog.FileName);
        }
    }
}
