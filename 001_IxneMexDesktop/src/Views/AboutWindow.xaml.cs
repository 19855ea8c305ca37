/*
 * Fills the about box with the product name and a bilingual version line, opens the support chat
 * link through the shell, and lets the borderless window be dragged with the left button or closed
 * with Escape.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace IxneMex.Desktop.Views;

/// <summary>
/// Product information window — bilingual. The WhatsApp link uses the official
/// <c>wa.me</c> scheme, which opens WhatsApp Web or the desktop client depending
/// on what the operator has; if it cannot be opened, the number is copied instead.
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>The support line.</summary>
    public const string WhatsAppUrl = "https://wa.me/15555550100";

    public AboutWindow()
    {
        InitializeComponent();

        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        ProductText.Text = "NORVÉA POS";
        VersionText.Text = "الإصدار " + version + " · Version " + version;
    }

    private void WhatsApp_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is required to open a URL with the system's default handler; if that
        // fails, the number is copied to the clipboard instead of raising an error.
        try { Process.Start(new ProcessStartInfo(WhatsAppUrl) { UseShellExecute = true }); }
        catch (Exception) { Clipboard.SetText("+1 555 555 0100"); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Card_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is pressed, so other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
