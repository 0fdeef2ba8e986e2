/*
 * Reconciles a loan from its original principal and a list of dated transactions, producing one
 * row per transaction up to the payoff date and the totals for a payoff quote. Calculate validates
 * the input and orders transactions by date. It then walks them while keeping principal, unpaid
 * accrued interest, unpaid fees, overpayment credit and the current rate, and CalculateInterest
 * accrues simple interest on principal between consecutive dates. A final row accrues interest
 * from the last transaction to the payoff date. Money values are rounded only for output; the
 * running balances keep full precision.
 */
using System;
using System.Linq;

namespace LoanReconciliationPayoffPro
{
    public static class LoanEngine
    {
        public static LoanCalculationResult Calculate(LoanFileData data)
        {
            // The checks reject a non-positive principal, rates outside 0 to 100, and a payoff
            // before the loan date; they compare dates only, so the time of day is ignored.
            if (data.OriginalPrincipal <= 0)
                throw new InvalidOperationException("Original principal must be greater than zero.");

            if (data.AnnualRate < 0 || data.AnnualRate > 100)
                throw new InvalidOperationException("Annual interest rate must be between 0% and 100%.");

            if (data.PayoffDate.Date < data.LoanDate.Date)
                throw new InvalidOperationException("Payoff date cannot be before the loan date.");

            // Sorting on the date with the original index as a tiebreaker keeps same-day
            // transactions in their entered order. This matters: a fee charged before a payment on
            // the same day is paid by that payment, while one charged after it is not.
            var transactions = data.Transactions
                .Select((transaction, index) => new { transaction, index })
                .OrderBy(x => x.transaction.Date.Date)
                .ThenBy(x => x.index)
                .Select(x => x.transaction)
                .ToList();

            // Validation covers every transaction before any balance changes; transactions after
            // the payoff date skip the amount and rate checks but are still rejected when dated
            // before the loan.
            foreach (var transaction in transactions)
            {
                if (transaction.Date.Date < data.LoanDate.Date)
                    throw new InvalidOperationException("A transaction cannot be dated before the loan date.");

                if (transaction.Date.Date > data.PayoffDate.Date)
                    continue;

                if (transaction.Amount < 0)
                    throw new InvalidOperationException("Transaction amounts cannot be negative.");

                if (transaction.Type == LoanTransactionType.RateChange &&
                    (transaction.NewRate < 0 || transaction.NewRate > 100))
                    throw new InvalidOperationException("Rate changes must be between 0% and 100%.");
            }

            var balance = data.OriginalPrincipal;
            var accruedInterest = 0m;
            var feeBalance = 0m;
            var borrowerCredit = 0m;
            var currentRate = data.AnnualRate;
            var totalPayments = 0m;
            var totalAppliedInterest = 0m;
            var totalAppliedPrincipal = 0m;
            var totalAppliedFees = 0m;

            var accrualDate = data.LoanDate.Date;

            var result = new LoanCalculationResult
            {
                OriginalPrincipal = data.OriginalPrincipal,
                PayoffDate = data.PayoffDate.Date
            };

            foreach (var transaction in transactions)
            {
                // Transactions after the payoff date are left out of the schedule and the totals.
                if (transaction.Date.Date > data.PayoffDate.Date)
                    continue;

                var transactionDate = transaction.Date.Date;

                // Days are counted between calendar dates, so two transactions on the same day
                // accrue nothing between them.
                var days = Math.Max(0, (transactionDate - accrualDate).Days);

                var opening = balance;

                // Interest for the days before a transaction uses the rate in force before it, so
                // a rate change affects only periods starting on or after its date.
                var interestPeriodRate = currentRate;

                var interest = CalculateInterest(
                    balance,
                    interestPeriodRate,
                    days,
                    data.InterestBasis);

                // Interest accrues on principal only, not on accrued interest or fees, so unpaid
                // interest does not compound.
                accruedInterest += interest;

                var appliedFees = 0m;
                var appliedInterest = 0m;
                var appliedPrincipal = 0m;

                switch (transaction.Type)
                {
                    case LoanTransactionType.Payment:
                    {
                        totalPayments += transaction.Amount;

                        // A regular payment, plus any credit left from an earlier overpayment,
                        // goes to fees first, then accrued interest, then principal, and whatever
                        // is left becomes borrower credit. For example, 1000 against 50 of fees,
                        // 200 of interest and 600 of principal applies 50, 200 and 600 and leaves
                        // 150 of credit.
                        var remaining = transaction.Amount + borrowerCredit;
                        borrowerCredit = 0m;

                        appliedFees = Math.Min(remaining, feeBalance);
                        feeBalance -= appliedFees;
                        remaining -= appliedFees;

                        appliedInterest = Math.Min(remaining, accruedInterest);
                        accruedInterest -= appliedInterest;
                        remaining -= appliedInterest;

                        appliedPrincipal = Math.Min(remaining, balance);
                        balance -= appliedPrincipal;
                        borrowerCredit = remaining - appliedPrincipal;

                        totalAppliedFees += appliedFees;
                        totalAppliedInterest += appliedInterest;
                        totalAppliedPrincipal += appliedPrincipal;
                        break;
                    }

                    case LoanTransactionType.PrincipalOnlyPayment:
                    {
                        totalPayments += transaction.Amount;

                        // A principal-only payment skips fees and interest, so they stay owed;
                        // only the part beyond the principal balance becomes credit.
                        var remaining = transaction.Amount + borrowerCredit;
                        borrowerCredit = 0m;

                        appliedPrincipal = Math.Min(remaining, balance);
                        balance -= appliedPrincipal;
                        borrowerCredit = remaining - appliedPrincipal;
                        totalAppliedPrincipal += appliedPrincipal;
                        break;
                    }

                    // An advance adds to principal without using up any credit, and appears in the
                    // row as a negative amount applied to principal.
                    case LoanTransactionType.PrincipalAdvance:
                        balance += transaction.Amount;
                        appliedPrincipal = -transaction.Amount;
                        break;

                    // Fees are tracked apart from principal, earn no interest, and are paid down
                    // only by regular payments.
                    case LoanTransactionType.FeeCharge:
                        feeBalance += transaction.Amount;
                        break;

                    case LoanTransactionType.RateChange:
                        // The new rate applies from this date onward; the transaction amount is
                        // not applied to any balance.
                        currentRate = transaction.NewRate;
                        break;
                }

                // TotalBalance subtracts credit and is floored at zero, so an overpaid loan shows
                // zero rather than a negative balance.
                result.Rows.Add(new LoanCalculationRow
                {
                    Date = transactionDate,
                    Activity = DescribeTransaction(transaction),
                    Days = days,
                    Rate = interestPeriodRate,
                    OpeningPrincipal = opening,
                    InterestAccruedThisPeriod = RoundMoney(interest),
                    TransactionAmount = transaction.Amount,
                    AppliedToFees = RoundMoney(appliedFees),
                    AppliedToInterest = RoundMoney(appliedInterest),
                    AppliedToPrincipal = RoundMoney(appliedPrincipal),
                    ClosingPrincipal = RoundMoney(balance),
                    AccruedInterestBalance = RoundMoney(accruedInterest),
                    FeeBalance = RoundMoney(feeBalance),
                    TotalBalance = RoundMoney(
                        Math.Max(0, balance + accruedInterest + feeBalance - borrowerCredit))
                });

                // The next period starts from this transaction's date, even for transactions that
                // change no balance.
                accrualDate = transactionDate;
            }

            // When the last counted transaction falls on the payoff date, or there are none and
            // the loan and payoff dates match, no final row is added.
            var finalDays = Math.Max(0, (data.PayoffDate.Date - accrualDate).Days);

            if (finalDays > 0)
            {
                var finalInterest = CalculateInterest(
                    balance,
                    currentRate,
                    finalDays,
                    data.InterestBasis);

                accruedInterest += finalInterest;

                result.Rows.Add(new LoanCalculationRow
                {
                    Date = data.PayoffDate.Date,
                    Activity = "Interest accrued through payoff date",
                    Days = finalDays,
                    Rate = currentRate,
                    OpeningPrincipal = RoundMoney(balance),
                    InterestAccruedThisPeriod = RoundMoney(finalInterest),
                    TransactionAmount = 0,
                    AppliedToFees = 0,
                    AppliedToInterest = 0,
                    AppliedToPrincipal = 0,
                    ClosingPrincipal = RoundMoney(balance),
                    AccruedInterestBalance = RoundMoney(accruedInterest),
                    FeeBalance = RoundMoney(feeBalance),
                    TotalBalance = RoundMoney(
                        Math.Max(0, balance + accruedInterest + feeBalance - borrowerCredit))
                });
            }

            // Per-diem interest is one day's interest on the remaining principal at the last rate;
            // for example 100000 at 6% on Actual/365 gives 100000 × 0.06 / 365 = 16.438, shown as
            // 16.44.
            var basisDays = data.InterestBasis == InterestBasis.Actual360 ? 360m : 365m;

            var dailyInterest = balance <= 0
                ? 0
                : balance * (currentRate / 100m) / basisDays;

            // Credit reduces the payoff amount, and the payoff fee is added only here, never to
            // the running balances; the total is floored at zero below.
            var payoffAmount =
                balance +
                accruedInterest +
                feeBalance +
                data.PayoffFee -
                borrowerCredit;

            result.CurrentPrincipal = RoundMoney(balance);
            result.AccruedInterest = RoundMoney(accruedInterest);
            result.FeesDue = RoundMoney(feeBalance);
            result.PayoffFee = RoundMoney(data.PayoffFee);
            result.BorrowerCredit = RoundMoney(borrowerCredit);
            result.TotalPayments = RoundMoney(totalPayments);
            result.TotalAppliedToPrincipal = RoundMoney(totalAppliedPrincipal);
            result.TotalAppliedToInterest = RoundMoney(totalAppliedInterest);
            result.TotalAppliedToFees = RoundMoney(totalAppliedFees);
            result.CurrentRate = currentRate;
            result.PerDiemInterest = RoundMoney(dailyInterest);
            result.PayoffAmount = RoundMoney(Math.Max(0, payoffAmount));

            return result;
        }

