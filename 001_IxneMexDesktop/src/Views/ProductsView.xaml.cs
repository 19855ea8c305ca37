/*
 * Hosts the product grid, where a double-click opens the editor for the selected product.
 */
using System.Windows.Controls;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views;

public partial class ProductsView : UserControl
{
    public ProductsView() => InitializeComponent();

    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Does nothing when no product is selected or the DataContext is some other type.
        if (DataContext is ProductsViewModel vm && vm.Selected is { } product)
            vm.EditCommand.Execute(product);
    }
}
