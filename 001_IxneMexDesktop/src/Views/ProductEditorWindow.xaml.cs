/*
 * Hosts the product editor: it closes with DialogResult true when the view model raises Saved, and
 * its photo picker hands the chosen file's bytes to SetImage.
 */
using System.IO;
using System.Windows;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views;

public partial class ProductEditorWindow : Window
{
    private readonly ProductEditorViewModel _vm;

    public ProductEditorWindow(ProductEditorViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        vm.Saved += (_, _) => DialogResult = true;
    }

    private void ChoosePhoto_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "JPG / PNG|*.jpg;*.jpeg;*.png" };
        if (dialog.ShowDialog(this) == true) _vm.SetImage(File.ReadAllBytes(dialog.FileName));
    }
}
