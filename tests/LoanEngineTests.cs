/*
 * Drives LoanEngine.Calculate directly with loans built by Loan and On, where day 1 is Start. The
 * tests cover the order in which a payment settles balances, carried credit and same-day order.
 * They also cover the closing accrual row, the 360-day basis, the validation messages and
 * transactions after payoff.
 */
using Xunit;

namespace LoanReconciliationPayoffPro.Tests;

public class LoanEngineTests
{
    private static readonly DateTime Start = new(2026, 1, 1);

    // 36,500 at 10% on Actual/365 accrues exactly 10.00 a day.
    private static LoanFileData Loan(decimal principal = 36500m, decimal rate = 10m, int payoffDay = 31, params LoanTransaction[] transactions) =>
        new()
        {
            LoanDate = Start,
            PayoffDate = Start.AddDays(payoffDay - 1),
            OriginalPrincipal = principal,
            AnnualRate = rate,
            Transactions = transactions.ToList()
        };

    /// <summary>
    /// Day numbers count from 1, so day 11 lies ten days after Start.
    /// </summary>
    private static LoanTransaction On(int day, LoanTransactionType type, decimal amount, decimal newRate = 0m) =>
        new() { Date = Start.AddDays(day - 1), Type = type, Amount = amount, NewRate = newRate };

    [Fact]
    public void PaymentSettlesFeesThenInterestThenPrincipal()
    {
        // Ten days at 10.00 accrue 100.00 by day 11. The 80.00 payment settles the 30.00 fee and
        // then 50.00 of interest, leaving 50.00. The 500.00 payment clears that and puts 450.00 on
        // principal.
        var result = LoanEngine.Calculate(Loan(payoffDay: 11,
            transactions: new[] { On(1, LoanTransactionType.FeeCharge, 30m), On(11, LoanTransactionType.Payment, 80m), On(11, LoanTransactionType.Payment, 500m) }));

        var partial = result.Rows[1];
        Assert.Equal((30m, 50m, 0m), (partial.AppliedToFees, partial.AppliedToInterest, partial.AppliedToPrincipal));
        Assert.Equal(50m, partial.AccruedInterestBalance);

        var full = result.Rows[2];
        Assert.Equal((0m, 50m, 450m), (full.AppliedToFees, full.AppliedToInterest, full.AppliedToPrincipal));
        Assert.Equal(36050m, result.CurrentPrincipal);
    }

    [Fact]
    public void OverpaymentIsCarriedAsCreditToTheNextPaymentOnly()
    {
        // At 0% nothing accrues, and 1,200 clears the 1,000 principal, leaving 200 as credit. The
        // day-3 fee does not draw on that credit, so its balance stays 50. The day-4 payment of 10
        // joins the credit: 50 goes to the fee and 160 stays as credit, while total payments count
        // only the 1,210 paid in.
        var result = LoanEngine.Calculate(Loan(1000m, 0m, 10,
            On(2, LoanTransactionType.Payment, 1200m),
            On(3, LoanTransactionType.FeeCharge, 50m),
            On(4, LoanTransactionType.Payment, 10m)));

        Assert.Equal(50m, result.Rows[1].FeeBalance);
        Assert.Equal(50m, result.Rows[2].AppliedToFees);
        Assert.Equal(160m, result.BorrowerCredit);
        Assert.Equal(0m, result.PayoffAmount);
        Assert.Equal(1210m, result.TotalPayments);
    }

