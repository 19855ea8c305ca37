/*
 * Hosts the stock adjustment; the window stays open for several moves and the user closes it.
 */
using System.Windows;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views;

public partial class AdjustWindow : Window
{
    public AdjustWindow(AdjustViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
