/*
 * Prints a laid-out slip by the till's HardwareSettings. Mode None saves the rendered page as a PNG
 * in SimulationFolder (reported as SavedFile); EscPos sends the page as an ESC/POS raster image,
 * a cut and, when asked, the drawer pulse, raw through the Windows spooler to the named printer;
 * Windows prints the rendered page through the printer's own driver, scaled to its printable
 * width (a driver cannot be told to open the drawer, so that is reported as "noDrawer").
 */
using System.IO;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxneMex.Application.Platform;

namespace IxneMex.Desktop.Printing;

/// <summary>
/// Failures are returned as a PrintOutcome rather than thrown. An exception from settings,
/// rendering or printing becomes err.printer.failed carrying its message.
/// </summary>
public sealed class ReceiptPrinter
{
    /// <summary>
    /// The settings are read again on every call, so a changed mode or printer applies to the next
    /// slip.
    /// </summary>
    private readonly HardwareSettingsService _hardware;

    public ReceiptPrinter(HardwareSettingsService hardware) => _hardware = hardware;

    /// <summary>Where mode None puts its pictures of the slips.</summary>
    public static string SimulationFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELVATRO", "POS", "receipts");

    /// <summary>
    /// Queues of both kinds are listed here; the Windows mode looks its printer up by FullName in
    /// the same set.
    /// </summary>
    public static IEnumerable<string> InstalledPrinters() => Queues().Select(q => q.FullName).ToList();

    private static PrintQueueCollection Queues() => new LocalPrintServer().GetPrintQueues(
        [EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);

    /// <summary>
    /// Init resets the printer before the image. Cut feeds three lines and then cuts. Pulse is the
    /// drawer command, which is sent last.
    /// </summary>
    private static readonly byte[] Init = [0x1B, 0x40], Cut = [0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x42, 0x00],
        Pulse = [0x1B, 0x70, 0x00, 0x19, 0xFA];

    public async Task<PrintOutcome> PrintAsync(FrameworkElement page, string name, bool kickDrawer = false)
    {
        try
        {
            var hw = await _hardware.GetAsync();
            // The page is rendered once. EscPos uses the gray pixels, and the other modes use the
            // bitmap.
            var (gray, width, height, bitmap) = ReceiptLayout.Render(page);
            switch (hw.Mode)
            {
                case PrinterMode.EscPos:
                    // The drawer opens only when the caller asks for it and the till's settings
                    // also allow it.
                    var kick = kickDrawer && hw.KickDrawer;
                    // One raw job carries the init, the image bands, the cut and the optional
                    // pulse in that order, so the drawer opens after the cut.
                    return await RawAsync(hw.PrinterName!, name, [.. Init, .. Raster(gray, width, height), .. Cut, .. kick ? Pulse : []]);
                case PrinterMode.Windows:
                    // First throws when no queue has the configured name, and the catch reports
                    // that as err.printer.failed.
                    var dialog = new PrintDialog { PrintQueue = Queues().First(q => q.FullName == hw.PrinterName) };
                    // The scale maps the rendered width onto the printable width. For example, 576
                    // px onto 768 units gives 1.333, and the height takes the same factor so the
                    // slip keeps its proportions.
                    var scale = dialog.PrintableAreaWidth / width;
                    var visual = new DrawingVisual();
                    using (var dc = visual.RenderOpen()) dc.DrawImage(bitmap, new Rect(0, 0, width * scale, height * scale));
                    dialog.PrintVisual(visual, name);
                    // The outcome is still success when a drawer kick was wanted, with "noDrawer"
                    // as the detail.
                    return new PrintOutcome(true, null, null, kickDrawer && hw.KickDrawer ? "noDrawer" : null);
                default:
                    Directory.CreateDirectory(SimulationFolder);
                    // The job name becomes the file name, so printing the same name again replaces
                    // the picture.
                    var file = Path.Combine(SimulationFolder, name + ".png");
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(bitmap));
                    using (var stream = File.Create(file)) png.Save(stream);
                    return new PrintOutcome(true, null, file);
            }
        }
        catch (Exception e) { return new PrintOutcome(false, "err.printer.failed", null, e.Message); }
    }