    [Fact]
    public void SameDayTransactionsKeepTheirEntryOrder()
    {
        // Payoff on day 1 means no interest. With the fee first, the payment clears 40 and puts 60
        // on principal; with the payment first, all 100 goes on principal and the later fee stays
        // due.
        var feeFirst = LoanEngine.Calculate(Loan(payoffDay: 1,
            transactions: new[] { On(1, LoanTransactionType.FeeCharge, 40m), On(1, LoanTransactionType.Payment, 100m) }));
        var paymentFirst = LoanEngine.Calculate(Loan(payoffDay: 1,
            transactions: new[] { On(1, LoanTransactionType.Payment, 100m), On(1, LoanTransactionType.FeeCharge, 40m) }));

        Assert.Equal(0m, feeFirst.FeesDue);
        Assert.Equal(36440m, feeFirst.CurrentPrincipal);
        Assert.Equal(40m, paymentFirst.FeesDue);
        Assert.Equal(36400m, paymentFirst.CurrentPrincipal);
    }

    [Fact]
    public void FinalRowAccruesThroughThePayoffDateAtTheLatestRate()
    {
        // Days 1 to 11 accrue 100 at 10%, then the rate change sets 20%, so days 11 to 21 accrue
        // 200. The day-25 payment comes after payoff and adds no row, and 36,500 plus 300 gives
        // 36,800.
        var result = LoanEngine.Calculate(Loan(payoffDay: 21,
            transactions: new[] { On(11, LoanTransactionType.RateChange, 0m, 20m), On(25, LoanTransactionType.Payment, 99999m) }));

        Assert.Equal(2, result.Rows.Count);
        Assert.Equal((10m, 100m), (result.Rows[0].Rate, result.Rows[0].InterestAccruedThisPeriod));
        var final = result.Rows[1];
        Assert.Equal("Interest accrued through payoff date", final.Activity);
        Assert.Equal((10, 20m, 200m), (final.Days, final.Rate, final.InterestAccruedThisPeriod));
        Assert.Equal(36800m, result.PayoffAmount);

        // With the last transaction on the payoff date, no closing accrual row is added.
        var endsOnPayoff = LoanEngine.Calculate(Loan(payoffDay: 11, transactions: On(11, LoanTransactionType.FeeCharge, 5m)));
        Assert.Single(endsOnPayoff.Rows);
    }

    [Fact]
    public void ActualThreeSixtyAccruesOverA360DayYear()
    {
        // 36,000 at 10% over a 360-day year is 10.00 a day, or 100.00 for the ten days.
        var data = Loan(36000m, 10m, 11);
        data.InterestBasis = InterestBasis.Actual360;

        var result = LoanEngine.Calculate(data);

        Assert.Equal(100m, result.AccruedInterest);
        Assert.Equal(10m, result.PerDiemInterest);
    }

    [Theory]
    [InlineData(0, 10, 31, 1, 0, "Original principal must be greater than zero.")]
    [InlineData(1000, 100.5, 31, 1, 0, "Annual interest rate must be between 0% and 100%.")]
    [InlineData(1000, 10, 0, 1, 0, "Payoff date cannot be before the loan date.")]
    [InlineData(1000, 10, 31, 0, 0, "A transaction cannot be dated before the loan date.")]
    [InlineData(1000, 10, 31, 2, -1, "Transaction amounts cannot be negative.")]
    [InlineData(1000, 10, 31, 2, 101, "Rate changes must be between 0% and 100%.")]
    public void InvalidLoansAreRefusedWithTheirMessage(decimal principal, decimal rate, int payoffDay, int day, decimal value, string message)
    {
        // A value over 100 tests a rate change; any other value goes in as a payment amount.
        var transaction = value > 100
            ? On(day, LoanTransactionType.RateChange, 0m, value)
            : On(day, LoanTransactionType.Payment, value);

        var error = Assert.Throws<InvalidOperationException>(() => LoanEngine.Calculate(Loan(principal, rate, payoffDay, transaction)));

        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void TransactionsAfterThePayoffDateAreIgnoredUnchecked()
    {
        // The day-12 payment falls after payoff on day 11, so even its negative amount passes. The
        // payoff is 36,500 plus ten days at 10.00.
        var result = LoanEngine.Calculate(Loan(payoffDay: 11, transactions: On(12, LoanTransactionType.Payment, -5m)));

        Assert.Equal(36600m, result.PayoffAmount);
    }
}
