using System;

namespace LoanReconciliationPayoffPro
{
    public sealed class LoanTransaction
    {
        public DateTime Date { get; set; }
        public LoanTransactionType Type { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Read only for a rate change, as an annual percentage.
        /// </summary>
        public decimal NewRate { get; set; }
        public string Description { get; set; } = "";
    }
}
