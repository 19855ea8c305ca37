/*
 * Customers page with no code-behind logic.
 */
using System.Windows.Controls;

namespace IxneMex.Desktop.Views;

public partial class CustomersView : UserControl
{
    public CustomersView() => InitializeComponent();
}
