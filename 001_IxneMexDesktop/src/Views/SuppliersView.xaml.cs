/*
 * Asks where to save the selected supplier's statement as CSV and has SuppliersViewModel write it.
 */
using System.Windows;
using System.Windows.Controls;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views;

public partial class SuppliersView : UserControl
{
    public SuppliersView() => InitializeComponent();

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SuppliersViewModel vm || !vm.HasStatement) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "CSV|*.csv", DefaultExt = ".csv" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) vm.SaveCsv(dialog.FileName);
    }
}
