/*
 * Invoices page with no code-behind logic.
 */
using System.Windows.Controls;

namespace IxneMex.Desktop.Views;

public partial class InvoicesView : UserControl
{
    public InvoicesView() => InitializeComponent();
}
