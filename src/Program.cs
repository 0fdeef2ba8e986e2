/*
 * Starts the Windows Forms application on a MainForm and defines the enums for interest basis,
 * transaction kind and report kind, together with a printer for loan reports. ReportPrintService
 * builds a PrintDocument whose BeginPrint and PrintPage events do all the drawing: ShowPreview
 * opens a preview dialog, and each preview or print run raises BeginPrint once and then PrintPage
 * for each page. The payoff statement always fits on one portrait page. The reconciliation report
 * is a landscape twelve-column table that spreads over several pages. The _rowIndex field carries
 * the next table row from one PrintPage call to the next.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace LoanReconciliationPayoffPro;

public static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread for COM-based features such
    /// as the clipboard and common dialogs.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        // This must run before any window is created, or it throws InvalidOperationException.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}

public enum InterestBasis
{
    Actual365,
    Actual360
}

public enum LoanTransactionType
{
    Payment,
    PrincipalOnlyPayment,
    PrincipalAdvance,
    FeeCharge,
    RateChange
}

public enum LoanReportType
{
    Reconciliation,
    PayoffStatement
}

public sealed class ReportPrintService : IDisposable
{
    private readonly LoanFileData _data;
    private readonly LoanCalculationResult _result;
    private readonly LoanReportType _reportType;
    private readonly PrintDocument _document;
    /// <summary>
    /// Index of the next reconciliation row to draw. It survives between PrintPage calls so each
    /// page resumes where the last one stopped, and BeginPrint sets it back to zero.
    /// </summary>
    private int _rowIndex;

    public ReportPrintService(LoanFileData data, LoanCalculationResult result, LoanReportType reportType)
    {
        _data = data;
        _result = result;
        _reportType = reportType;
        _document = new PrintDocument
        {
            DocumentName = reportType == LoanReportType.PayoffStatement
                ? "Loan Payoff Statement - " + data.BorrowerName
                : "Loan Reconciliation Report - " + data.BorrowerName,
            OriginAtMargins = false
        };
        // PrintDocument margins are in hundredths of an inch, so 45 gives just under half an inch
        // on each side.
        _document.DefaultPageSettings.Margins = new Margins(45, 45, 45, 45);
        // Only the reconciliation report is landscape, which gives its twelve columns more width.
        // The payoff statement stays portrait.
        _document.DefaultPageSettings.Landscape = reportType == LoanReportType.Reconciliation;
        // Handlers are attached once, so every preview render and every print of this document
        // goes through the same drawing code.
        _document.BeginPrint += BeginPrint;
        _document.PrintPage += PrintPage;
    }

    public void ShowPreview(IWin32Window owner)
    {
        using var dialog = new PrintPreviewDialog
        {
            Document = _document,
            Width = 1180,
            Height = 820,
            StartPosition = FormStartPosition.CenterParent,
            Text = _reportType == LoanReportType.PayoffStatement
                ? "Print Preview - Loan Payoff Statement"
                : "Print Preview - Loan Reconciliation Report"
        };
        // Mono's preview dialog, whose toolbar is a ToolBar, gives its print button no action and
        // leaves its preview controller on the document, so there the click prints here.
        foreach (var toolBar in dialog.Controls.OfType<ToolBar>())
            toolBar.ButtonClick += (_, e) =>
            {
                // The pattern matches only a Tag holding the boxed integer 0. A null Tag or any
                // other value does nothing.
                if (e.Button.Tag is 0)
                {
                    // StandardPrintController sends the pages to the printer and shows no progress
                    // dialog. The assignment stays on the document after this click.
                    _document.PrintController = new StandardPrintController();
                    _document.Print();
                }
            };
        // Building the preview raises BeginPrint, so the row counter is reset before the preview
        // pages are drawn.
        dialog.ShowDialog(owner);
    }

    private void BeginPrint(object? sender, PrintEventArgs e)
    {
        // Without this reset, a second preview or print would start after the last row and produce
        // a page with headers only.
        _rowIndex = 0;
    }

    private void PrintPage(object? sender, PrintPageEventArgs e)
    {
        var g = e.Graphics;
        // With no Graphics there is nothing to draw on, so the job ends at once.
        if (g is null)
        {
            e.HasMorePages = false;
            return;
        }

        if (_reportType == LoanReportType.PayoffStatement)
        {
            DrawPayoff(g, e.MarginBounds, e);
            return;
        }

        DrawReconciliation(g, e.MarginBounds, e);
    }

    /// <summary>
    /// Lays out the page from top to bottom with a running y cursor and fixed steps. It never asks
    /// for another page.
    /// </summary>
    private void DrawPayoff(Graphics g, Rectangle bounds, PrintPageEventArgs e)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var title = new Font("Segoe UI", 20, FontStyle.Bold);
        using var section = new Font("Segoe UI", 10.0f, FontStyle.Bold);
        using var body = new Font("Segoe UI", 10.0f, FontStyle.Regular);
        using var amount = new Font("Segoe UI", 11.0f, FontStyle.Bold);
        using var result = new Font("Segoe UI", 16.0f, FontStyle.Bold);
        using var dark = new SolidBrush(Color.FromArgb(24, 39, 65));
        using var gray = new SolidBrush(Color.FromArgb(83, 95, 113));
        using var fill = new SolidBrush(Color.FromArgb(245, 248, 252));
        using var accent = new Pen(Color.FromArgb(36, 97, 173), 3f);
        using var line = new Pen(Color.FromArgb(205, 213, 224), 1);

        float x = bounds.Left;
        float y = bounds.Top;
        g.DrawString("LOAN PAYOFF STATEMENT", title, dark, x, y);
        y += 43;
        g.DrawLine(accent, x, y, bounds.Right, y);
        y += 20;

        RectangleF summary = new RectangleF(x, y, bounds.Width, 126);
        g.FillRectangle(fill, summary);
        float leftX = summary.Left + 16;
        // The right column starts ten units past the middle. For a summary 760 wide, rightX is the
        // left edge plus 390.
        float rightX = summary.Left + (summary.Width / 2f) + 10;
        float summaryY = summary.Top + 14;
        // Each DrawPair call moves summaryY down 31, so three pairs starting at +14 end at +107,
        // inside the 126-high box.
        DrawPair(g, section, body, gray, dark, "Borrower", _data.BorrowerName, leftX, ref summaryY, 110f);
        DrawPair(g, section, body, gray, dark, "Loan #", _data.LoanNumber, leftX, ref summaryY, 110f);
        DrawPair(g, section, body, gray, dark, "Lender", _data.LenderName, leftX, ref summaryY, 110f);
        // The cursor is reset so the right column's rows line up with the left column's rows.
        summaryY = summary.Top + 14;
        DrawPair(g, section, body, gray, dark, "Loan date", _data.LoanDate.ToString("MMMM d, yyyy"), rightX, ref summaryY, 145f);
        DrawPair(g, section, body, gray, dark, "Payoff good through", _result.PayoffDate.ToString("MMMM d, yyyy"), rightX, ref summaryY, 145f);
        DrawPair(g, section, body, gray, dark, "Interest method", LoanEngine.InterestBasisLabel(_data.InterestBasis), rightX, ref summaryY, 145f);
        y = summary.Bottom + 28;

        g.DrawString("PAYOFF CALCULATION", section, dark, x, y);
        y += 26;
        DrawAmountLine(g, body, amount, gray, dark, line, "Principal balance", _result.CurrentPrincipal, bounds, ref y);
        DrawAmountLine(g, body, amount, gray, dark, line, "Accrued interest", _result.AccruedInterest, bounds, ref y);
        DrawAmountLine(g, body, amount, gray, dark, line, "Fees due", _result.FeesDue, bounds, ref y);
        // The fee and credit lines are printed only when they are non-zero, which keeps the
        // statement short.
        if (_result.PayoffFee != 0)
        {
            DrawAmountLine(g, body, amount, gray, dark, line, "Payoff / processing fee", _result.PayoffFee, bounds, ref y);
        }
        if (_result.BorrowerCredit != 0)
        {
            // The credit is passed negated so it shows as a negative amount in the current
            // culture's currency format.
            DrawAmountLine(g, body, amount, gray, dark, line, "Less borrower credit", -_result.BorrowerCredit, bounds, ref y);
        }
        y += 8;

        RectangleF resultBox = new RectangleF(x, y, bounds.Width, 82);
        g.FillRectangle(fill, resultBox);
        g.DrawString("TOTAL PAYOFF", section, gray, resultBox.Left + 18, resultBox.Top + 13);
        // The total is printed as the engine computed it; it is not added up from the lines above.
        g.DrawString(_result.PayoffAmount.ToString("C2"), result, dark, resultBox.Left + 18, resultBox.Top + 38);
        y = resultBox.Bottom + 26;
        // The 42-unit-high rectangle lets this sentence wrap onto a second line inside the
        // margins.
        g.DrawString("Per-diem interest after the good-through date: " + _result.PerDiemInterest.ToString("C2") + " per day at " + _result.CurrentRate.ToString("0.####") + "%.", body, dark,
            new RectangleF(x, y, bounds.Width, 42));
        y += 55;

        if (!string.IsNullOrWhiteSpace(_data.LenderAddress) || !string.IsNullOrWhiteSpace(_data.LenderPhone))
        {
            g.DrawString("PAYMENT / CONTACT INFORMATION", section, dark, x, y);
            y += 25;
            if (!string.IsNullOrWhiteSpace(_data.LenderAddress))
            {
                g.DrawString(_data.LenderAddress, body, dark, new RectangleF(x, y, bounds.Width, 70));
                y += 54;
            }
            if (!string.IsNullOrWhiteSpace(_data.LenderPhone))
            {
                g.DrawString("Phone: " + _data.LenderPhone, body, dark, x, y);
                y += 25;
            }
        }

        if (!string.IsNullOrWhiteSpace(_data.Notes))
        {
            y += 12;
            g.DrawString("NOTES", section, dark, x, y);
            y += 24;
            // The notes box fills the space left down to the bottom margin, but is never less than
            // 70 high.
            g.DrawString(_data.Notes, body, dark, new RectangleF(x, y, bounds.Width, Math.Max(70, bounds.Bottom - y)));
        }

        // The watermark is drawn after everything else so it lies over the page content.
        if (!LicenseManager.GetStatus().Registered)
        {
            DrawEvaluationWatermark(g, bounds);
        }

        e.HasMorePages = false;
    }

    private void DrawReconciliation(Graphics g, Rectangle bounds, PrintPageEventArgs e)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var title = new Font("Segoe UI", 16, FontStyle.Bold);
        using var header = new Font("Segoe UI", 7.5f, FontStyle.Bold);
        using var cell = new Font("Segoe UI", 7.5f, FontStyle.Regular);
        using var smallCell = new Font("Segoe UI", 6.8f, FontStyle.Regular);
        using var dark = new SolidBrush(Color.FromArgb(24, 39, 65));
        using var gray = new SolidBrush(Color.FromArgb(80, 92, 110));
        using var headerFill = new SolidBrush(Color.FromArgb(31, 62, 101));
        using var fill = new SolidBrush(Color.FromArgb(247, 249, 252));
        using var grid = new Pen(Color.FromArgb(208, 216, 227), .8f);
        using var accent = new Pen(Color.FromArgb(36, 97, 173), 3f);

        float y = bounds.Top;
        g.DrawString("LOAN RECONCILIATION REPORT", title, dark, bounds.Left, y);
        y += 34;
        g.DrawLine(accent, bounds.Left, y, bounds.Right, y);
        y += 10;

        // Safe prints an em dash for blank names and loan numbers, so the labels never stand
        // empty.
        var facts = "Borrower: " + Safe(_data.BorrowerName) +
            "    Loan #: " + Safe(_data.LoanNumber) +
            "    Original principal: " + _data.OriginalPrincipal.ToString("C2") +
            "    Loan date: " + _data.LoanDate.ToString("MM/dd/yyyy") +
            "    Method: " + LoanEngine.InterestBasisLabel(_data.InterestBasis);
        g.DrawString(facts, cell, dark, new RectangleF(bounds.Left, y, bounds.Width, 30));
        y += 26;

        var payoff = "Payoff through " + _result.PayoffDate.ToString("MM/dd/yyyy") +
            "   Principal " + _result.CurrentPrincipal.ToString("C2") +
            "   Accrued interest " + _result.AccruedInterest.ToString("C2") +
            "   Fees " + _result.FeesDue.ToString("C2") +
            "   TOTAL " + _result.PayoffAmount.ToString("C2") +
            "   Per diem " + _result.PerDiemInterest.ToString("C2");
        g.DrawString(payoff, header, dark, new RectangleF(bounds.Left, y, bounds.Width, 26));
        y += 28;

        // Column widths are worked out again on every page from the current margin width.
        var columnWidths = BuildColumnWidths(bounds.Width);
        string[] headers =
        {
            "Date", "Activity", "Days", "Rate", "Open Principal", "Interest", "Transaction",
            "To Fees", "To Interest", "To Principal", "Close Principal", "Total Balance"
        };

        float headerHeight = 27;
        float x = bounds.Left;
        for (int i = 0; i < headers.Length; i++)
        {
            RectangleF r = new RectangleF(x, y, columnWidths[i], headerHeight);
            g.FillRectangle(headerFill, r);
            g.DrawRectangle(grid, r.X, r.Y, r.Width, r.Height);
            g.DrawString(headers[i], header, Brushes.White, new RectangleF(r.X + 3, r.Y + 6, r.Width - 6, r.Height - 8));
            x += columnWidths[i];
        }
        y += headerHeight;

        float rowHeight = 25;
        // A row is drawn only if it fits fully above a 24-unit bottom band. With rowHeight 25, a
        // row starting at bounds.Bottom - 49 still fits, but one starting at bounds.Bottom - 40
        // moves to the next page.
        while (_rowIndex < _result.Rows.Count && y + rowHeight <= bounds.Bottom - 24)
        {
            var row = _result.Rows[_rowIndex];
            string[] values =
            {
                row.Date.ToString("MM/dd/yy"), row.Activity, row.Days.ToString(), row.Rate.ToString("0.####") + "%",
                row.OpeningPrincipal.ToString("C2"), row.InterestAccruedThisPeriod.ToString("C2"),
                row.TransactionAmount == 0 ? "" : row.TransactionAmount.ToString("C2"), row.AppliedToFees == 0 ? "" : row.AppliedToFees.ToString("C2"),
                row.AppliedToInterest == 0 ? "" : row.AppliedToInterest.ToString("C2"), row.AppliedToPrincipal == 0 ? "" : row.AppliedToPrincipal.ToString("C2"),
                row.ClosingPrincipal.ToString("C2"), row.TotalBalance.ToString("C2")
            };

            x = bounds.Left;
            for (int i = 0; i < values.Length; i++)
            {
                RectangleF r = new RectangleF(x, y, columnWidths[i], rowHeight);
                // Striping uses the overall row index, not the row's position on the page, so the
                // alternating pattern carries on across page breaks.
                if (_rowIndex % 2 == 1) g.FillRectangle(fill, r);
                g.DrawRectangle(grid, r.X, r.Y, r.Width, r.Height);
                // The Activity column (index 1) uses the smaller gray font because it holds the
                // longest text.
                Font font = i == 1 ? smallCell : cell;
                Brush brush = i == 1 ? gray : dark;
                g.DrawString(values[i], font, brush, new RectangleF(r.X + 3, r.Y + 5, r.Width - 6, r.Height - 7));
                x += columnWidths[i];
            }
            y += rowHeight;
            _rowIndex++;
        }

        if (!LicenseManager.GetStatus().Registered)
        {
            DrawEvaluationWatermark(g, bounds);
        }

        // While rows remain, the framework calls PrintPage again and drawing resumes from
        // _rowIndex. With no rows at all, a single page with only the headers is printed.
        e.HasMorePages = _rowIndex < _result.Rows.Count;
    }

    /// <summary>
    /// Each ratio is divided by the sum of all ratios, so the widths add up to the total. These
    /// ratios sum to 1.0, so a total of 1000 gives Date 75 and Activity 190. The array must have as
    /// many entries as the header and value arrays (12), or indexing fails.
    /// </summary>
    private static float[] BuildColumnWidths(float total)
    {
        float[] ratios = { .075f, .19f, .045f, .055f, .085f, .075f, .08f, .065f, .075f, .075f, .09f, .09f };
        float sum = ratios.Sum();
        float[] widths = new float[ratios.Length];
        for (int i = 0; i < ratios.Length; i++) widths[i] = total * ratios[i] / sum;
        return widths;
    }

    /// <summary>
    /// Draws the label with a colon at x and the value valueOffset to the right, one unit higher.
    /// It then moves the caller's cursor down 31.
    /// </summary>
    private static void DrawPair(Graphics g, Font labelFont, Font valueFont, Brush labelBrush, Brush valueBrush, string label, string value, float x, ref float y, float valueOffset)
    {
        g.DrawString(label + ":", labelFont, labelBrush, x, y);
        g.DrawString(Safe(value), valueFont, valueBrush, x + valueOffset, y - 1);
        y += 31;
    }

    /// <summary>
    /// Measures the formatted amount so its right edge sits on the right margin, then draws a rule
    /// under the line. Each call moves y down 33 in total.
    /// </summary>
    private static void DrawAmountLine(Graphics g, Font labelFont, Font valueFont, Brush labelBrush, Brush valueBrush, Pen line, string label, decimal amount, Rectangle bounds, ref float y)
    {
        g.DrawString(label, labelFont, labelBrush, bounds.Left, y);
        string text = amount.ToString("C2");
        SizeF valueSize = g.MeasureString(text, valueFont);
        g.DrawString(text, valueFont, valueBrush, bounds.Right - valueSize.Width, y - 1);
        y += 25;
        g.DrawLine(line, bounds.Left, y, bounds.Right, y);
        y += 8;
    }

    /// <summary>
    /// Null or whitespace becomes an em dash; any other value is trimmed.
    /// </summary>
    private static string Safe(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

    /// <summary>
    /// Save and Restore keep the translation and rotation from reaching any drawing done after the
    /// watermark, even if drawing throws.
    /// </summary>
    private static void DrawEvaluationWatermark(Graphics g, Rectangle bounds)
    {
        var state = g.Save();
        try
        {
            // The origin is moved to the centre of the margin area, so the rotation and the
            // centring below both pivot there.
            g.TranslateTransform(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f);
            g.RotateTransform(-28);
            using var font = new Font("Segoe UI", 58, FontStyle.Bold);
            // An alpha of 28 out of 255 keeps the text faint enough to read the report through it.
            using var brush = new SolidBrush(Color.FromArgb(28, 80, 80, 80));
            string text = "EVALUATION";
            SizeF size = g.MeasureString(text, font);
            g.DrawString(text, font, brush, -size.Width / 2f, -size.Height / 2f);
        }
        finally { g.Restore(state); }
    }

    /// <summary>
    /// Disposing releases the PrintDocument, so the service must outlive any preview or print that
    /// uses it.
    /// </summary>
    public void Dispose() => _document.Dispose();
}
