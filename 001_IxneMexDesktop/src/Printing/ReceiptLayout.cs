/*
 * Builds each till slip as an in-memory WPF element tree and can turn that tree into an 8-bit gray
 * pixel buffer. Receipt, ReturnReceipt, ShiftReport and TestPage each create a Builder sized to
 * the printer's dot width, add the shared store header, then add rows top to bottom, and finish
 * with Build. Build measures and arranges the page so it has real ActualWidth and ActualHeight.
 * Render depends on that: it draws the finished element into a bitmap and blends every pixel over
 * white to get gray levels. The reading direction comes from Loc.Instance.IsArabic and is read
 * once per slip.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxneMex.Application.Platform;
using IxneMex.Application.Sales;
using IxneMex.Domain.Common;
using IxneMex.Domain.Sales;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.Printing;

/// <summary>
/// The 80 mm receipt as a WPF visual, drawn once in memory and rasterised to pixels. One layout serves both
/// the on-screen preview and the printer, so what you see is exactly what prints.
/// </summary>
public static class ReceiptLayout
{
    /// <summary>Segoe UI because it has full Arabic shaping and is guaranteed present on Windows.</summary>
    private static readonly FontFamily Font = new("Segoe UI");

    /// <summary>A money amount as the receipt carries it: fixed precision in the currency's digits and nothing
    /// else. The symbol belongs on the total's label.</summary>
    private static string Money(decimal v, CurrencyInfo c) => v.ToString("N" + c.Decimals, CultureInfo.InvariantCulture);

    /// <summary>
    /// The key is "pay.method." plus the enum name, so PaymentMethod.Cash looks up
    /// "pay.method.Cash".
    /// </summary>
    private static string Method(PaymentMethod m) => Loc.T("pay.method." + m);

    // ------------------------------------------------------------ receipt

    /// <summary>The store block at the head of every slip: the name (and the English name too, when Arabic is the
    /// main language) plus the address and phone. Shared by the sale, return and shift slips — all three carry it.</summary>
    private static void Header(Builder b, StoreSettings store, bool arabic)
    {
        // Each language falls back to the other name when its own is empty, so a store with only
        // NameEn still gets a title in Arabic mode.
        b.Center(arabic ? (store.NameAr.Length > 0 ? store.NameAr : store.NameEn)
            : (store.NameEn.Length > 0 ? store.NameEn : store.NameAr), 34, true);
        if (arabic && store.NameEn.Length > 0) b.Center(store.NameEn, 20);
        // No guard is needed here because Center already skips a blank address.
        b.Center(store.Address, 20);
        // CenterLtr does not skip blank text, so the empty-phone check has to happen here.
        if (store.Phone.Length > 0) b.CenterLtr(store.Phone, 20);
    }

    /// <summary>
    /// Rows are added in the order they print: header, invoice details, item lines, totals,
    /// payments, savings and footer. The returned element is already laid out and ready for Render.
    /// </summary>
    public static FrameworkElement Receipt(SaleReceipt r, StoreSettings store, HardwareSettings hw, CurrencyInfo cur)
    {
        var arabic = Loc.Instance.IsArabic;
        var b = new Builder(hw.DotsWidth, arabic);
        Header(b, store, arabic);
        b.Rule(true);
        b.Pair(Loc.T("rc.invoice"), r.Number, 24, true);
        // Stored as UTC and shown in local time, with an invariant culture so the digits and
        // separators stay the same in either language.
        b.Pair(Loc.T("rc.date"), r.AtUtc.ToLocalTime().ToString("dd-MM-yyyy  HH:mm", CultureInfo.InvariantCulture), 22);
        b.Pair(Loc.T("rc.cashier"), r.CashierName + " · " + r.TerminalCode, 22);
        if (r.CustomerName is { } cust) b.Pair(Loc.T("rc.customer"), cust, 22);
        if (r.ShareholderNo is { } shn) b.Pair(Loc.T("pos.shareholder"), shn, 22);
        // The voided banner sits with the invoice details, so the slip is marked before any item
        // line.
        if (r.Status == SaleStatus.Voided) b.Center(Loc.T("rc.voided"), 30, true);
        b.Rule();

        foreach (var l in r.Lines)
        {
            // Uses the same own-language-first name fallback as the store header.
            b.Line(arabic ? (l.NameAr.Length > 0 ? l.NameAr : l.NameEn) : (l.NameEn.Length > 0 ? l.NameEn : l.NameAr), 23, true);
            // "0.###" drops trailing zeros, so a quantity of 2 prints "2" and 1.25 prints "1.25".
            var qty = l.Qty.ToString("0.###", CultureInfo.InvariantCulture);
            // The amount is recomputed as Qty × UnitPrice, rounded half away from zero to the
            // currency's digits. For example, 3 × 0.125 with 2 decimals gives 0.375, which prints
            // as 0.38. The label is marked LTR because it is digits and a unit code.
            b.Pair($"{qty} {l.UnitCode} × {Money(l.UnitPrice, cur)}",
                Money(decimal.Round(l.Qty * l.UnitPrice, cur.Decimals, MidpointRounding.AwayFromZero), cur), 22, labelLtr: true);
            // The discount gets its own indented row under the gross line amount and is shown with
            // a minus sign in front.
            if (l.Discount > 0) b.Pair("  " + Loc.T("pos.discount"), "−" + Money(l.Discount, cur), 20);
            if (l.Serial is not null) b.Line("  SN " + l.Serial, 19);
        }
        b.Rule();

        b.Pair(Loc.T("pos.subtotal"), Money(r.Subtotal, cur), 22);
        if (r.Discounts > 0) b.Pair(Loc.T("pos.discounts"), "−" + Money(r.Discounts, cur), 22);
        if (r.Tax > 0) b.Pair(Loc.T("pos.tax"), Money(r.Tax, cur), 22);
        b.Rule(true);
        // The currency symbol goes only on this label. Money never adds it, so the amount column
        // stays plain digits.
        b.Pair(Loc.T("rc.total") + "  (" + (arabic ? cur.SymbolAr : cur.SymbolEn) + ")", Money(r.Total, cur), 34, true);
        if (r.TaxIncluded > 0) b.Pair(Loc.T("rc.taxIncluded"), Money(r.TaxIncluded, cur), 20);
        b.Rule();

        foreach (var p in r.Payments)
            b.Pair(Method(p.Method) + (p.Reference is { } rf ? "  (" + rf + ")" : ""),
                Money(p.Method == PaymentMethod.Cash ? p.Tendered : p.Amount, cur), 22);
        if (r.Change > 0) b.Pair(Loc.T("pay.change"), Money(r.Change, cur), 26, true);

        // The saved amount repeats the Discounts total as a large centred line, placed after the
        // payments and before the footer.
        if (r.Discounts > 0)
        {
            b.Space(8);
            b.Center(Loc.F("pos.youSaved", Money(r.Discounts, cur)), 24, true);
        }

        b.Space(12);
        // A blank footer for the current language prints nothing, because Center skips whitespace.
        b.Center(arabic ? hw.FooterAr : hw.FooterEn, 22, true);
        b.Space(6);
        b.Center("ZALLENO POS", 16);
        return b.Build();
    }

    // ------------------------------------------------------------ return slip

    /// <summary>
    /// The slip a return prints: the same block as the sale, carrying the number of the invoice it answers, who
    /// took the goods back, who approved it, and how the money was paid out.
    /// </summary>
    public static FrameworkElement ReturnReceipt(ReturnReceipt r, StoreSettings store, HardwareSettings hw, CurrencyInfo cur)
    {
        var arabic = Loc.Instance.IsArabic;
        var b = new Builder(hw.DotsWidth, arabic);
        Header(b, store, arabic);
        b.Rule(true);
        // The slip title key comes from the return kind, so each ReturnKind needs its own
        // "ret.slip." text.
        b.Center(Loc.T("ret.slip." + r.Kind), 30, true);
        b.Pair(Loc.T("ret.number"), r.Number, 24, true);
        b.Pair(Loc.T("ret.original"), r.SaleNumber, 22);
        b.Pair(Loc.T("rc.date"), r.AtUtc.ToLocalTime().ToString("dd-MM-yyyy  HH:mm", CultureInfo.InvariantCulture), 22);
        b.Pair(Loc.T("rc.cashier"), r.CashierName + " · " + r.TerminalCode, 22);
        b.Pair(Loc.T("ret.approvedBy"), r.ApprovedByName, 22);
        b.Pair(Loc.T("ret.approvalMethod"), Loc.T("ret.method." + r.ApprovalMethod), 22);
        b.Pair(Loc.T("inv.reason"), r.Reason, 22);
        b.Rule();

        foreach (var l in r.Lines)
        {
            b.Line(arabic ? (l.NameAr.Length > 0 ? l.NameAr : l.NameEn) : (l.NameEn.Length > 0 ? l.NameEn : l.NameAr), 23, true);
            b.Pair(l.Qty.ToString("0.###", CultureInfo.InvariantCulture) + "  ·  " + Loc.T("ret.cond." + l.Condition), Money(l.Amount, cur), 22);
            if (l.Serial is not null) b.Line("  SN " + l.Serial, 19);
            if (l.Reason is not null) b.Line("  " + l.Reason, 19);
        }
        b.Rule(true);

        // A credit note and a refund share this row and differ only in the label key.
        b.Pair(Loc.T(r.Kind == ReturnKind.Exchange ? "ret.creditTotal" : "ret.refundTotal") + "  (" + (arabic ? cur.SymbolAr : cur.SymbolEn) + ")", Money(r.Total, cur), 32, true);
        b.Pair(Loc.T("ret.refundedBy"), Method(r.RefundMethod) + (r.RefundReference is { } rf ? "  (" + rf + ")" : ""), 22);
        if (r.Kind == ReturnKind.Exchange)
            b.Center(Loc.F("ret.creditNote", r.Number), 20);

        // The 30-unit gap leaves room for a handwritten signature above the line.
        b.Space(30);
        b.Line(Loc.T("ret.customerSignature") + "  ____________________", 20);
        b.Space(6);
        b.Center("ZALLENO POS", 16);
        return b.Build();
    }

    // ------------------------------------------------------------ shift report

    /// <summary>
    /// The Z-report a till prints when it closes: how long the shift ran, what the takings were broken down by
    /// payment method, what came back, what was left in the drawer and what that is worth in cash.
    /// </summary>
    public static FrameworkElement ShiftReport(ShiftSummary s, StoreSettings store, HardwareSettings hw, CurrencyInfo cur)
    {
        var arabic = Loc.Instance.IsArabic;
        var b = new Builder(hw.DotsWidth, arabic);
        Header(b, store, arabic);
        b.Rule(true);
        b.Center(Loc.T("shift.report"), 30, true);
        // No size is given, so this row uses Pair's default of 22.
        b.Pair(Loc.T("shift.no"), s.Shift.Id.ToString(CultureInfo.InvariantCulture));
        b.Pair(Loc.T("rc.cashier"), s.Shift.UserName + " · " + s.Shift.TerminalCode, 22);
        b.Pair(Loc.T("shift.opened"), s.Shift.OpenedAtUtc.ToLocalTime().ToString("dd-MM-yyyy  HH:mm", CultureInfo.InvariantCulture), 22);
        if (s.ClosedAtUtc is { } closed)
            b.Pair(Loc.T("shift.closedAt"), closed.ToLocalTime().ToString("dd-MM-yyyy  HH:mm", CultureInfo.InvariantCulture), 22);
        b.Rule();

        b.Pair(Loc.T("shift.salesCount"), s.SalesCount.ToString(CultureInfo.InvariantCulture), 22);
        b.Pair(Loc.T("shift.salesTotal"), Money(s.SalesTotal, cur), 24, true);
        // There is one indented row per payment method, with that method's transaction count in
        // brackets.
        foreach (var mt in s.ByMethod)
            b.Pair("  " + Method(mt.Method) + " (" + mt.Count + ")", Money(mt.Amount, cur), 22);
        b.Rule();

        b.Pair(Loc.T("shift.openingCash"), Money(s.Shift.OpeningCash, cur), 22);
        b.Pair(Loc.T("shift.cashSales"), Money(s.CashSales, cur), 22);
        // Both refund rows are left out when the shift had no returns.
        if (s.ReturnsCount > 0)
        {
            b.Pair(Loc.F("shift.refunds", s.ReturnsCount), "−" + Money(s.Refunds, cur), 22);
            b.Pair(Loc.T("shift.cashRefunds"), "−" + Money(s.CashRefunds, cur), 22);
        }
        b.Pair(Loc.T("shift.expected"), Money(s.ExpectedCash, cur), 24, true);
        // The counted and difference rows appear only once a counted cash figure exists.
        if (s.CountedCash is { } counted)
        {
            b.Pair(Loc.T("shift.counted"), Money(counted, cur), 24, true);
            // A positive difference gets an explicit "+", while a negative one already carries "-"
            // from the number format. For example, 3 prints "+3.00" and −2 prints "-2.00". A null
            // Difference compares false and prints as 0.
            b.Pair(Loc.T("shift.difference"), (s.Difference > 0 ? "+" : "") + Money(s.Difference.GetValueOrDefault(), cur), 26, true);
        }

        b.Space(30);
        b.Line(Loc.T("shift.signature") + "  ____________________", 20);
        b.Space(6);
        b.Center("ZALLENO POS", 16);
        return b.Build();
    }

    /// <summary>The test page: produced without any sale, so a till with no cashier can still set up the printer.</summary>
    public static FrameworkElement TestPage(StoreSettings store, HardwareSettings hw)
    {
        var arabic = Loc.Instance.IsArabic;
        var b = new Builder(hw.DotsWidth, arabic);
        Header(b, store, arabic);
        b.Rule(true);
        b.Center(Loc.T("printer.testTitle"), 28, true);
        // These two rows mix Arabic-script and Latin samples so the printer's shaping and both
        // digit styles can be checked on paper.
        b.Center("١٢٣٤٥٦٧٨٩٠  ·  1234567890", 22);
        b.Center("أبجد هوز حطي كلمن — ABC xyz", 22);
        b.Pair(Loc.T("rc.date"), DateTime.Now.ToString("dd-MM-yyyy  HH:mm", CultureInfo.InvariantCulture), 22);
        // Shows the paper width and the dot width the Builder is laid out to, so a wrong setting
        // is visible on the test print.
        b.Pair(Loc.T("printer.paper"), hw.PaperMm + " mm · " + hw.DotsWidth + " dots", 22);
        b.Rule();
        b.Center("ZALLENO POS", 16);
        return b.Build();
    }

    // ------------------------------------------------------- rasterise

    /// <summary>
    /// The element tree as the printer wants it: an 8-bit gray buffer, 255 = white paper, 0 = black ink.
    /// </summary>
    public static (byte[] Gray, int Width, int Height, BitmapSource Bitmap) Render(FrameworkElement root)
    {
        // ActualWidth and ActualHeight are set only after layout, so root must come from Build.
        // Rounding up keeps a fractional last row or column.
        var w = (int)Math.Ceiling(root.ActualWidth);
        var h = (int)Math.Ceiling(root.ActualHeight);

        // At 96 DPI one layout unit is one pixel, so a page built at DotsWidth renders exactly
        // DotsWidth pixels wide.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(root);
        // Freezing makes the bitmap read-only, so the preview can show it after it is returned.
        rtb.Freeze();

        var px = new byte[w * h * 4];
        // The stride is w * 4 because Pbgra32 uses 4 bytes per pixel in B, G, R, A order.
        rtb.CopyPixels(px, w * 4, 0);

        // luminance of each pixel composited over white paper
        var gray = new byte[w * h];
        for (var i = 0; i < gray.Length; i++)
        {
            // The colour bytes are premultiplied by alpha, so adding (1 − a) × 255 blends the
            // pixel over white. A transparent pixel gives 255, opaque black gives 0, and
            // half-alpha black gives about 127.
            var a = px[i * 4 + 3] / 255.0;
            // The luminance weights go blue, green, red here because they follow the byte order.
            // The three weights sum to 1.
            var l = 0.114 * px[i * 4] + 0.587 * px[i * 4 + 1] + 0.299 * px[i * 4 + 2] + (1 - a) * 255.0;
            // The clamp keeps floating-point rounding from overflowing the byte, and the cast then
            // truncates.
            gray[i] = (byte)Math.Clamp(l, 0, 255);
        }
        // The first item is the gray buffer, which is width × height bytes with one byte per
        // pixel. The bitmap is returned as well for on-screen use.
        return (gray, w, h, rtb);
    }

    // ------------------------------------------------------- layout builder
    private sealed class Builder
    {
        /// <summary>
        /// Every row becomes a child of this panel in call order. Build later sets its reading
        /// direction.
        /// </summary>
        public StackPanel Body { get; }
        private readonly int _width;
        private readonly bool _arabic;

        /// <summary>
        /// width is the printer's dot width and becomes the page width in layout units.
        /// </summary>
        public Builder(int width, bool arabic)
        {
            _width = width;
            _arabic = arabic;
            // The body is 16 narrower than the page to match its 8 + 8 side margins. A 576-dot
            // page gives a 560-wide body, with 24 units of blank paper below the last row.
            Body = new StackPanel { Width = width - 16, Margin = new Thickness(8, 8, 8, 24) };
        }

        /// <summary>
        /// Wrapping is on, so long text runs onto more lines instead of being clipped at the paper
        /// edge.
        /// </summary>
        private TextBlock Text(string text, double size, bool bold, TextAlignment align)
            => new()
            {
                Text = text,
                FontFamily = Font,
                FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = align,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.Black
            };

        /// <summary>A line of mostly-Arabic text, centred.</summary>
        public void Center(string text, double size = 22, bool bold = false)
        {
            // Blank or null text adds nothing, so optional fields can be passed without checks.
            if (string.IsNullOrWhiteSpace(text)) return;
            Body.Children.Add(Text(text, size, bold, TextAlignment.Center));
        }

        /// <summary>
        /// A LTR run centred: phone numbers live here, so inside an RTL panel the digits keep their order.
        /// </summary>
        public void CenterLtr(string text, double size)
        {
            var t = Text(text, size, false, TextAlignment.Center);
            // The LTR direction is set on the TextBlock itself, so the digits keep their order
            // inside the right-to-left body.
            t.FlowDirection = FlowDirection.LeftToRight;
            Body.Children.Add(t);
        }

        /// <summary>
        /// Left alignment follows the body's direction, so in Arabic these lines sit on the right
        /// edge.
        /// </summary>
        public void Line(string text, double size = 22, bool bold = false)
            => Body.Children.Add(Text(text, size, bold, TextAlignment.Left));

        /// <summary>A label/value row. <paramref name="labelLtr"/> when the label is a Latin run.</summary>
        public void Pair(string label, string value, double size = 22, bool bold = false, bool labelLtr = false)
        {
            var grid = new Grid();
            // The star column gives the label whatever width the value leaves over, so a long
            // label wraps and the amount is never squeezed.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var l = Text(label, size, bold, TextAlignment.Left);
            if (labelLtr)
            {
                l.FlowDirection = FlowDirection.LeftToRight;
                // An LTR label no longer follows the body's mirroring, so its alignment is flipped
                // by hand to keep it on the Arabic start edge.
                l.TextAlignment = _arabic ? TextAlignment.Right : TextAlignment.Left;
            }
            var v = Text(value, size, bold, TextAlignment.Right);
            v.FlowDirection = FlowDirection.LeftToRight;          // money is a LATIN run
            // The 12-unit gap is a left margin in the grid's own direction, which the right-to-left
            // Arabic body mirrors, so it always sits between the label and the value.
            v.Margin = new Thickness(12, 0, 0, 0);
            // Column 1 is the auto-width value column. In a right-to-left body the grid's columns
            // run from the right.
            Grid.SetColumn(v, 1);

            grid.Children.Add(l);
            grid.Children.Add(v);
            Body.Children.Add(grid);
        }

        /// <summary>
        /// A thick rule is 3 units and a thin one is 1. Both have 8 units of space above and below.
        /// </summary>
        public void Rule(bool thick = false)
            => Body.Children.Add(new Border { Height = thick ? 3 : 1, Background = Brushes.Black, Margin = new Thickness(0, 8, 0, 8) });

        /// <summary>
        /// The empty border adds only vertical space, 8 units by default.
        /// </summary>
        public void Space(double h = 8) => Body.Children.Add(new Border { Height = h });

        public FrameworkElement Build()
        {
            // The direction is set here once, so it covers every row that was added before.
            Body.FlowDirection = _arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            // The outer white page stays left-to-right, and only the body carries the reading
            // direction.
            var page = new Border { Background = Brushes.White, Width = _width, Child = Body, FlowDirection = FlowDirection.LeftToRight };
            // Measuring with unlimited height lets the stack grow to fit all rows. Arranging at
            // that desired height then gives Render real ActualWidth and ActualHeight without a
            // window.
            page.Measure(new Size(_width, double.PositiveInfinity));
            page.Arrange(new Rect(0, 0, _width, page.DesiredSize.Height));
            page.UpdateLayout();
            return page;
        }
    }
}
