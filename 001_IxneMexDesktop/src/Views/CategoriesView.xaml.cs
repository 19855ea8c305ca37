/*
 * Category view with no code-behind logic.
 */
using System.Windows.Controls;

namespace IxneMex.Desktop.Views;

public partial class CategoriesView : UserControl
{
    public CategoriesView() => InitializeComponent();
}
