/*
 * Computes a file's CRC-32 as eight lower-case hex digits, streaming it from disk; any failure to
 * open or read gives an empty string instead of an exception.
 */
using System.IO;
using System.IO.Hashing;

namespace OmegaLauncher.Core
{
    internal static class CRCProcessor
    {
        /// <summary>CRC-32 of the file as 8 lower-case hex digits; "" when it cannot be read.</summary>
        public static string ComputeFileHex(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var crc = new Crc32();
                    crc.Append(stream);
                    // "x8" pads with leading zeros, so 0x1A2B becomes "00001a2b".
                    return crc.GetCurrentHashAsUInt32().ToString("x8");
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
