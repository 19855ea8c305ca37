/*
 * Stand-ins for the windows the code opens whose XAML is still to be written, so that App,
 * AppFlow and the view models build without them. Each view issue deletes its lines here when it
 * adds the window (and takes its code-behind back from the Compile Remove list of the project).
 */
using System.Windows;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views;

// issue 8: start-up windows

// issue 9: the till
public class CashierWindow : Window { public CashierWindow(CashierViewModel vm) => DataContext = vm; }
