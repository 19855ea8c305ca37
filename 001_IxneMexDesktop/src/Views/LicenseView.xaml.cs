/*
 * Loads the licensing page layout from XAML and adds no logic of its own.
 */
using System.Windows.Controls;

namespace IxneMex.Desktop.Views;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }
}
