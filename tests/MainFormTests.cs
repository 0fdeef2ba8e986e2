/*
 * Works the window through the internal members a click would reach: ShowLoan fills the form, then
 * Calculate, SaveLoan, OpenLoan, ShowReport and RegisterForm.Submit. A timer catches the preview
 * that ShowReport opens. The evaluation count persists across tests, so tests read the current
 * count instead of assuming zero. Every loan except the 75,000 one stays within the 60,000 that
 * may still be calculated once the evaluation is used up.
 */
using Xunit;

// The tests share one registry, so the evaluation count they record must not race.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoanReconciliationPayoffPro.Tests;

/// <summary>
/// The jobs as the program joins them: through the main window, on a new unregistered install
/// (the test command gives each run a fresh HOME, where Mono keeps the registry).
/// </summary>
public class MainFormTests
{
    private static readonly DateTime Start = new(2026, 1, 1);

    // 36,500 at 10% on Actual/365 accrues 10.00 a day; at 20% after the rate change, 20.00.
    private static LoanFileData Loan(decimal principal = 36500m) => new()
    {
        BorrowerName = "Dana Reyes",
        LoanNumber = "L-1042",
        LenderName = "Harbor Savings",
        LenderAddress = "12 Quay Street\nPortland, ME",
        LenderPhone = "555-0100",
        LoanDate = Start,
        PayoffDate = new DateTime(2026, 1, 31),
        OriginalPrincipal = principal,
        AnnualRate = 10m,
        PayoffFee = 100m,
        Notes = "Good through the payoff date.",
        Transactions =
        {
            new() { Date = new(2026, 1, 11), Type = LoanTransactionType.FeeCharge, Amount = 50m, Description = "Late fee" },
            new() { Date = new(2026, 1, 11), Type = LoanTransactionType.Payment, Amount = 1150m },
            new() { Date = new(2026, 1, 11), Type = LoanTransactionType.PrincipalAdvance, Amount = 1000m },
            new() { Date = new(2026, 1, 11), Type = LoanTransactionType.RateChange, NewRate = 20m },
            new() { Date = new(2026, 1, 21), Type = LoanTransactionType.PrincipalOnlyPayment, Amount = 500m }
        }
    };

    [Fact]
    public void StartShowsTitleLicenceStatusAndInstallationId()
    {
        using var form = new MainForm();

        Assert.Equal("Loan Reconciliation & Payoff Pro", form.Text);
        // The use count is matched loosely because other tests may already have recorded uses; the
        // limit and the ID layout are fixed.
        Assert.Matches(@"^Evaluation: \d+ of 5 uses +Installation ID: POI-\w{4}-\w{4}-\w{4}$", form.StatusText);
    }

    [Fact]
    public void CalculateRunsEveryTransactionTypeAndCountsAUse()
    {
        using var form = new MainForm();
        form.ShowLoan(Loan());
        var uses = LicenseManager.GetStatus().UseCount;

        form.Calculate();

        Assert.Equal("", form.MessageText);
        var result = form.Result!;
        // Five transaction rows and the closing accrual row.
        Assert.Equal(6, result.Rows.Count);
        // By day 11, 100 accrues at 10%, and the 1,150 payment settles the 50 fee, 100 of interest
        // and 1,000 of principal. The advance restores 36,500, and 20% then accrues 200 to day 21.
        // The 500 principal-only payment leaves 36,000, whose 19.73 a day over ten days gives
        // 197.26. Accrued interest is therefore 397.26, and the payoff adds the 100 fee.
        Assert.Equal((36000m, 397.26m, 100m, 19.73m), (result.CurrentPrincipal, result.AccruedInterest, result.PayoffFee, result.PerDiemInterest));
        Assert.Equal(36497.26m, result.PayoffAmount);
        Assert.Equal(uses + 1, LicenseManager.GetStatus().UseCount);
        Assert.Contains("of 5 uses", form.StatusText);
    }

    [Fact]
    public void EngineMessagesReachTheUser()
    {
        using var form = new MainForm();
        var loan = Loan();
        // A payoff date one day before the loan date; Result stays null because ShowLoan cleared
        // it and the failed run sets nothing.
        loan.PayoffDate = Start.AddDays(-1);
        form.ShowLoan(loan);

        form.Calculate();

        Assert.Equal("Payoff date cannot be before the loan date.", form.MessageText);
        Assert.Null(form.Result);
    }

