/*
 * Hosts the purchase editor; it closes when the view model raises CloseRequested.
 */
using System.Windows;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views;

public partial class PurchaseEditorWindow : Window
{
    public PurchaseEditorWindow(PurchaseEditorViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += (_, _) => Close();
    }
}
