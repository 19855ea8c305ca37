/*
 * Loads the roles page layout from XAML and adds no logic of its own.
 */
using System.Windows.Controls;

namespace IxneMex.Desktop.Views;

/// <summary>No code-behind: the view is driven entirely by its bindings.</summary>
public partial class RolesView : UserControl
{
    public RolesView()
    {
        InitializeComponent();
    }
}