    [Fact]
    public void SavedLoanOpensWithEveryFieldAndTransaction()
    {
        var path = Path.GetTempFileName();
        using var form = new MainForm();
        form.ShowLoan(Loan());
        form.SaveLoan(path);

        using var reopened = new MainForm();
        reopened.OpenLoan(path);

        Assert.Equal("", reopened.MessageText);
        // Compared as JSON text because LoanFileData has no value equality; this checks that
        // dates, numbers and type labels survive the trip through the form.
        Assert.Equal(JsonSerializerText(Loan()), JsonSerializerText(reopened.ReadLoan()));
    }

    [Fact]
    public void UnreadableFileGivesAMessage()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "{ not a loan");
        using var form = new MainForm();

        form.OpenLoan(path);

        Assert.StartsWith("The loan file could not be opened", form.MessageText);
    }

    [Fact]
    public void AfterFiveUsesOnlyPrincipalUpTo60000IsCalculated()
    {
        using var form = new MainForm();
        form.ShowLoan(Loan(75000m));
        // Calculates until the recorded count reaches five, each run adding one, with the 75,000
        // principal still allowed during evaluation.
        for (var uses = LicenseManager.GetStatus().UseCount; uses < 5; uses++)
        {
            Assert.Equal("", form.MessageText);
            form.Calculate();
        }

        // ShowLoan clears Result, so the null check below concerns this refused run.
        form.ShowLoan(Loan(75000m));
        form.Calculate();
        Assert.StartsWith("The five-use evaluation is complete.", form.MessageText);
        Assert.Null(form.Result);

        form.ShowLoan(Loan(60000m));
        form.Calculate();
        Assert.Equal("", form.MessageText);
        Assert.NotNull(form.Result);
    }

    [Fact]
    public void ReconciliationPreviewsOverSeveralPagesAndAgainTheSame()
    {
        using var form = new MainForm();
        var loan = Loan();
        loan.PayoffDate = Start.AddDays(90);
        // Sixty daily payments give the reconciliation enough rows to run past one page.
        for (var day = 30; day < 90; day++)
            loan.Transactions.Add(new() { Date = Start.AddDays(day), Type = LoanTransactionType.Payment, Amount = 10m });
        form.ShowLoan(loan);
        form.Calculate();

        var pages = PreviewPages(form, LoanReportType.Reconciliation);

        Assert.True(pages[0] > 1);
        // A second print of the same document must paginate the same as the first.
        Assert.Equal(pages[0], pages[1]);
    }

    [Fact]
    public void PayoffStatementPreviewsOnOnePageAfterACalculation()
    {
        using var form = new MainForm();
        form.ShowLoan(Loan());
        // Before any calculation the report is refused.
        form.ShowReport(LoanReportType.PayoffStatement);
        Assert.Equal("Calculate the loan first.", form.MessageText);

        form.Calculate();

        Assert.Equal(new[] { 1, 1 }, PreviewPages(form, LoanReportType.PayoffStatement));
    }

    [Fact]
    public void WrongPasscodeIsRefusedAndTheCopyStaysInEvaluation()
    {
        using var dialog = new RegisterForm();

        dialog.Submit("1234-5678-9012");

        Assert.StartsWith("That passcode is not valid", dialog.MessageText);
        Assert.False(LicenseManager.GetStatus().Registered);
    }

    /// <summary>
    /// Opens the window's preview, prints the document it shows twice more through a preview
    /// controller, and gives each run's page count.
    /// </summary>
    private static int[] PreviewPages(MainForm form, LoanReportType type)
    {
        var pages = new List<int>();
        // Ticks every 200 ms on the test's thread while ShowReport shows the preview. Each tick
        // looks for the preview among the open forms and does nothing until it appears.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.OfType<PrintPreviewDialog>().FirstOrDefault();
            if (dialog is null)
                return;

            timer.Stop();
            for (var run = 0; run < 2; run++)
            {
                // A PreviewPrintController keeps the pages instead of sending them to a printer,
                // so the number of page images is the page count.
                var controller = new System.Drawing.Printing.PreviewPrintController();
                dialog.Document.PrintController = controller;
                dialog.Document.Print();
                pages.Add(controller.GetPreviewPageInfo().Length);
            }
            // Closing the preview lets ShowReport return, after which the collected counts are
            // read.
            dialog.Close();
        };
        timer.Start();

        form.ShowReport(type);

        return pages.ToArray();
    }

    private static string JsonSerializerText(LoanFileData data) => System.Text.Json.JsonSerializer.Serialize(data);
}
