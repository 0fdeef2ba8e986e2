/*
 * Carries what LoanEngine.Calculate returns for one loan: the schedule rows, the closing balances
 * and totals, the current rate and the per-diem figure. MainForm shows these figures under its
 * result grid. It then passes the result, together with the loan, to the report service.
 */
using System;
using System.Collections.Generic;

namespace LoanReconciliationPayoffPro
{
    public sealed class LoanCalculationResult
    {
        public decimal OriginalPrincipal { get; set; }
        public DateTime PayoffDate { get; set; }
        public List<LoanCalculationRow> Rows { get; } = new();
        public decimal CurrentPrincipal { get; set; }
        public decimal AccruedInterest { get; set; }
        public decimal FeesDue { get; set; }
        public decimal PayoffFee { get; set; }
        public decimal BorrowerCredit { get; set; }
        public decimal TotalPayments { get; set; }
        public decimal TotalAppliedToPrincipal { get; set; }
        public decimal TotalAppliedToInterest { get; set; }
        public decimal TotalAppliedToFees { get; set; }
        public decimal CurrentRate { get; set; }
        public decimal PerDiemInterest { get; set; }
        public decimal PayoffAmount { get; set; }
    }
}
