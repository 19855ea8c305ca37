/*
 * Stand-ins for the windows the code opens whose XAML is still to be written, so that App,
 * AppFlow and the view models build without them. Each view issue deletes its lines here when it
 * adds the window (and takes its code-behind back from the Compile Remove list of the project).
 */
using System.Windows;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views;

// issue 8: start-up windows
public class ConnectionWindow : Window { public ConnectionWindow(ConnectionViewModel vm) => DataContext = vm; }
public class LoginWindow : Window { public LoginWindow(LoginViewModel vm) => DataContext = vm; }
public class AboutWindow : Window;

// issue 10: back-office dialogs
public class ProductEditorWindow : Window { public ProductEditorWindow(ProductEditorViewModel vm) => DataContext = vm; }
public class AdjustWindow : Window { public AdjustWindow(AdjustViewModel vm) => DataContext = vm; }
public class CountSheetWindow : Window { public CountSheetWindow(CountSheetViewModel vm) => DataContext = vm; }
public class PurchaseEditorWindow : Window { public PurchaseEditorWindow(PurchaseEditorViewModel vm) => DataContext = vm; }
