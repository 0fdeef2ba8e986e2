/*
 * Holds one snapshot of the licensing state as built by GetStatus; UseLimit defaults to five.
 */
namespace LoanReconciliationPayoffPro
{
    public sealed class LicenseStatus
    {
        public string InstallationId { get; set; } = "";
        public bool Registered { get; set; }
        public int UseCount { get; set; }
        public int UseLimit { get; set; } = 5;
        public bool Restricted { get; set; }
    }
}