    /// <summary>Opens the cash drawer: only an ESC/POS printer can send the pulse.</summary>
    public async Task<PrintOutcome> KickDrawerAsync()
    {
        try
        {
            var hw = await _hardware.GetAsync();
            // Without an EscPos printer that has a name there is nothing to send the pulse to, so
            // nothing is attempted.
            if (hw.Mode != PrinterMode.EscPos || hw.PrinterName is null)
                return new PrintOutcome(false, "err.drawer.noPrinter", null);
            return await RawAsync(hw.PrinterName, "drawer", Pulse);
        }
        catch (Exception e) { return new PrintOutcome(false, "err.printer.failed", null, e.Message); }
    }

    /// <summary>GS v 0 raster bands of at most 256 rows; a pixel darker than mid-gray is a printed dot.</summary>
    private static byte[] Raster(byte[] gray, int width, int height)
    {
        // Each row packs 8 pixels into a byte, rounding up: a width of 576 gives 72 bytes, and 577
        // gives 73.
        var rowBytes = (width + 7) / 8;
        using var o = new MemoryStream();
        // A height of 600 gives bands of 256, 256 and 88 rows, each with its own header.
        for (var top = 0; top < height; top += 256)
        {
            var rows = Math.Min(256, height - top);
            // This is the GS v 0 header with mode 0, followed by the bytes per row and the row
            // count, each sent low byte first.
            o.Write([0x1D, 0x76, 0x30, 0x00, (byte)rowBytes, (byte)(rowBytes >> 8), (byte)rows, (byte)(rows >> 8)]);
            var band = new byte[rowBytes * rows];
            for (var y = 0; y < rows; y++)
                for (var x = 0; x < width; x++)
                    if (gray[(top + y) * width + x] < 128) band[y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
            o.Write(band);
        }
        return o.ToArray();
    }

    // ---------------------------------------------------------- raw spooler (winspool.drv)

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo { public string? Name; public string? Output; public string? DataType; }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool OpenPrinterW(string name, out IntPtr printer, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(IntPtr printer);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern int StartDocPrinterW(IntPtr printer, int level, [In] DocInfo info);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndDocPrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool StartPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool WritePrinter(IntPtr printer, byte[] data, int count, out int written);

    /// <summary>
    /// This runs on a worker thread. Each failure comes back as an outcome carrying the spooler's
    /// last error text.
    /// </summary>
    private static Task<PrintOutcome> RawAsync(string printerName, string job, byte[] data) => Task.Run(() =>
    {
        if (!OpenPrinterW(printerName, out var printer, IntPtr.Zero))
            return new PrintOutcome(false, "err.printer.failed", null, $"{printerName}: {Marshal.GetLastPInvokeErrorMessage()}");
        try
        {
            // Level 1 document info with the RAW data type has the spooler pass the bytes to the
            // printer unchanged.
            if (StartDocPrinterW(printer, 1, new DocInfo { Name = job, DataType = "RAW" }) == 0)
                return new PrintOutcome(false, "err.printer.failed", null, Marshal.GetLastPInvokeErrorMessage());
            // A failed page start skips the write, and a short write counts as a failure.
            var ok = StartPagePrinter(printer) && WritePrinter(printer, data, data.Length, out var written) && written == data.Length;
            // The error text is read before the End calls run, so it reflects the failed call.
            var error = ok ? null : Marshal.GetLastPInvokeErrorMessage();
            // The page and the document are ended even after a failed write, so the job is closed.
            EndPagePrinter(printer);
            EndDocPrinter(printer);
            return new PrintOutcome(ok, ok ? null : "err.printer.failed", null, error);
        }
        finally { ClosePrinter(printer); }
    });
}
