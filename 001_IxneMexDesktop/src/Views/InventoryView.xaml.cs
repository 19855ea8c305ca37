/*
 * Inventory view with no code-behind logic.
 */
using System.Windows.Controls;

namespace IxneMex.Desktop.Views;

public partial class InventoryView : UserControl
{
    public InventoryView() => InitializeComponent();
}
