/*
 * Gates PDF exports behind a per-installation passcode, with a small free allowance before a
 * passcode is needed. Three files in a per-user application-data folder hold the installation id,
 * the saved passcode and the trial export counter. InstallationId creates a random id once and
 * then reuses it. The expected passcode is a hash of that id combined with a constant seed.
 * IsActivated re-reads the stored code and recompares it on every call, so every check that
 * depends on activation follows the file's current contents. CanExport allows an export when the
 * installation is activated or the counter is under the limit. RecordSuccessfulExport advances the
 * counter only while unactivated.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WelnoRio.Form6252
{
    public static class License6252
    {
        public const int EditionYear = 2026;
        public const int TrialExports = 5;

        private const string SharedPasscodeSeed = "PASSCODE-SEED-PLACEHOLDER";
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>
        /// The folder name includes the edition year, so each edition keeps its own id,
        /// registration and counter.
        /// </summary>
        static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelnoRio", "Form6252Manager", "Edition" + EditionYear);
        static readonly string IdPath = Path.Combine(Folder, "installation.id");
        static readonly string CodePath = Path.Combine(Folder, "registration.dat");
        static readonly string CounterPath = Path.Combine(Folder, "demo-export-count.dat");

        public static string InstallationId
        {
            get
            {
                // The folder is created first so that the write at the end of the getter can
                // succeed.
                Directory.CreateDirectory(Folder);
                try
                {
                    if (File.Exists(IdPath))
                    {
                        // An existing id is reused only if it is still valid after trimming and
                        // uppercasing. Otherwise a new id is generated and overwrites the file. An
                        // IOException while reading also leads to regeneration, while other
                        // exceptions propagate.
                        string existing = File.ReadAllText(IdPath).Trim().ToUpperInvariant();
                        if (ValidInstallationId(existing)) return existing;
                    }
                }
                catch (IOException)
                {
                }

                byte[] bytes = new byte[12];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    rng.GetBytes(bytes);

                StringBuilder sb = new StringBuilder(12);
                foreach (byte b in bytes)
                    sb.Append(Alphabet[b % Alphabet.Length]);

                string raw = sb.ToString();
                // The result is the "POI-" prefix plus three dash-separated groups of four
                // characters, 18 characters in all.
                string installationId = "POI-" + raw.Substring(0, 4) + "-" + raw.Substring(4, 4) + "-" + raw.Substring(8, 4);
                File.WriteAllText(IdPath, installationId);
                return installationId;
            }
        }

        private static bool ValidInstallationId(string id)
        {
            // This checks the shape of the id. For example, "POI-ABCD-EFGH-JKLM" has dashes at
            // indexes 3, 8 and 13.
            if (id == null || id.Length != 18 || !id.StartsWith("POI-", StringComparison.Ordinal) || id[8] != '-' || id[13] != '-')
                return false;
            // With the dashes stripped, 15 characters remain. The 12 after the prefix must come
            // from Alphabet, which rejects characters such as 'O', 'I', '0' and '1'.
            string normalized = Normalize(id);
            if (normalized.Length != 15 || !normalized.StartsWith("POI", StringComparison.Ordinal))
                return false;
            foreach (char c in normalized.Substring(3))
                if (Alphabet.IndexOf(c) < 0) return false;
            return true;
        }

        /// <summary>
        /// Uppercases the input, then keeps only ASCII letters and digits, so "poi-ab cd" becomes
        /// "POIABCD". Null becomes an empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            StringBuilder sb = new StringBuilder();
            string upper = (value ?? "").ToUpperInvariant();
            foreach (char c in upper)
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Keeps at most the first 12 digits and drops everything else, then groups them as the
        /// user types: "1234567" becomes "1234-567", and 12 digits become a 14-character
        /// "xxxx-xxxx-xxxx".
        /// </summary>
        public static string FormatPasscode(string value)
        {
            StringBuilder sb = new StringBuilder(12);
            foreach (char c in value ?? "")
                if (c >= '0' && c <= '9' && sb.Length < 12) sb.Append(c);
            string raw = sb.ToString();
            if (raw.Length <= 4) return raw;
            if (raw.Length <= 8) return raw.Substring(0, 4) + "-" + raw.Substring(4);
            return raw.Substring(0, 4) + "-" + raw.Substring(4, 4) + "-" + raw.Substring(8);
        }

        private static string ExpectedPasscode(string installationId)
        {
            // Each character contributes only its low byte. The byte is XORed into the hash, and
            // the hash is then multiplied by a fixed constant, with unsigned overflow wrapping.
            string payload = Normalize(installationId) + "|" + SharedPasscodeSeed;
            ulong hash = 1469598103934665603UL;
            foreach (char c in payload)
            {
                hash ^= (byte)(c & 0xff);
                hash *= 1099511628211UL;
            }
            // The high 32 bits are folded into the low bits before reducing modulo 10^12.
            // Zero-padding then gives exactly 12 digits, grouped the same way FormatPasscode
            // groups them.
            hash ^= (hash >> 32);
            ulong value = hash % 1000000000000UL;
            string raw = value.ToString("000000000000", CultureInfo.InvariantCulture);
            return raw.Substring(0, 4) + "-" + raw.Substring(4, 4) + "-" + raw.Substring(8, 4);
        }

        public static bool IsActivated()
        {
            try
            {
                // The stored text is passed through FormatPasscode first, so whitespace or extra
                // separators in the file do not matter. Any exception, including one raised while
                // obtaining the id, yields false.
                return File.Exists(CodePath) && string.Equals(
                    FormatPasscode(File.ReadAllText(CodePath).Trim()),
                    ExpectedPasscode(InstallationId),
                    StringComparison.Ordinal);
            }
            catch { return false; }
        }

        public static bool Activate(string passcode)
        {
            string formatted = FormatPasscode(passcode);
            // A length check of 14 rejects input with fewer than 12 digits before any hash is
            // computed. Only a matching code is written, and it is stored in its formatted form.
            if (formatted.Length != 14 || !string.Equals(formatted, ExpectedPasscode(InstallationId), StringComparison.Ordinal)) return false;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(CodePath, formatted);
            return true;
        }

        public static int DemoExportsUsed
        {
            get
            {
                try
                {
                    int value;
                    // A counter file that is missing, unreadable or non-numeric counts as 0, and
                    // negative values are clamped to 0.
                    if (File.Exists(CounterPath) && int.TryParse(File.ReadAllText(CounterPath).Trim(), out value)) return Math.Max(0, value);
                }
                catch { }
                return 0;
            }
        }

        /// <summary>
        /// With TrialExports at 5, an unactivated installation can export while the counter reads 0
        /// through 4.
        /// </summary>
        public static bool CanExport() { return IsActivated() || DemoExportsUsed < TrialExports; }

        public static void RecordSuccessfulExport()
        {
            if (IsActivated()) return;
            Directory.CreateDirectory(Folder);
            // The counter is incremented from its current value and written as an
            // invariant-culture integer.
            File.WriteAllText(CounterPath, (DemoExportsUsed + 1).ToString(CultureInfo.InvariantCulture));
        }

        public static string TrialInfo()
        {
            if (IsActivated()) return "Registered — " + EditionYear + " edition";
            // remaining is clamped at 0, so a counter above the limit still reports the completed
            // evaluation.
            int remaining = Math.Max(0, TrialExports - DemoExportsUsed);
            if (remaining > 0) return "Evaluation — " + remaining + " complimentary PDF export(s) remaining";
            return "Evaluation complete — passcode required";
        }
    }
}
