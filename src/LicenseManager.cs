/*
 * Keeps a per-user evaluation and registration state in the current user's registry: an
 * installation id created once and reused, a use counter, and a stored registration code.
 * GetStatus combines these into a LicenseStatus. CanCalculate uses that status to allow or refuse
 * a calculation by principal, RecordCalculationUse raises the counter, and Register stores a
 * passcode only when it matches the one derived from this installation's id. Validation hashes the
 * normalized id together with a fixed secret, so a passcode fits one installation id only.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LoanReconciliationPayoffPro
{
    public static class LicenseManager
    {
        private const string RegistryPath = @"Software\WelnoRio\Loan Reconciliation & Payoff Pro";
        private const string PasscodeSecret = "PASSCODE-SECRET-PLACEHOLDER";
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private const int TrialUseLimit = 5;
        private static readonly decimal RestrictedPrincipal = 60000m;

        public static string GetInstallationId()
        {
            // CreateSubKey opens the key or creates it, so the first call on a machine also sets
            // up the storage; the null checks below cover a key that could not be opened.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            var installationId = key?.GetValue("InstallationId")?.ToString();

            // A stored value is reused only if it normalizes to 15 characters starting with POI,
            // the shape MakeInstallationId produces; anything else is replaced by a fresh id.
            if (IsInstallationId(installationId))
                return installationId!.ToUpperInvariant();

            installationId = MakeInstallationId();
            key?.SetValue("InstallationId", installationId);
            return installationId;
        }

        public static LicenseStatus GetStatus()
        {
            // The id is read, and the code checked, outside this key's lifetime: Mono's registry
            // empties the values of an open key once another key on its path is disposed.
            var installationId = GetInstallationId();
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);

            var registrationCode = key?.GetValue("RegistrationCode")?.ToString() ?? "";

            var uses = 0;
            var rawUses = key?.GetValue("UseCount");

            // A missing or non-numeric count leaves uses at zero, so an unreadable value restarts
            // the evaluation count rather than failing.
            if (rawUses is not null)
                int.TryParse(rawUses.ToString(), out uses);

            var registered = IsValid(registrationCode);

            // Restricted turns on once an unregistered installation reaches the limit: after five
            // recorded uses, the sixth and later calls see Restricted set.
            return new LicenseStatus
            {
                InstallationId = installationId,
                Registered = registered,
                UseCount = Math.Max(0, uses),
                UseLimit = TrialUseLimit,
                Restricted = !registered && uses >= TrialUseLimit
            };
        }

        public static bool CanCalculate(decimal principal, out string message)
        {
            var status = GetStatus();

            // A calculation is refused only when all three tests fail: unregistered, past the use
            // limit, and principal above 60000; a principal of exactly 60000 is still allowed.
            if (status.Registered || !status.Restricted || principal <= RestrictedPrincipal)
            {
                message = "";
                return true;
            }

            message =
                "The five-use evaluation is complete. In evaluation mode, original principal is now limited to $60,000. Register the software to reconcile loans of any size.";

            return false;
        }

        public static void RecordCalculationUse()
        {
            var status = GetStatus();

            // Registered installations are not counted, so the counter stops growing once a valid
            // code is stored.
            if (status.Registered)
                return;

            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);

            // The count is written as a DWORD taken from the status just read, and GetStatus reads
            // it back through the same numeric parse.
            key?.SetValue(
                "UseCount",
                status.UseCount + 1,
                RegistryValueKind.DWord);
        }

        public static bool Register(string passcode)
        {
            // The passcode is reduced to its digits and regrouped before checking, so input with
            // spaces or other separators still matches, and the stored code is always in the
            // grouped form.
            var normalized = FormatPasscode(passcode);

            if (!IsValid(normalized))
                return false;

            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);

            key?.SetValue("RegistrationCode", normalized);
            key?.SetValue("Registered", 1, RegistryValueKind.DWord);

            return true;
        }

        public static bool IsValid(string passcode)
        {
            var normalized = FormatPasscode(passcode);
            // The expected code is derived from the installation id on every call, so a stored
            // code stops validating if the id in the registry changes.
            var expected = GeneratePasscode(GetInstallationId());

            return string.Equals(
                normalized,
                expected,
                StringComparison.Ordinal);
        }

        public static string FormatPasscode(string value)
        {
            // Only the first 12 digits count; letters and punctuation are dropped.
            var digits = new string((value ?? "")
                .Where(char.IsDigit)
                .Take(12)
                .ToArray());

            // Partial input is grouped as far as it goes: for example 123456 becomes 1234-56, and
            // 123456789012 becomes 1234-5678-9012.
            if (digits.Length <= 4)
                return digits;

            if (digits.Length <= 8)
                return digits[..4] + "-" + digits[4..];

            return digits[..4] + "-" + digits.Substring(4, 4) + "-" + digits[8..];
        }

        public static string GeneratePasscode(string installationId)
        {
            // Normalizing the id first means case and dashes in it do not change the hash.
            var source = NormalizeInstallationId(installationId) + "|" + PasscodeSecret;

            // The loop is a 64-bit FNV-1a hash: each character's low byte is XORed in and the
            // value is multiplied by the FNV prime, with ulong arithmetic wrapping on overflow.
            ulong hash = 1469598103934665603;

            foreach (var character in source)
            {
                hash ^= (byte)(character & 0xFF);
                hash *= 1099511628211;
            }

            // Folding the high 32 bits into the low ones lets the top half of the hash affect the
            // decimal digits taken next.
            hash ^= hash >> 32;

            // The remainder modulo 10^12 has at most 12 digits and D12 pads it with leading zeros,
            // so the result is always three groups of four digits.
            var number = hash % 1_000_000_000_000UL;
            var raw = number.ToString("D12");

            return raw[..4] + "-" + raw.Substring(4, 4) + "-" + raw[8..];
        }

        private static string NormalizeInstallationId(string value)
        {
            return new string(value
                .ToUpperInvariant()
                .Where(char.IsLetterOrDigit)
                .ToArray());
        }

        private static bool IsInstallationId(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var normalized = NormalizeInstallationId(value);

            // For example POI-ABCD-EFGH-JKLM normalizes to POIABCDEFGHJKLM, which is 15
            // characters.
            return normalized.Length == 15 &&
                   normalized.StartsWith("POI", StringComparison.Ordinal);
        }

        private static string MakeInstallationId()
        {
            var bytes = new byte[12];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);

            var characters = new char[12];

            // Each random byte picks one of the 32 alphabet characters; since 256 is a multiple of
            // 32, every character is equally likely.
            for (var i = 0; i < bytes.Length; i++)
                characters[i] = Alphabet[bytes[i] % Alphabet.Length];

            var raw = new string(characters);

            return "POI-" +
                   raw.Substring(0, 4) + "-" +
                   raw.Substring(4, 4) + "-" +
                   raw.Substring(8, 4);
        }
    }
}
