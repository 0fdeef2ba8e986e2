/*
 * One line of the calculation schedule: a dated activity, the days and rate it accrued over, how
 * its amount split among fees, interest and principal, and the balances left after it. MainForm
 * binds a list of these rows to its read-only result grid.
 */
using System;

namespace LoanReconciliationPayoffPro
{
    public sealed class LoanCalculationRow
    {
        public DateTime Date { get; set; }
        public string Activity { get; set; } = "";
        public int Days { get; set; }
        public decimal Rate { get; set; }
        public decimal OpeningPrincipal { get; set; }
        public decimal InterestAccruedThisPeriod { get; set; }
        public decimal TransactionAmount { get; set; }
        public decimal AppliedToFees { get; set; }
        public decimal AppliedToInterest { get; set; }
        public decimal AppliedToPrincipal { get; set; }
        public decimal ClosingPrincipal { get; set; }
        public decimal AccruedInterestBalance { get; set; }
        public decimal FeeBalance { get; set; }
        public decimal TotalBalance { get; set; }
    }
}
