/*
 * Dashboard page with no code-behind logic; the shell shows it for DashboardViewModel (App.xaml).
 */
using System.Windows.Controls;

namespace IxneMex.Desktop.Views;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();
}
