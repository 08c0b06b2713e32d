/*
 * Formats the pending-download summary with the invariant culture, so decimals always use a
 * period.
 */
using System.Globalization;

namespace OmegaLauncher.Core
{
    internal static class ProgressText
    {
        /// <summary>For example "3 arquivo(s) pendente(s), 1.2 MB".</summary>
        public static string Pending(int count, long bytes)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} arquivo(s) pendente(s), {1}", count, Size(bytes));
        }

        private static string Size(long bytes)
        {
            string[] units = { "KB", "MB", "GB" };
            // Counts below 1024 are shown in bytes; above that, each division by 1024 moves up one
            // unit, capped at GB, so 1,258,291 bytes gives 1.2 MB.
            if (bytes < 1024)
                return bytes.ToString(CultureInfo.InvariantCulture) + " B";
            double value = bytes;
            int unit = -1;
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }
}
