/*
 * Hosts a stock count sheet; it closes when the view model raises Closed (posted or cancelled).
 */
using System.Windows;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views;

public partial class CountSheetWindow : Window
{
    public CountSheetWindow(CountSheetViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Closed += (_, _) => Close();
    }
}
