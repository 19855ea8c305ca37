/*
 * Purchases page with no code-behind logic.
 */
using System.Windows.Controls;

namespace IxneMex.Desktop.Views;

public partial class PurchasesView : UserControl
{
    public PurchasesView() => InitializeComponent();
}
