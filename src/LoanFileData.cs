/*
 * Holds everything a loan file stores: the parties, the dates, the principal and the annual rate
 * as a percentage (10 for 10%). It also holds the interest basis, the payoff fee, the notes and
 * the dated transactions. MainForm builds one from its fields, saves and opens it through
 * JsonStorage, and calculates it through LoanEngine.
 */
using System;
using System.Collections.Generic;

namespace LoanReconciliationPayoffPro
{
    public sealed class LoanFileData
    {
        public string BorrowerName { get; set; } = "";
        public string LoanNumber { get; set; } = "";
        public string LenderName { get; set; } = "";
        public string LenderAddress { get; set; } = "";
        public string LenderPhone { get; set; } = "";
        public DateTime LoanDate { get; set; }
        public DateTime PayoffDate { get; set; }
        public decimal OriginalPrincipal { get; set; }
        public decimal AnnualRate { get; set; }
        public InterestBasis InterestBasis { get; set; }
        public decimal PayoffFee { get; set; }
        public string Notes { get; set; } = "";
        public List<LoanTransaction> Transactions { get; set; } = new();
    }
}