        public static decimal CalculateInterest(
            decimal principal,
            decimal annualRate,
            int days,
            InterestBasis basis)
        {
            // A zero or negative principal, a zero rate, or no days yields no interest, which also
            // covers an overpaid or fully paid balance.
            if (principal <= 0 || annualRate <= 0 || days <= 0)
                return 0m;

            var basisDays = basis == InterestBasis.Actual360 ? 360m : 365m;

            // For example, 10000 at 5% for 30 days on Actual/360 gives 10000 × 0.05 × 30 / 360 =
            // 41.666…, returned unrounded.
            return principal * (annualRate / 100m) * days / basisDays;
        }

        public static string InterestBasisLabel(InterestBasis basis)
        {
            // Any basis other than Actual360 is labelled, and calculated, as Actual/365.
            return basis switch
            {
                InterestBasis.Actual360 => "Actual/360 daily simple interest",
                _ => "Actual/365 daily simple interest"
            };
        }

        public static string TransactionTypeLabel(LoanTransactionType type)
        {
            return type switch
            {
                LoanTransactionType.Payment => "Payment",
                LoanTransactionType.PrincipalOnlyPayment => "Principal-only payment",
                LoanTransactionType.PrincipalAdvance => "Principal advance",
                LoanTransactionType.FeeCharge => "Fee charge",
                LoanTransactionType.RateChange => "Rate change",
                _ => type.ToString()
            };
        }

        private static string DescribeTransaction(LoanTransaction transaction)
        {
            var label = TransactionTypeLabel(transaction.Type);

            // Rate changes show the new rate with up to four decimals and no trailing zeros, for
            // example 5.25%.
            if (transaction.Type == LoanTransactionType.RateChange)
                label += " to " + transaction.NewRate.ToString("0.####") + "%";

            if (!string.IsNullOrWhiteSpace(transaction.Description))
                label += " — " + transaction.Description.Trim();

            return label;
        }

        private static decimal RoundMoney(decimal value)
        {
            // Half-cent values round away from zero, so 2.345 becomes 2.35 and -2.345 becomes
            // -2.35.
            return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
