/*
 * Asks for a CSV save location, suggesting the view-model's default file name, and has
 * ReportsViewModel write the current report there.
 */
using IxneMex.Desktop.ViewModels;
using System.Windows.Controls;

namespace IxneMex.Desktop.Views;

/// <summary>Export is the only code-behind need: it picks the file and hands it over.</summary>
public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }

    private async void Export_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Nothing is exported until a report has been produced.
        if (DataContext is not ReportsViewModel vm || vm.Report is null)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV|*.csv",
            FileName = vm.DefaultFileName,
        };
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
        {
            // The handler is async void, so any failure from SaveCsvAsync is not caught here.
            await vm.SaveCsvAsync(dialog.FileName);
        }
    }
}
